/*
 * Reads print-service settings through SettingsHelperBase under the "printservice" name and
 * exposes the "print-to-folder" key as a nullable flag.
 */
using QuaraNo.Common;
using QuaraNo.Common.Configuration;

namespace QuaraNo.Cms.Cups.PrintService.Common
{
    public class ServiceSettings : SettingsHelperBase
    {
        public ServiceSettings() : base("printservice")
        {
        }

        [ConfigurationSetting("print-to-folder")]
        public bool? PrintToFolder { get; set; }


    }
}
