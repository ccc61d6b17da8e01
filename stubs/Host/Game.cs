// Stand-in for the game's own classes, in the global namespace as the plug-in names them: the
// session with its clock, weather and TV channels; broadcast presets; audio; the city, its citizens
// and the player; money; the main menu; the cruncher computers and their apps; dialogs. The methods
// the plug-in patches are kept out of line (NoInlining) so that no caller holds an unpatched copy.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

/// <summary>The running session: the clock, the weather and the TV channels.</summary>
public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public SessionData() => Instance = this;

    /// <summary>Game hours since the city began.</summary>
    public float gameTime;
    /// <summary>The hour of the day, 0 to 24.</summary>
    public float decimalClock;
    public bool startedGame;
    public float currentRain, currentSnow, currentFog;
    public Il2Cpp.List<TelevisionChannel> televisionChannels = new();

    /// <summary>
    /// A channel running its schedule: the stand-in game calls ProcessTelevisionBroadcast every
    /// frame. A show without clips stays on for its lengthHours; a dynamic show plays one clip per
    /// call and ends after its last clip.
    /// </summary>
    public class TelevisionChannel
    {
        /// <summary>The channel's picks; seed it for repeatable broadcasts.</summary>
        public static System.Random Roll = new();
        /// <summary>What goes out on air: a show starting or ending, and each line played.</summary>
        public static event Action<TelevisionChannel, string> OnAir;

        public string name;
        public BroadcastSchedule currentBroadcastSchedule;
        public int currentScheduleIndex = -1;
        public BroadcastPreset currentShow;
        public float showStartedAt;
        public bool dynamicShowActive;
        public int clipIndex;
        public BroadcastPreset.DynamicClip currentDynamicClip;
        public BroadcastPreset.DynamicClipEvent currentDynamicEvent;
        public AudioEvent currentDynamicAudio;
        public Il2Cpp.List<BroadcastPreset.DynamicShowParam> appliedParameters = new();

        private static float Now => SessionData.Instance != null ? SessionData.Instance.gameTime : 0f;

        /// <summary>Between shows, moves the schedule on by one and puts that broadcast on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessTelevisionBroadcast()
        {
            var shows = currentBroadcastSchedule?.broadcasts;
            if (shows == null || shows.Count == 0) return;
            if (currentShow == null)
            {
                currentScheduleIndex = ((currentScheduleIndex + 1) % shows.Count + shows.Count) % shows.Count;
                currentShow = shows[currentScheduleIndex];
                if (currentShow == null) return;
                showStartedAt = Now;
                dynamicShowActive = currentShow.dynamicClips.Count > 0;
                clipIndex = 0;
                ClearClip();
                appliedParameters.Clear();
                OnAir?.Invoke(this, "on air: " + currentShow.name);
            }
            else if (dynamicShowActive) ProcessDynamicShow();
            else if (Now - showStartedAt >= currentShow.lengthHours) End();
        }

        /// <summary>
        /// One step of a dynamic show. With no clip chosen, rolls the chance of clip clipIndex; a
        /// clip that plays asks GetEvent for its event, plays one of its lines and applies its
        /// parameters, and the next call moves on by the show's flow. A clip that does not roll,
        /// or whose event is null, moves on at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessDynamicShow()
        {
            var clips = currentShow?.dynamicClips;
            if (clips == null) return;
            if (currentDynamicClip != null) { Next(currentDynamicClip, currentDynamicEvent != null); return; }
            if (clipIndex < 0 || clipIndex >= clips.Count) { End(); return; }
            var clip = clips[clipIndex];
            if (Roll.NextDouble() >= clip.chance) { Next(clip, false); return; }
            currentDynamicClip = clip;
            var ev = GetEvent();
            // The pick may have reset the show (a hook skipping to the end): then nothing plays.
            if (currentDynamicClip != clip || currentShow == null) return;
            if (ev == null) { Next(clip, false); return; }
            currentDynamicEvent = ev;
            currentDynamicAudio = ev.audioEvents.Count > 0 ? ev.audioEvents[Roll.Next(ev.audioEvents.Count)] : null;
            foreach (var p in ev.applyParameters ?? new()) Apply(p.paramType, p.value);
            if (currentDynamicAudio != null) OnAir?.Invoke(this, currentDynamicAudio.name);
        }

        /// <summary>The game's own pick: one of the clip's events whose conditions hold, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BroadcastPreset.DynamicClipEvent GetEvent()
        {
            var fit = new List<BroadcastPreset.DynamicClipEvent>();
            foreach (var e in currentDynamicClip?.possibleEvents ?? new())
                if (e != null && Holds(e)) fit.Add(e);
            return fit.Count > 0 ? fit[Roll.Next(fit.Count)] : null;
        }

        private bool Holds(BroadcastPreset.DynamicClipEvent e)
        {
            if (e.OrConditions == null || e.OrConditions.Count == 0) return true;
            bool Met(BroadcastPreset.DynamicShowCondition c)
                => appliedParameters.Any(p => p.paramType == c.paramType && Math.Abs(p.value - c.value) < 0.01f);
            return e.OrConditions.Any(Met);
        }

        private void Apply(BroadcastPreset.ShowParamType type, float value)
        {
            foreach (var p in appliedParameters) if (p.paramType == type) { p.value = value; return; }
            appliedParameters.Add(new BroadcastPreset.DynamicShowParam(type, value));
        }

        private void Next(BroadcastPreset.DynamicClip clip, bool played)
        {
            int jump = played ? clip.jumpIfPlayed : clip.jumpOtherwise;
            clipIndex = jump >= 0 ? jump : clipIndex + 1;
            ClearClip();
            if (clipIndex >= currentShow.dynamicClips.Count) End();
        }

        private void End()
        {
            OnAir?.Invoke(this, "ends: " + currentShow.name);
            currentShow = null;
            dynamicShowActive = false;
            clipIndex = 0;
            ClearClip();
        }

        private void ClearClip()
        {
            currentDynamicClip = null;
            currentDynamicEvent = null;
            currentDynamicAudio = null;
        }
    }
}

