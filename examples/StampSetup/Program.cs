using System.Text.Json;
using JalreRel.Shared;

// Stamps a setup executable the way a setup builder does: the version details from the settings
// file, then the icon when the settings carry one.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: StampSetup <settings.json> <setup.exe>");
    return 2;
}

var config = JsonSerializer.Deserialize<InstallerConfig>(File.ReadAllText(args[0])) ?? new InstallerConfig();
var metadata = new ExeVersionMetadata
{
    FileDescription = config.ExeFileDescription,
    ProductName = config.ExeProductName,
    FileVersion = config.ExeFileVersion,
    ProductVersion = config.ExeProductVersion,
    Copyright = config.ExeCopyright,
    CompanyName = config.ExeCompany,
    OriginalFilename = config.SetupFileName
};
var succeeded = ExeVersionResourceEditor.TryUpdate(args[1], metadata);
Console.WriteLine($"ExeVersionResourceEditor.TryUpdate: {succeeded}");

if (!string.IsNullOrWhiteSpace(config.SetupIconBase64))
{
    // The icon editor reads an .ico file, so the Base64 text is written to a temporary one.
    var iconPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ico");
    File.WriteAllBytes(iconPath, Convert.FromBase64String(config.SetupIconBase64));
    var iconUpdated = ExeIconResourceEditor.TryUpdate(args[1], iconPath);
    File.Delete(iconPath);
    Console.WriteLine($"ExeIconResourceEditor.TryUpdate: {iconUpdated}");
    succeeded &= iconUpdated;
}

return succeeded ? 0 : 1;
