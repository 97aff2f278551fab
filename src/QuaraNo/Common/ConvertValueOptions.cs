namespace QuaraNo.Common
{
    /// <summary>
    /// Flags that steer ConvertValue; ConvertValue.Options builds them from its global settings.
    /// </summary>
    [Flags]
    public enum ConvertValueOptions
    {
        None = 0,
        CaseInsensitive = 1,
        NeverReturnNullForString = 2,
        IsNullable = 4
    }
}
