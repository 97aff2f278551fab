/*
 * Fills the public properties of a derived settings object from configuration, guided by the
 * ConfigurationSettingAttribute markers on each property. Each constructor calls InitSettings.
 * That method either builds a configuration from an optional appsettings.json under the folder
 * GetPath returns, or uses the one it is given, and then calls SetReload before ReloadSettings.
 * When ReloadOnChange is true, a change token runs ReloadSettings again on each configuration
 * reload, and LoadCounter counts every load.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System.Reflection;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.Configuration;

public abstract class SettingsHelperBase
{
    /// <summary>
    /// Used here only as the state type argument of ChangeToken.OnChange in SetReload; the state
    /// passed is null and its members are never read.
    /// </summary>
    public interface IConfigurationMonitor
    {
        bool MonitoringEnabled { get; set; }
        string CurrentState { get; set; }
    }

    /// <summary>
    /// Counts ReloadSettings calls, the first load included; it is updated with Interlocked so that
    /// overlapping reload callbacks each add one.
    /// </summary>
    private int _LoadCounter;
    public SettingsHelperBase()
    {
        InitSettings(this, null);
    }

    public SettingsHelperBase(string sectionName)
    {
        InitSettings(this, sectionName);
    }

    public SettingsHelperBase(IConfiguration configuration)
    {
        InitSettings(this, null, configuration);
    }

    public SettingsHelperBase(string sectionName, IConfiguration configuration)
    {
        InitSettings(this, sectionName, configuration);
    }

    public static string GetPath<T>() where T : SettingsHelperBase => GetPath(typeof(T));

    /// <summary>
    /// Returns the SettingsHelperLocation path if it is set and non-empty, otherwise the current
    /// directory; for example, [SettingsHelperLocation("/etc/app")] makes InitSettings read
    /// /etc/app/appsettings.json.
    /// </summary>
    public static string GetPath(Type SettingsHelperType)
    {
        var path = Environment.CurrentDirectory;
        var locationAttribute = SettingsHelperType.GetTypeInfo().GetCustomAttribute<SettingsHelperLocationAttribute>();
        if (!string.IsNullOrEmpty(locationAttribute?.Path))
        {
            path = locationAttribute.Path;
        }

        return path;
    }

    /// <summary>
    /// Read while the base constructor runs, before any derived constructor body; with the default
    /// false, no reload watch is registered.
    /// </summary>
    public virtual bool ReloadOnChange { get; }

    protected virtual void InitSettings(object settingsObject,
                                        string? sectionName)
    {
        // The JSON file is optional, so a missing appsettings.json gives an empty configuration
        // and every marked property falls back to its attribute default.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(GetPath(settingsObject.GetType()))
            .AddJsonFile("appsettings.json",
                         optional: true,
                         reloadOnChange: ReloadOnChange)
            .Build();

            SetReload(settingsObject,
                      sectionName,
                      configuration);

            ReloadSettings(settingsObject,
                           sectionName,
                           configuration);
    }

    /// <summary>
    /// Uses the caller's configuration as it is; no JSON file is added.
    /// </summary>
    protected virtual void InitSettings(object settingsObject,
                                        string? sectionName,
                                        IConfiguration? configuration)
    {
        SetReload(settingsObject,
                  sectionName,
                  configuration);

        ReloadSettings(settingsObject,
                       sectionName,
                       configuration);
    }

    public int LoadCounter { get => _LoadCounter; }

    protected virtual void SetReload(object settingsObject,
                                     string? sectionName,
                                     IConfiguration configuration)
    {
        if (ReloadOnChange)
        {
            // ChangeToken.OnChange fetches a fresh reload token after each fire, so the callback
            // runs on every reload, not just the first; the returned registration is discarded, so
            // the watch is never removed.
            ChangeToken.OnChange<IConfigurationMonitor?>(() => configuration.GetReloadToken(), m => { ReloadSettingsFromChange(settingsObject, sectionName, configuration); }, null);
        }
    }

    protected virtual void ReloadSettingsFromChange(object settingsObject,
                                                    string? sectionName,
                                                    IConfiguration configuration)
    {
        Console.WriteLine("Reload!");
        ReloadSettings(settingsObject,
                       sectionName,
                       configuration);
    }

    /// <summary>
    /// Every ConfigurationSettingAttribute on a public instance property assigns that property in
    /// turn, so when a property has several attributes, the last one wins.
    /// </summary>
    protected virtual void ReloadSettings(object settingsObject,
                                          string? sectionName,
                                          IConfiguration configuration)
    {
        Interlocked.Increment(ref _LoadCounter);
        if (configuration == null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // With sectionName "Mail", the lookups below resolve inside that section, so AppSetting
        // "Host" reads the key "Mail:Host".
        if (!string.IsNullOrEmpty(sectionName))
        {
            configuration = configuration.GetSection(sectionName);
        }

        var properties = settingsObject.GetType()
                                       .GetProperties(BindingFlags.Public | BindingFlags.Instance
                                                      | BindingFlags.SetField);

        foreach (var property in properties)
        {
            var propertyType = property.PropertyType.NormalizeFieldType();

            foreach (var config in property.GetCustomAttributes<ConfigurationSettingAttribute>(false))
            {
                // An attribute with no AppSetting key sets the default and never consults
                // configuration.
                if (string.IsNullOrEmpty(config.AppSetting))
                {
                    property.SetValue(settingsObject, config.GetDefaultValue());
                    continue;
                }

                // Complex types are bound from the child section whose key matches AppSetting
                // exactly and case-sensitively, unlike the indexer used for simple types; a
                // missing section or a null binding falls back to the default.
                if (Type.GetTypeCode(propertyType) == TypeCode.Object)
                {
                    var section = configuration.GetChildren()?.FirstOrDefault(c => c.Key == config.AppSetting);
                    var sectionVal = section != null ? section.Get(property.PropertyType) : null;
                    property.SetValue(settingsObject, sectionVal ?? config.GetDefaultValue());
                    continue;
                }

                // Simple types read the raw string. If the key is absent, the default goes to
                // ConvertTo instead; for example, a missing "Port" with default 25 yields 25
                // converted to the property's type.
                property.SetValue(settingsObject, ConvertValue.ConvertTo(property.PropertyType, configuration[config.AppSetting] ?? config.GetDefaultValue()));
            }
        }
    }
}
