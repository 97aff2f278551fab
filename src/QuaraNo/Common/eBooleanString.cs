namespace QuaraNo.Common
{
    /// <summary>
    /// Common yes/no words for ConvertValue.ParseToBoolean: positive values mean true, negative
    /// false, and an unknown word falls back to Unknown, which gives false.
    /// </summary>
    public enum eBooleanString
    {
        [EnumDefaultValue]
        Unknown = 0,
        Yes = 1,
        Y = 2,
        On = 3,
        No = -1,
        N = -2,
        Off = -3
    }
}
