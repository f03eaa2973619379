namespace ZallaNix.Models.Shared
{
    /// <summary>
    /// The display units DmUnitUtils converts and labels: lengths, areas and currents.
    /// </summary>
    public enum DMUnitType
    {
        CUSTOM,
        FEET,
        INCHES,
        FEET_AND_FRACTIONAL_INCHES,
        FRACTIONAL_INCHES,
        US_SURVEY_FEET,
        METERS,
        DECIMETERS,
        CENTIMETERS,
        MILLIMETERS,
        METERS_AND_CENTIMETERS,
        SHAKU,
        SQUARE_METERS,
        SQUARE_CENTIMETERS,
        SQUARE_MILLIMETERS,
        AMPERES,
        MILLIAMPERES,
        KILOAMPERES,
    }
}
