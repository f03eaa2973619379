using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.PipeSizing;

/// <summary>
/// One fixture in the load.
/// Count is the number of those fixtures; Flow is the connector's own load, in
/// the table's unit.
///
/// Probability is the fixture's probability of use. Nothing here interprets it.
/// </summary>
public struct WaterDemandFixture
{
    /// <summary>
    /// A double, so a fractional count is allowed.
    /// </summary>
    public double Count;
    public double Flow;
    public double Probability;

    public WaterDemandFixture(double count, double flow, double probability)
    {
        Count = count;
        Flow = flow;
        Probability = probability;
    }
}

/// <summary>
/// Water demand for valved-fixture water distribution systems.
///
/// Still a stub: the demand is each fixture's count times its flow, summed.
/// </summary>
public static class WaterDemandCalculator
{
    /// <summary>
    /// True while this calculation is a stub.
    /// </summary>
    public const bool IsStub = true;

    /// <summary>
    /// The demand the fixtures put on this load: count times flow, summed, with
    /// negative counts and flows taken as zero.
    /// </summary>
    public static double Demand(IList<WaterDemandFixture> fixtures)
    {
        // Count 3 at flow 2.5 gives 7.5; a negative count or flow adds 0. Probability plays no
        // part, and an empty list gives 0.
        return fixtures.Sum(f => Math.Max(0, f.Count) * Math.Max(0, f.Flow));
    }
}
