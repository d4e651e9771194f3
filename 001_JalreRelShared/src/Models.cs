/*
 * Defines the installer configuration as plain mutable classes. InstallerConfig sits at the top
 * and holds lists of languages, shortcuts, post-install actions, components, additional packages
 * and registry files, each described by a class below. Every property has an initializer, so a new
 * instance starts with default values and no null strings or collections. Nothing here validates
 * values or keeps related values in step.
 */
using System.Collections.Generic;

namespace JalreRel.Shared;

/// <summary>
/// Several display texts come as a base property plus Cs, Sk, Pl and En variants. The variants
/// always start empty, and only some base properties carry a non-empty default.
/// </summary>
public sealed class InstallerConfig
{
    public string AppName { get; set; } = "Nový program";
    public string Version { get; set; } = "1.0.0";
    public string Author { get; set; } = "";
    /// <summary>
    /// This is a separate literal, not derived from AppName, so changing AppName leaves this path
    /// unchanged.
    /// </summary>
    public string DefaultInstallDir { get; set; } = @"C:\Program Files\Nový program";
    public string InstallFolderNameCs { get; set; } = "";
    public string InstallFolderNameSk { get; set; } = "";
    public string InstallFolderNamePl { get; set; } = "";
    public string InstallFolderNameEn { get; set; } = "";
    public bool RequireAdministrator { get; set; } = false;
    /// <summary>
    /// Architecture values are free strings with defaults "Auto" and "X86". No set of allowed
    /// values is enforced here.
    /// </summary>
    public string ApplicationArchitecture { get; set; } = "Auto";
    public string SetupArchitecture { get; set; } = "X86";
    public string AccentColor { get; set; } = "#39A7FF";
    public string UpdateUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string RunAfterInstallRelativePath { get; set; } = "";
    public bool RequireLicenseAccept { get; set; } = true;
    public bool ShowOpenWebsiteOption { get; set; } = true;
    public bool ShowCheckUpdatesOption { get; set; } = true;
    public bool ShowRunProgramOption { get; set; } = true;
    public string SetupFileName { get; set; } = "Setup.exe";
    public string InstallerWindowTitle { get; set; } = "";
    public string InstallerWindowTitleCs { get; set; } = "";
    public string InstallerWindowTitleSk { get; set; } = "";
    public string InstallerWindowTitlePl { get; set; } = "";
    public string InstallerWindowTitleEn { get; set; } = "";
    public string ExeFileDescription { get; set; } = "";
    public string ExeProductName { get; set; } = "";
    public string ExeFileVersion { get; set; } = "";
    public string ExeProductVersion { get; set; } = "";
    public string ExeCopyright { get; set; } = "";
    public string ExeCompany { get; set; } = "";
    public string SetupIconFileName { get; set; } = "";
    public string SetupIconBase64 { get; set; } = "";
    public string HeaderIconBase64 { get; set; } = "";
    public string HeaderIconDisplayMode { get; set; } = "Icon";
    public string IntroImageBase64 { get; set; } = "";
    public string FinishImageBase64 { get; set; } = "";
    public string PackageMode { get; set; } = "PayloadBin";
    /// <summary>
    /// No bounds are applied, so zero or negative sizes are stored as given.
    /// </summary>
    public int BinPartSizeMb { get; set; } = 1024;
    /// <summary>
    /// One string of semicolon-separated entries. The default holds five, mixing extension
    /// wildcards with exact file names.
    /// </summary>
    public string IgnorePatterns { get; set; } = "*.log;*.tmp;*.bak;desktop.ini;Thumbs.db";
    public bool CreateUninstaller { get; set; } = true;
    public string UninstallerShortcutName { get; set; } = "Odinstalovat";
    public string UninstallerShortcutNameCs { get; set; } = "";
    public string UninstallerShortcutNameSk { get; set; } = "";
    public string UninstallerShortcutNamePl { get; set; } = "";
    public string UninstallerShortcutNameEn { get; set; } = "";
    public string UninstallerFileName { get; set; } = "uninstall.exe";
    public string UninstallerFileDescription { get; set; } = "";
    public string UninstallerIconRelativePath { get; set; } = "";
    public bool ShowIntroPage { get; set; } = false;
    public string ExtraRegistryDeletePath { get; set; } = "";
    /// <summary>
    /// Starts empty, like every collection below, so a new instance can be filled without a null
    /// check.
    /// </summary>
    public Dictionary<string, string> UninstallerRuntimeFilesBase64 { get; set; } = new();
    public List<LanguageConfig> Languages { get; set; } = new();
    public List<ShortcutConfig> Shortcuts { get; set; } = new();
    public List<PostInstallActionConfig> PostInstallActions { get; set; } = new();
    public List<string> ProcessesToCloseBeforeInstall { get; set; } = new();
    public List<ComponentConfig> Components { get; set; } = new();
    public List<AdditionalPackageConfig> AdditionalPackages { get; set; } = new();
    public List<RegistryFileConfig> RegistryFiles { get; set; } = new();
}

