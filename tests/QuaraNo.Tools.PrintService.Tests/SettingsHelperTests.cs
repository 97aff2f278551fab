/*
 * Checks that a SettingsHelperBase subclass binds its attributed properties from the "printer"
 * section, either of a given IConfiguration or of appsettings.json in the working folder, and that
 * missing keys take the default given in the attribute.
 */
using Microsoft.Extensions.Configuration;
using QuaraNo.Common;
using QuaraNo.Common.Configuration;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class SettingsHelperTests
{
    public class Endpoint
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
    }

    private class PrinterSettings : SettingsHelperBase
    {
        public PrinterSettings() : base("printer") { }
        public PrinterSettings(IConfiguration configuration) : base("printer", configuration) { }

        [ConfigurationSetting("name")]
        public string? Name { get; set; }

        /// <summary>
        /// 2 is used when "printer:copies" is missing, as the first test expects.
        /// </summary>
        [ConfigurationSetting("copies", 2)]
        public int? Copies { get; set; }

        /// <summary>
        /// The text "yes" binds as true.
        /// </summary>
        [ConfigurationSetting("duplex")]
        public bool Duplex { get; set; }

        /// <summary>
        /// A nested object is bound from its subkeys, with "631" converted to int.
        /// </summary>
        [ConfigurationSetting("endpoint")]
        public Endpoint? Endpoint { get; set; }
    }

    [Fact]
    public void AttributedPropertiesBindFromTheSectionAndMissingKeysTakeTheirDefault()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["name"] = "outside the section",
            ["printer:name"] = "office",
            ["printer:duplex"] = "yes",
            ["printer:endpoint:host"] = "cups",
            ["printer:endpoint:port"] = "631"
        }).Build();

        var settings = new PrinterSettings(configuration);

        Assert.Equal("office", settings.Name);
        Assert.Equal(2, settings.Copies);
        Assert.True(settings.Duplex);
        Assert.Equal(631, settings.Endpoint!.Port);
        Assert.Equal("cups", settings.Endpoint.Host);
    }

    [Fact]
    public void WithoutConfigurationAppsettingsJsonIsReadFromTheWorkingFolder()
    {
        var folder = Directory.CreateTempSubdirectory("settings").FullName;
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), "{\"printer\":{\"name\":\"lab\",\"copies\":4}}");
        var workingFolder = Environment.CurrentDirectory;
        // The current directory is process-wide, so it is restored in finally.
        Environment.CurrentDirectory = folder;
        try
        {
            var settings = new PrinterSettings();
            Assert.Equal("lab", settings.Name);
            Assert.Equal(4, settings.Copies);
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
        }
    }
}
