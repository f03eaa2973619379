namespace ZallaNix
{
    /// <summary>
    /// The feature flags, named {Group}_{Name}; FeatureFlags.RegistryName gives the key {Group}.{Name}.
    /// </summary>
    public enum FeatureFlag
    {
        /// <summary>
        /// The values are set explicitly, so reordering the members leaves each flag's number
        /// unchanged.
        /// </summary>
        EBIM_LoadCalcEngine = 0,
        ABIM_WaterDemandCalculator = 1,
    }
}
