namespace GarroNex.Sim;

/// <summary>A player's place on the piste; Roster indexes each team's voice keys by it.</summary>
public enum Position { Rouleur, Tireur, Fielder }

/// <summary>What a lob came to, in the order of the outcome model's weights and the clip's play events.</summary>
public enum PlayKind { CheerSmall, CheerMedium, CheerLarge, Boo, NearMiss, Strike }

/// <summary>How standard play banks cheers; the zero value sums them, capped at HomeLegs.</summary>
public enum BankMode { Sum, Best, SumToLastPlate }

public enum Weather { Clear, Rain, Snow, Fog }

/// <summary>The zero value is daytime; anything else is after dark.</summary>
public enum Daypart { Day, Evening, Night }

/// <summary>What the game does at a broadcast step (BroadcastPlan.OnEvent).</summary>
public enum StepAction { Pass, Open, Silence, Play }

/// <summary>The events of one broadcast clip, as BroadcastPlan.Resolve reads them.</summary>
public interface IClipView
{
    int EventCount { get; }
    string EventName(int i);
    IReadOnlyList<string> EventAudio(int i);
    IReadOnlyList<(string ParamName, float Value)> EventParams(int i);
}
