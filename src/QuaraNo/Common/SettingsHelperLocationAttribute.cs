/*
 * Names the folder where SettingsHelperBase looks for appsettings.json for the marked class; an
 * empty path falls back to the current directory.
 */
namespace QuaraNo.Common;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class SettingsHelperLocationAttribute : Attribute
{
    public SettingsHelperLocationAttribute()
    {
    }

    public SettingsHelperLocationAttribute(string locationPath)
    {
        Path = locationPath;
    }

    public virtual string Path { get; set; }
}
