namespace ZallaNix.PipeSizing
{
    /// <summary>How a load category's total turns into the next category (or the sizing unit).</summary>
    public enum LoadConversion
    {
        /// <summary>
        /// Members number from 0 in declaration order: adding one anywhere but the end renumbers
        /// the members after it wherever a number, not a name, is kept.
        /// </summary>
        None,
        Multiplier,
        Lookup,
        Hunter,
        WaterDemand,
    }

    /// <summary>Which side of a two-sided fixture a load comes from: cold/hot supply, waste/vent drainage.</summary>
    public enum FixtureSide
    {
        None,
        Cold,
        Hot,
        Waste,
        Vent,
    }

    /// <summary>What decided a pipe's size.</summary>
    public enum SizeGovernedBy
    {
        Table,
        NoTable,
        Locked,
        Overflow,
        Downstream,
        Connector,
        DrainFraction,
        EmptyBranch,
        LookupMinimum,
    }

    /// <summary>The column of a sizing table a pipe is read in.</summary>
    public enum SizingColumn
    {
        /// <summary>
        /// NonVertical is member 0, so an unset SizingColumn field holds it.
        /// </summary>
        NonVertical,
        Vertical,
    }

    /// <summary>The piping system a fixture connector serves.</summary>
    public enum ConnectorSystem
    {
        Other,
        DomesticCold,
        DomesticHot,
        Drainage,
        Vent,
    }

    /// <summary>Where a connector's load values come from.</summary>
    public enum LoadValueSource
    {
        Family,
        ProjectOverride,
    }
}
