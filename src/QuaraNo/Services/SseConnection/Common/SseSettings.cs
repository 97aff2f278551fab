using Microsoft.Extensions.Configuration;
using QuaraNo.Common;
using QuaraNo.Common.Configuration;

namespace QuaraNo.Services.SseConnection.Common;

/// <summary>
/// Settings bound from the "sse" configuration section.
/// </summary>
public class SseSettings : SettingsHelperBase
{
    public SseSettings(IConfiguration configuration)
        : base("sse", configuration)
    {
    }

    [ConfigurationSetting(AppSetting = "url")]
    public virtual string Url { get; set; }

    [ConfigurationSetting(AppSetting = "client_id")]
    public virtual string ClientID { get; set; }

    /// <summary>
    /// Time in minutes to retry connecting if watchdog determines that connection is down.
    /// </summary>
    [ConfigurationSetting(AppSetting = "connection-retry-timeout", DefaultValue = 5)]
    public virtual int? ConnectionRetryTimeout { get; set; }

    /// <summary>
    /// Time in minutes to to wait for the last message before attempting reconnect.
    /// </summary>
    [ConfigurationSetting(AppSetting = "message-reconnect-timeout", DefaultValue = 5)]
    public virtual int? MessageReconnectTimeout { get; set; }
}
