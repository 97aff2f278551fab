/*
 * Marks a settings property with the configuration key to read and the fallback used when that key
 * is missing; SettingsHelperBase finds these markers through reflection.
 */
namespace QuaraNo.Common;

public class ConfigurationSettingAttribute : Attribute
{
    public ConfigurationSettingAttribute()
    {
    }

    public ConfigurationSettingAttribute(string AppSetting)
    {
        this.AppSetting = AppSetting;
    }

    public ConfigurationSettingAttribute(string AppSetting, object? DefaultValue)
    {
        this.AppSetting = AppSetting;
        this.DefaultValue = DefaultValue;
    }

    public string AppSetting { get; set; }

    public object? DefaultValue { get; set; }

    public Type? DefaultType { get; set; }

    /// <summary>
    /// DefaultValue takes precedence; otherwise a new DefaultType instance is created, so
    /// typeof(List&lt;string&gt;) gives an empty list.
    /// </summary>
    public object? GetDefaultValue() => DefaultValue ?? (DefaultType != null ? Activator.CreateInstance(DefaultType) : null);
}
