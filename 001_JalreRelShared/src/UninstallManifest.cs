/*
 * A plain data class describing one installed application; every property is settable, and its
 * strings and lists start with non-null defaults.
 */
using System;
using System.Collections.Generic;

namespace JalreRel.Shared;

/// <summary>
/// Manifest vygenerovaný Installerem, podle kterého Uninstaller odstraní aplikaci.
/// </summary>
public sealed class UninstallManifest
{
    public string AppName { get; set; } = "Program";
    public string Version { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public string LanguageCode { get; set; } = "cs";
    /// <summary>
    /// Starts as an empty list rather than null, so a new manifest can be filled or iterated at
    /// once.
    /// </summary>
    public List<string> InstalledFiles { get; set; } = new();
    public List<string> ShortcutFiles { get; set; } = new();
    public bool RequireAdministrator { get; set; }
    public string StartMenuFolder { get; set; } = "";
    public string ExtraRegistryDeletePath { get; set; } = "";
    public List<string> RuntimeFiles { get; set; } = new();
}
