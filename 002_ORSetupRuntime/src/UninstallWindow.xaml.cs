/*
 * Runs an uninstall from a JSON manifest and shows it in a confirm, progress and finish window,
 * with text in Czech, Slovak, Polish or English. The constructor loads the manifest and fills in
 * the text. StartUninstall then runs RunUninstall on a worker thread, which deletes shortcuts,
 * files, the manifest, an optional registry tree and empty folders, and sends progress back
 * through Report. Last, a hidden PowerShell script is launched that waits for this process to exit
 * and then removes the installation folder, including files this process could not delete while
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using JalreRel.Shared;

namespace ORSetupRuntime
{
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor and read by text, uninstall and cleanup code alike; never
        /// null after LoadManifest.
        /// </summary>
        private readonly UninstallManifest _manifest;
        private readonly string _manifestPath;
        /// <summary>
        /// Set only after a successful run; it lets CancelOrClose retry the folder cleanup when the
        /// window closes.
        /// </summary>
        private bool _uninstallCompleted;
        /// <summary>
        /// Set only when Process.Start returned a process, so a failed or skipped launch can be
        /// tried again on close.
        /// </summary>
        private bool _cleanupScheduled;

        public UninstallWindow(string manifestPath)
        {
            // The theme is applied before any text is set, so the brushes are in place when the
            // window first shows.
            InitializeComponent();
            ApplySystemTheme();

            _manifestPath = manifestPath;
            _manifest = LoadManifest(manifestPath);
            ApplyTexts();
        }

        /// <summary>
        /// A missing manifest gives a Czech fallback that points at the folder this executable runs
        /// from. Malformed JSON throws out of the constructor, but a literal JSON null becomes an
        /// empty manifest.
        /// </summary>
        private static UninstallManifest LoadManifest(string manifestPath)
        {
            if (!File.Exists(manifestPath))
            {
                return new UninstallManifest
                {
                    AppName = "Program",
                    InstallDir = AppContext.BaseDirectory,
                    LanguageCode = "cs"
                };
            }

            var manifest = JsonSerializer.Deserialize<UninstallManifest>(File.ReadAllText(manifestPath));
            if (manifest is null)
            {
                manifest = new UninstallManifest();
                manifest.InstallDir = AppContext.BaseDirectory;
            }
            return manifest;
        }

        /// <summary>
        /// A null language code means Czech; lowercasing lets "SK" match as well as "sk".
        /// </summary>
        private string Code => (_manifest.LanguageCode ?? "cs").ToLowerInvariant();
        private bool IsSk => Code == "sk";
        private bool IsPl => Code == "pl";
        private bool IsEn => Code == "en";

        /// <summary>
        /// Any code other than sk, pl or en, such as "de", falls through to the Czech text.
        /// </summary>
        private string T(string cs, string sk, string pl, string en)
        {
            if (IsSk) return sk;
            if (IsPl) return pl;
            if (IsEn) return en;
            return cs;
        }

        private void ApplyTexts()
        {
            Title = T("Odinstalace", "Odinštalovanie", "Odinstalowywanie", "Uninstall") + " - " + _manifest.AppName;
            TitleText.Text = T("Odinstalace", "Odinštalovanie", "Odinstalowywanie", "Uninstall") + " " + _manifest.AppName;
            SubtitleText.Text = T("Odstranění programu z počítače", "Odstránenie programu z počítača", "Usuwanie programu z komputera", "Removing the program from your computer");
            IntroText.Text = T(
                "Opravdu chcete odinstalovat " + _manifest.AppName + "?",
                "Naozaj chcete odinštalovať " + _manifest.AppName + "?",
                "Czy na pewno chcesz odinstalować " + _manifest.AppName + "?",
                "Do you really want to uninstall " + _manifest.AppName + "?");
            DescriptionText.Text = T(
                "Odinstalátor odstraní soubory a zástupce vytvořené instalátorem.",
                "Odinštalátor odstráni súbory a zástupcov vytvorených inštalátorom.",
                "Odinstalator usunie pliki i skróty utworzone przez instalator.",
                "The uninstaller will remove files and shortcuts created by setup.");
            string dirInfo = T("Instalační složka:", "Inštalačný priečinok:", "Folder instalacji:", "Installation folder:") + Environment.NewLine + _manifest.InstallDir;
            // The registry line is shown only when the manifest names a key, which matches when
            // RunUninstall deletes one.
            if (!string.IsNullOrWhiteSpace(_manifest.ExtraRegistryDeletePath))
            {
                dirInfo += Environment.NewLine + Environment.NewLine + T("Registr:", "Register:", "Rejestr:", "Registry:") + Environment.NewLine + _manifest.ExtraRegistryDeletePath;
            }
            InstallDirText.Text = dirInfo;
            ProgressText.Text = T("Připravuji odinstalaci...", "Pripravujem odinštalovanie...", "Przygotowuję odinstalowanie...", "Preparing uninstall...");
            FinishTitleText.Text = T("Odinstalace byla dokončena", "Odinštalovanie bolo dokončené", "Odinstalowywanie zakończone", "Uninstall complete");
            FinishDescriptionText.Text = T(
                _manifest.AppName + " byl odstraněn z počítače.",
                _manifest.AppName + " bol odstránený z počítača.",
                _manifest.AppName + " został usunięty z komputera.",
                _manifest.AppName + " has been removed from your computer.");
            UninstallButton.Content = T("Odinstalovat", "Odinštalovať", "Odinstaluj", "Uninstall");
            CancelButton.Content = T("Zrušit", "Zrušiť", "Anuluj", "Cancel");
        }

        /// <summary>
        /// This is an async void event handler, so every exception is caught here; none escape to
        /// the dispatcher.
        /// </summary>
        private async void StartUninstall(object sender, RoutedEventArgs e)
        {
            UninstallButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            ConfirmPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            UninstallProgress.Value = 0;

            try
            {
                // The timer starts before the work, so the progress panel stays up for at least
                // 1.8 s in total, not 1.8 s added on top of the work.
                var minimumProgressTime = Task.Delay(1800);
                await Task.Run(RunUninstall);
                // This runs before the minimum-time wait so the script is launched as early as
                // possible; it still waits for this process to exit.
                ScheduleInstallDirCleanup();
                await minimumProgressTime;
                UninstallProgress.Value = 100;
                ProgressPanel.Visibility = Visibility.Collapsed;
                FinishPanel.Visibility = Visibility.Visible;
                CancelButton.Content = T("Dokončit", "Dokončiť", "Zakończ", "Finish");
                CancelButton.IsEnabled = true;
                _uninstallCompleted = true;
            }
            catch (Exception ex)
            {
                // On failure the confirm panel comes back and both buttons are enabled again, so
                // the user can retry.
                MessageBox.Show(ex.Message, T("Chyba", "Chyba", "Błąd", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                CancelButton.IsEnabled = true;
                UninstallButton.IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;
                ConfirmPanel.Visibility = Visibility.Visible;
            }
        }

        private void RunUninstall()
        {
            // Runtime paths are normalised to full paths, compared without case. A malformed entry
            // throws here and ends up in the message box shown by StartUninstall.
            var runtimeFiles = new HashSet<string>(
                (_manifest.RuntimeFiles ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(Path.GetFullPath),
                StringComparer.OrdinalIgnoreCase);

            var files = _manifest.InstalledFiles
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Where(p =>
                {
                    // Runtime files are left alone here and go with the folder when the cleanup
                    // script runs. An installed path that GetFullPath rejects is still kept and
                    // tried for deletion.
                    try { return !runtimeFiles.Contains(Path.GetFullPath(p)); }
                    catch { return true; }
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var shortcuts = _manifest.ShortcutFiles.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Example: 10 files, 2 shortcuts and a registry key give 10 + 2 + 3 + 1 = 16. Math.Max
            // keeps the divisor used in Report from being zero.
            int total = Math.Max(1, files.Count + shortcuts.Count + 3 + (string.IsNullOrWhiteSpace(_manifest.ExtraRegistryDeletePath) ? 0 : 1));
            int done = 0;

            foreach (var shortcut in shortcuts)
            {
                TryDeleteFile(shortcut);
                Report(++done, total, T("Odstraňuji zástupce...", "Odstraňujem zástupcov...", "Usuwam skróty...", "Removing shortcuts...") + " " + Path.GetFileName(shortcut));
            }

            // Longer paths go first, so with typical nesting, files in deeper folders are deleted
            // before those nearer the root.
            foreach (var file in files.OrderByDescending(p => p.Length))
            {
                TryDeleteFile(file);
                Report(++done, total, T("Odstraňuji soubor...", "Odstraňujem súbor...", "Usuwam plik...", "Removing file...") + " " + Path.GetFileName(file));
            }

            // The manifest is deleted after the files it lists, so a run that fails earlier still
            // leaves the record for another try.
            TryDeleteFile(_manifestPath);
            Report(++done, total, T("Odstraňuji instalační záznam...", "Odstraňujem inštalačný záznam...", "Usuwam zapis instalacji...", "Removing installation record..."));

            if (!string.IsNullOrWhiteSpace(_manifest.ExtraRegistryDeletePath))
            {
                DeleteRegistryTree(_manifest.ExtraRegistryDeletePath);
                Report(++done, total, T("Odstraňuji registr...", "Odstraňujem register...", "Usuwam rejestr...", "Removing registry...") + " " + _manifest.ExtraRegistryDeletePath);
            }

            // This runs last, after every file removal, so folders emptied by those deletions can
            // go too.
            DeleteEmptyDirectories(_manifest.InstallDir);
            Report(++done, total, T("Čistím prázdné složky...", "Čistím prázdne priečinky...", "Czyszczę puste foldery...", "Cleaning empty folders..."));
        }

        /// <summary>
        /// Accepts either full or short hive names (HKCU, HKLM, HKCR, HKU, HKCC). An unknown hive,
        /// a path with no subkey part, or any registry error is silently ignored.
        /// </summary>
        private static void DeleteRegistryTree(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                // Removes the "Počítač\" node name wherever it appears, so a path copied with it
                // still splits into a hive and a subkey.
                path = path.Trim().Replace("Počítač\\", "", StringComparison.OrdinalIgnoreCase);
                var parts = path.Split(new[] { '\\' }, 2);
                if (parts.Length != 2) return;
                RegistryKey? root = parts[0].ToUpperInvariant() switch
                {
                    "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
                    "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                    "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
                    "HKEY_USERS" or "HKU" => Registry.Users,
                    "HKCC" or "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
                    _ => null
                };
                if (root is null) return;
                // Passing false means a missing subkey is not an error.
                root.DeleteSubKeyTree(parts[1], false);
            }
            catch { }
        }

        /// <summary>
        /// Called from the worker thread, so UI updates are sent to the dispatcher. The bar stops
        /// at 96 % until StartUninstall sets 100 after completion. Example: step 3 of 16 gives 3 ×
        /// 96 / 16 = 18.
        /// </summary>
        private void Report(int done, int total, string text)
        {
            Dispatcher.Invoke(() =>
            {
                UninstallProgress.Value = Math.Min(96, done * 96.0 / total);
                ProgressText.Text = text;
            });
            // Blocks the worker for 4 ms on each step; 1000 steps add about 4 s.
            Thread.Sleep(4);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // Read-only, hidden and system attributes are cleared first, since File.Delete
                // fails on read-only files. Any error leaves the file in place without notice.
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch { }
        }

        private static void DeleteEmptyDirectories(string root)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
                // Subfolders are sorted by path length, longest first, so each child comes before
                // its parent. That way a parent whose children were just removed is empty when its
                // turn comes. The root itself is never deleted.
                foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Inside a single-quoted PowerShell string, PowerShell treats each of these quote
        /// characters as a quote, so each one is written twice to stand for itself.
        /// </summary>
        private static string EscapePowerShellLiteral(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private void ScheduleInstallDirCleanup()
        {
            // This can be reached twice, after the uninstall and again from CancelOrClose, but
            // only one script is ever started.
            if (_cleanupScheduled) return;
            try
            {
                string installDir = _manifest.InstallDir;
                // If the folder is already gone, nothing is scheduled and the flag stays false.
                if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir)) return;

                // A random file name stops two runs from clashing over one script.
                var scriptPath = Path.Combine(Path.GetTempPath(), "or_uninstall_cleanup_" + Guid.NewGuid().ToString("N") + ".ps1");
                int pid = Environment.ProcessId;
                string safeDir = EscapePowerShellLiteral(installDir);
                string safeScript = EscapePowerShellLiteral(scriptPath);
                // The script waits for this process to exit, which releases its files. It then
                // tries to remove the folder up to 30 times, 500 ms apart (about 15 s), and
                // finally deletes itself.
                string script = $@"try {{ Wait-Process -Id {pid} -ErrorAction SilentlyContinue }} catch {{}}
for ($i = 0; $i -lt 30; $i++) {{
  try {{ if (Test-Path -LiteralPath '{safeDir}') {{ Remove-Item -LiteralPath '{safeDir}' -Recurse -Force -ErrorAction Stop }} }} catch {{}}
  if (-not (Test-Path -LiteralPath '{safeDir}')) {{ break }}
  Start-Sleep -Milliseconds 500
}}
Remove-Item -LiteralPath '{safeScript}' -Force -ErrorAction SilentlyContinue
";
                // The byte order mark lets Windows PowerShell read non-ASCII folder names
                // correctly, since it reads BOM-less scripts in the ANSI code page.
                File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
                File.SetAttributes(scriptPath, FileAttributes.Hidden | FileAttributes.Temporary);

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                };
                _cleanupScheduled = Process.Start(psi) is not null;
            }
            catch { }
        }

        private void CancelOrClose(object sender, RoutedEventArgs e)
        {
            // After a successful uninstall this button reads Finish, and this retries a cleanup
            // that has not started yet.
            if (_uninstallCompleted) ScheduleInstallDirCleanup();
            Close();
        }

        private void ApplySystemTheme()
        {
            // Both modes use the same set of resource keys; only the colour values differ.
            bool dark = IsWindowsDarkMode();

            SetBrush("WindowBgBrush", dark ? "#0B1220" : "#101725");
            SetBrush("HeaderBgBrush", dark ? "#111827" : "#F4F7FB");
            SetBrush("BodyBgBrush", dark ? "#0F172A" : "#FFFFFF");
            SetBrush("FooterBgBrush", dark ? "#111827" : "#F4F7FB");
            SetBrush("PanelBgBrush", dark ? "#111827" : "#F6F8FC");
            SetBrush("BorderBrushTheme", dark ? "#334155" : "#D8DFEA");
            SetBrush("TextBrush", dark ? "#F8FAFC" : "#152033");
            SetBrush("MutedTextBrush", dark ? "#CBD5E1" : "#5E6A7D");
            SetBrush("ButtonBgBrush", dark ? "#162033" : "#F8FAFE");
            SetBrush("ButtonHoverBgBrush", dark ? "#1E3A5F" : "#EAF2FF");
            SetBrush("ButtonPressedBgBrush", dark ? "#233F66" : "#DDEBFF");
            SetBrush("ButtonDisabledBgBrush", dark ? "#111827" : "#F1F3F7");
            SetBrush("ButtonDisabledTextBrush", dark ? "#64748B" : "#9AA4B5");
            SetBrush("AccentBrush", dark ? "#60A5FA" : "#1B6FEA");
            SetBrush("FocusBorderBrush", dark ? "#93C5FD" : "#1B6FEA");
        }

        private void SetBrush(string key, string hex)
        {
            // This replaces the entry in the window's own resource dictionary under the given key.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        private static bool IsWindowsDarkMode()
        {
            try
            {
                using var key = Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                object? value = key?.GetValue("AppsUseLightTheme");
                // The value is normally a DWORD, which is returned as int; 0 means apps use the
                // dark theme.
                if (value is int i)
                    return i == 0;
                // Other value types are parsed from their text form.
                if (value != null && int.TryParse(value.ToString(), out int parsed))
                    return parsed == 0;
            }
            catch { }
            // A missing key, a missing value, an unparseable value or any registry error all fall
            // back to the light theme.
            return false;
        }
    }
}