public sealed class RegistryFileConfig
{
    public bool Enabled { get; set; } = true;
    public string SourcePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ContentBase64 { get; set; } = "";
    public string PackageEntryName { get; set; } = "";
}

public sealed class ComponentConfig
{
    /// <summary>
    /// Enabled and CheckedByDefault both start true, so a newly added component is active and
    /// preselected until changed.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameCs { get; set; } = "";
    public string NameSk { get; set; } = "";
    public string NamePl { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string ComponentType { get; set; } = "Files";
    public bool CheckedByDefault { get; set; } = true;
    public bool Required { get; set; } = false;
    public string Arguments { get; set; } = "";
    public int RunOrder { get; set; } = 0;
    /// <summary>
    /// SizeBytes is a stored long starting at 0. Nothing here computes it from SourcePath.
    /// </summary>
    public long SizeBytes { get; set; } = 0;
}

public sealed class AdditionalPackageConfig
{
    public bool Enabled { get; set; } = true;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public List<string> Languages { get; set; } = new();
    public long SizeBytes { get; set; } = 0;
}

public sealed class PostInstallActionConfig
{
    public bool Enabled { get; set; } = true;
    public string Caption { get; set; } = "";
    public string CaptionCs { get; set; } = "";
    public string CaptionSk { get; set; } = "";
    public string CaptionPl { get; set; } = "";
    public string CaptionEn { get; set; } = "";
    public string ActionType { get; set; } = "OpenUrl";
    public string Target { get; set; } = "";
    /// <summary>
    /// Unlike components, post-install actions start unchecked. The default ActionType is
    /// "OpenUrl", with an empty Target.
    /// </summary>
    public bool CheckedByDefault { get; set; } = false;
}

public sealed class LanguageConfig
{
    /// <summary>
    /// A new LanguageConfig describes Czech ("cs", "Čeština") unless changed, and both format
    /// fields default to "Text".
    /// </summary>
    public string Code { get; set; } = "cs";
    public string Name { get; set; } = "Čeština";
    public string LicenseText { get; set; } = "";
    public string LicenseFormat { get; set; } = "Text";
    public string WelcomeText { get; set; } = "";
    public string WelcomeFormat { get; set; } = "Text";
    public string IntroTitle { get; set; } = "";
    public string IntroText { get; set; } = "";
}

/// <summary>
/// Defaults place a shortcut on "Desktop" with TargetType "InstalledFile". Every path, name and
/// argument field starts as an empty string.
/// </summary>
public sealed class ShortcutConfig
{
    public string Location { get; set; } = "Desktop";
    public string TargetRelativePath { get; set; } = "";
    public string ShortcutName { get; set; } = "";
    public string ShortcutNameCs { get; set; } = "";
    public string ShortcutNameSk { get; set; } = "";
    public string ShortcutNamePl { get; set; } = "";
    public string ShortcutNameEn { get; set; } = "";
    public string StartMenuFolder { get; set; } = "";
    public string StartMenuFolderCs { get; set; } = "";
    public string StartMenuFolderSk { get; set; } = "";
    public string StartMenuFolderPl { get; set; } = "";
    public string StartMenuFolderEn { get; set; } = "";
    public bool RunAsAdministrator { get; set; } = false;
    public string IconRelativePath { get; set; } = "";
    public string TargetType { get; set; } = "InstalledFile";
    public string SourcePath { get; set; } = "";
    public string InstallSubfolder { get; set; } = "";
    public string Arguments { get; set; } = "";
}
