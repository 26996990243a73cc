/*
 * Tuning.Init is bound to a new config file that writes its defaults, an edited value is read back
 * after rebinding, and untouched settings keep their defaults; the test then rebinds to the
 * plug-in's own config.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace YoungNeji.Tests;

public class TuningTests
{
    [Fact]
    public void InitWritesDefaultsAndReadsBackAnEditedValue()
    {
        // A random folder means the file never exists beforehand, so Init must create it.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "garvedex.YoungNeji.cfg");
        try { Check(path); }
        // Other tests play with the started plug-in's own settings.
        finally { if (Plugin.instance) Tuning.Init(Plugin.instance.Config); }
    }

    static void Check(string path)
    {
        Tuning.Init(new ConfigFile(path, true));
        string text = File.ReadAllText(path);
        Assert.Contains("[Rotation]", text);
        Assert.Contains("Cooldown = 8", text);
        Assert.Equal(8f, Tuning.RotationCooldown.Value);

        File.WriteAllText(path, text.Replace("Radius = 4", "Radius = 6.5"));
        Tuning.Init(new ConfigFile(path, true));
        Assert.Equal(6.5f, Tuning.RotationRadius.Value);
        Assert.Equal(8, Tuning.StackCap.Value);
    }
}