/// <summary>A channel's schedule: its broadcasts in the order they go out.</summary>
public class BroadcastSchedule : ScriptableObject
{
    public string presetName;
    public Il2Cpp.List<BroadcastPreset> broadcasts = new();
}

public class BroadcastPreset : ScriptableObject
{
    /// <summary>How long a show without clips stays on, in game hours.</summary>
    public float lengthHours = 0.5f;
    public AudioEvent audioEvent;
    public Il2Cpp.List<DynamicClip> dynamicClips = new();

    public enum ShowParamType { team1, team2, BlueSubmatch, RedSubmatch, ShowHasEnded, ReactorCritStage }
    public enum ConditionMode { Any }

    /// <summary>
    /// One step of a dynamic show. After it the show goes on at jumpIfPlayed when an event played,
    /// at jumpOtherwise when none did, and at the next clip where that is -1.
    /// </summary>
    public class DynamicClip
    {
        public string name;
        public float chance = 1f;
        public int jumpIfPlayed = -1, jumpOtherwise = -1;
        public Il2Cpp.List<DynamicClipEvent> possibleEvents = new();
    }

    public class DynamicClipEvent
    {
        public string name;
        public ConditionMode conditionMode;
        public Il2Cpp.List<DynamicShowCondition> OrConditions = new();
        public Il2Cpp.List<AudioEvent> audioEvents = new();
        public Il2Cpp.List<DynamicShowParam> applyParameters = new();
        public bool overrideCrowdNoiseParam;
        public float crowdLayerVolume;
        public bool triggerCrowdReaction;
    }

    /// <summary>Holds when the channel's parameter of that type has that value.</summary>
    public class DynamicShowCondition
    {
        public ShowParamType paramType;
        public float value;
    }

    public class DynamicShowParam
    {
        public ShowParamType paramType;
        public float value;
        public DynamicShowParam(ShowParamType type, float value) { paramType = type; this.value = value; }
    }
}

/// <summary>A sound; its name is what plays (for the TV, the line spoken).</summary>
public class AudioEvent : ScriptableObject
{
}

/// <summary>Plays sounds by printing them, and keeps the looping ones until they are stopped.</summary>
public class AudioController : MonoBehaviour
{
    public static AudioController Instance;
    public AudioController() => Instance = this;

    public enum StopType { Fade, Stop }

    public class FMODParam
    {
    }

    public class LoopingSoundInfo : Il2CppObjectBase
    {
        public AudioEvent eventPreset;
        public Vector3 position;
        public SessionData.TelevisionChannel isBroadcast;

        /// <summary>Takes up the line the broadcast plays now: the stand-in plays no audio.</summary>
        public void UpdateDynamicClip() { }
    }

    public Il2Cpp.List<LoopingSoundInfo> loopingSounds = new();

    public void Play2DSound(AudioEvent eventPreset, Il2Cpp.List<FMODParam> parameters = null, float volumeOverride = 1f)
        => Console.WriteLine($"[sound] {eventPreset?.name}");

    public LoopingSoundInfo PlayWorldLooping(AudioEvent eventPreset, Actor who, NewNode location, Vector3 worldPosition,
        Interactable interactable, Il2Cpp.List<FMODParam> parameters, float volumeOverride, bool forceIgnoreOcclusion,
        SessionData.TelevisionChannel isBroadcast, InteractablePreset.IfSwitchStateSFX switchSfx)
    {
        if (eventPreset == null) return null;
        var loop = new LoopingSoundInfo { eventPreset = eventPreset, position = worldPosition, isBroadcast = isBroadcast };
        loopingSounds.Add(loop);
        Console.WriteLine($"[sound] {eventPreset.name} loops at {worldPosition}");
        return loop;
    }

    public void StopSound(LoopingSoundInfo loop, StopType stop)
    {
        if (loop != null && loopingSounds.Remove(loop)) Console.WriteLine($"[sound] {loop.eventPreset?.name} stops");
    }
}

/// <summary>The game's sound effects, by use.</summary>
public class AudioControls : MonoBehaviour
{
    public static AudioControls Instance;
    public AudioControls() => Instance = this;

    public AudioEvent payphoneMoneyIn, pickUpMoney, purchaseItem;
}

