namespace GarroNex.Sim;

public sealed class OutcomeModel
{
    // baseline relative weights, one per outcome
    public double[] Base = { 1, 1, 1, 1, 1, 1 };

    // how quickly each outcome tracks (batRating − lobRating)
    public double[] DuelSlope = { 0.1, 0.3, 0.5, -0.35, -0.25, 0.6 };

    // how much a stronger defence shifts each outcome
    public double[] FieldSlope = { 0.0, 0.0, -0.1, 0.0, 0.35, -0.1 };

    /// <summary>
    /// Unnormalised weights, indexed in PlayKind order. Each is Base × exp(DuelSlope × duel +
    /// FieldSlope × field). Bat 62 against Lob 50 gives duel 0.48, so outcome 5 (slope 0.6) is
    /// scaled by exp(0.288) ≈ 1.33. A defence averaging 50 adds nothing.
    /// </summary>
    public double[] Weights(Player lobber, Player striker, Team defence)
    {
        double duel = (striker.Bat - lobber.Lob) / 25.0;
        double field = (defence.AverageField - 50) / 25.0;
        var w = new double[6];
        for (int i = 0; i < 6; i++)
            w[i] = Base[i] * Math.Exp(DuelSlope[i] * duel + FieldSlope[i] * field);
        return w;
    }

    public static OutcomeModel Uniform() => new();

    /// <summary>
    /// These six baselines sum to 1.000.
    /// </summary>
    public static OutcomeModel OneLifeTuned() => WithBase(0.276, 0.090, 0.072, 0.175, 0.318, 0.069);

    /// <summary>Build a model with custom baseline weights, keeping the default gradients.</summary>
    public static OutcomeModel WithBase(params double[] baseWeights) =>
        new() { Base = (double[])baseWeights.Clone() };
}
