/*
 * Checks that settings and uninstall records read from JSON keep their defaults for every property
 * the JSON leaves out, and that an uninstall record comes back unchanged after a write and read.
 */
using System.Text.Json;
using JalreRel.Shared;
using Xunit;

namespace JalreRel.Shared.Tests;

public sealed class ModelsTests
{
    [Fact]
    public void SettingsAndUninstallRecordReadFromJsonKeepTheirDefaults()
    {
        var config = JsonSerializer.Deserialize<InstallerConfig>("""{ "AppName": "Demo", "Shortcuts": [ { "ShortcutName": "Demo" } ] }""")!;
        Assert.Equal("Demo", config.AppName);
        Assert.Equal("Setup.exe", config.SetupFileName);
        // The shortcut's TargetType is absent from the JSON, so its default must still apply.
        Assert.Equal("InstalledFile", config.Shortcuts[0].TargetType);
        Assert.Empty(config.Components);

        // InstalledFiles is filled by a collection initializer and must survive serialization.
        var written = JsonSerializer.Serialize(new UninstallManifest { InstallDir = "C:\\Demo", InstalledFiles = { "C:\\Demo\\demo.exe" } });
        var manifest = JsonSerializer.Deserialize<UninstallManifest>(written)!;
        Assert.Equal("C:\\Demo", manifest.InstallDir);
        Assert.Equal(["C:\\Demo\\demo.exe"], manifest.InstalledFiles);
        Assert.Equal("cs", JsonSerializer.Deserialize<UninstallManifest>("{}")!.LanguageCode);
    }
}