public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public CityData() => Instance = this;

    public string seed;
    public string cityName;
    public Il2Cpp.List<Citizen> citizenDirectory = new();
}

public class NewNode
{
}

public class NewRoom
{
    public int roomID;
    public string name;
}

public class SideJob
{
}

public class NewAIController
{
    public bool inCombat, persuit;
}

/// <summary>Anyone in the world; its transform is where it stands.</summary>
public class Actor : MonoBehaviour
{
    public bool isPlayer, isDead, isAsleep, isStunned, isSpeaking, inConversation;
    public NewAIController ai;
    public NewRoom currentRoom;
}

public class Human : Actor
{
    public int humanID;
    public string citizenName;
    public string GetCitizenName() => citizenName;
}

public class Citizen : Human
{
}

/// <summary>The player, with the cruncher they use.</summary>
public class Player : Human
{
    public static Player Instance;
    public Player() { Instance = this; isPlayer = true; }

    public Interactable computerInteractable;
}

public class GameplayController : MonoBehaviour
{
    public static GameplayController Instance;
    public GameplayController() => Instance = this;

    /// <summary>The player's crows.</summary>
    public int money;

    /// <summary>Adds (or, when negative, takes) crows; the balance never goes below zero.</summary>
    public void AddMoney(int amount, bool displayMessage, string reason)
    {
        money = Math.Max(0, money + amount);
        if (displayMessage) Console.WriteLine($"[money] {amount:+#;-#;0} cr ({reason}), {money} cr");
    }
}

public class MainMenuController : MonoBehaviour
{
    /// <summary>The main menu comes up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class AddressPreset : ScriptableObject
{
}

public class DialogPreset : ScriptableObject
{
}

public class DialogController
{
    public enum ForceSuccess { none, success, fail }
}

public class EvidenceWitness
{
    public class DialogOption
    {
    }
}

/// <summary>Something in the world the player can use.</summary>
public class Interactable
{
    public string name;
    public InteractablePreset preset;
    public NewNode node;
    public Vector3 wPos;
}

public class InteractablePreset : ScriptableObject
{
    /// <summary>The apps a computer of this kind carries, in desktop order.</summary>
    public Il2Cpp.List<CruncherAppPreset> additionalApps = new();

    public class IfSwitchStateSFX
    {
    }
}

public class InteractableController : MonoBehaviour
{
    public Interactable interactable;
}

/// <summary>An app: its desktop icon and the content its screen is made from.</summary>
public class CruncherAppPreset : ScriptableObject
{
    public Sprite desktopIcon;
    public Il2Cpp.List<GameObject> appContent = new();
    public Il2Cpp.List<AddressPreset> onlyInAddresses = new();
}

/// <summary>The script on an app's content; the computer hands itself over in Setup.</summary>
public class CruncherAppContent : MonoBehaviour
{
    public CruncherAppContent() { }
    public CruncherAppContent(IntPtr pointer) : base(pointer) { }

    public ComputerController controller;

    public virtual void Setup(ComputerController cc)
    {
        controller = cc;
        OnSetup();
    }

    public virtual void OnSetup() { }
    public virtual void PrintButton() { }
}

/// <summary>The mail app: its Exit button closes it.</summary>
public class VMailApp : CruncherAppContent
{
    public override void OnSetup() => transform.Find("Exit")?.GetComponent<Button>()?.onClick.AddListener((Action)controller.OnAppExit);
}

/// <summary>A cruncher: opens an app's content on its screen and closes it again.</summary>
public class ComputerController : MonoBehaviour
{
    public InteractableController ic;
    /// <summary>The screen the apps are drawn on.</summary>
    public RectTransform appParent;
    public GameObject currentContent;

    /// <summary>Copies the app's first content onto the screen, stretched over it, and sets it up.</summary>
    public void OnAppSelect(CruncherAppPreset app)
    {
        OnAppExit();
        currentContent = Instantiate(app.appContent[0], appParent);
        currentContent.SetActive(true);
        if (currentContent.transform is RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
        currentContent.GetComponent<CruncherAppContent>()?.Setup(this);
    }

    /// <summary>Closes the open app, back to the desktop.</summary>
    public void OnAppExit()
    {
        if (currentContent != null) Destroy(currentContent);
        currentContent = null;
    }
}

/// <summary>An app's place on a desktop, with the label it shows.</summary>
public class DesktopApp : MonoBehaviour
{
    public CruncherAppPreset preset;
    public string label;

    /// <summary>Labels the app from the game's text table ("computer", its name in lower case); no entry, no label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSetup() => label = Lib.DdsStrings.Get("computer", preset.name.ToLowerInvariant());
}

public class ComputerAutoTextController : MonoBehaviour
{
}

/// <summary>A clickable part of the computer's UI, with its button and click sound.</summary>
public class ComputerOSUIComponent : MonoBehaviour
{
    public AudioEvent sfx;
    public Button button;
}

public class ComputerOSMultiSelect : MonoBehaviour
{
    public GameObject elementPrefab;
}

public class ComputerOSMultiSelectElement : MonoBehaviour
{
    public TextMeshProUGUI elementText, elementText2;
}
