/*
 * Runs as a command-line helper for an installer. The -Mode argument selects path and ownership
 * guards, a journaled update transaction over an install directory, or a process that holds an
 * analytics lock while it performs scoped file writes. The transaction phases share static fields
 * set from the arguments and coordinate through a JSON journal kept beside the install root.
 * Prepare snapshots the uninstall registry values and the shortcuts and creates a marked stage
 * directory. Promote swaps the stage into place and keeps the old tree as backup, Commit verifies
 * registration and records analytics, and Rollback or Recover restores from the journal. Results
 * are reported as stdout tokens and exit codes 0, 3 or 10.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal static class InstallLifecycle {
    /// <summary>
    /// The 4 MiB (4194304-byte) limit matches the size checks made before journals are read, so any
    /// journal that passes those checks can be deserialized.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
    /// <summary>
    /// Ownership marker file name. Owned and RequireOwner accept a directory only if this file's
    /// trimmed text equals the install root, compared case-insensitively.
    /// </summary>
    private const string Marker = ".renvorio-install-root";
    /// <summary>
    /// kind stores a RegistryValueKind as an int. value is whatever the serializer round-trips, and
    /// RegistryValue converts it back to the registry type before it is written.
    /// </summary>
    public sealed class RegistryEntry { public string name { get; set; } public object value { get; set; } public int kind { get; set; } }
    /// <summary>
    /// bytes is the base64 content of the shortcut file, or null when the file did not exist at
    /// Prepare. Restore deletes the file in the null case.
    /// </summary>
    public sealed class Shortcut { public string path { get; set; } public string bytes { get; set; } }
    /// <summary>
    /// Persisted transaction state. ReadJournal accepts only these states: preparing, promoting,
    /// promoted, committed, recovering and rolled_back.
    /// </summary>
    public sealed class Journal {
        public int schema_version { get; set; }
        public string attempt_id { get; set; }
        public string install { get; set; }
        public string registry_path { get; set; }
        public bool registry_existed { get; set; }
        public RegistryEntry[] registry { get; set; }
        public Shortcut[] shortcuts { get; set; }
        public bool had_install { get; set; }
        public string state { get; set; }
        public bool registration_verified { get; set; }
        /// <summary>
        /// Stays null when analytics was disabled or failed during Prepare. MaterializeAnalytics
        /// then does nothing.
        /// </summary>
        public InstallReceipt analytics { get; set; }
        public string client_version { get; set; }
        /// <summary>
        /// When true, Commit writes no install history and does not launch the background analytics
        /// process.
        /// </summary>
        public bool await_startup { get; set; }
    }
    /// <summary>
    /// Receipt built in Prepare with state "prepared". Commit stamps occurred_at and a state, and
    /// MaterializeAnalytics writes it once under install-receipts.
    /// </summary>
    public sealed class InstallReceipt {
        public int schema_version { get; set; }
        public string event_id { get; set; }
        public string install_transaction_id { get; set; }
        public string anonymous_install_id { get; set; }
        public string client_version { get; set; }
        public string environment { get; set; }
        public string install_type { get; set; }
        public string prepared_at { get; set; }
        /// <summary>
        /// Copied from the control file's install_success epoch at Prepare. A different epoch at
        /// Commit or at materialization turns the receipt into "discarded".
        /// </summary>
        public long collection_epoch { get; set; }
        public string occurred_at { get; set; }
        public string state { get; set; }
        public string attempt_id { get; set; }
    }
    /// <summary>
    /// The defaults (enabled, epoch 0) are what AnalyticsControl returns when no control file
    /// exists.
    /// </summary>
    private sealed class ControlState { public bool disabled; public long epoch; }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Filled by Main. Keys are case-insensitive, so -mode and -Mode are the same flag.
    /// </summary>
    private static Dictionary<string, string> args;
    /// <summary>
    /// These roots are process-wide state set by Guard, Transaction or RemoveUpgradeState. Owned,
    /// Restore and the journal helpers read them, so those fields must be set before these methods
    /// are called.
    /// </summary>
    private static string install;
    private static string stage;
    private static string backup;
    private static string journal;
    private static string registry;
    private static string menu;
    private static string desktop;
    private static string attempt;
    private static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    /// <summary>
    /// A missing key returns the fallback. With no fallback, or a null one, a missing key throws,
    /// so Arg(key, null) makes the argument required.
    /// </summary>
    private static string Arg(string key, string fallback = null) { string value; if (args.TryGetValue(key, out value)) return value; if (fallback != null) return fallback; throw new IOException("INSTALL_ARGUMENT_INVALID"); }
    /// <summary>
    /// Arguments must come as flag/value pairs. An odd count throws, and a repeated flag makes
    /// Dictionary.Add throw. Both -Mode and -Phase are required in every mode, AnalyticsLock
    /// included. Each exception message is an error code printed to stdout with exit code 3. A
    /// failure in AnalyticsLock mode prints ANALYTICS_LOCK_UNAVAILABLE instead. For example, "-Mode
    /// Transaction -Phase Check ..." prints "UPDATE_TRANSACTION_OK Check" on success.
    /// </summary>
    public static int Main(string[] command) { try { args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); if (command.Length % 2 != 0) throw new IOException("INSTALL_ARGUMENT_INVALID"); for (int i = 0; i < command.Length; i += 2) args.Add(command[i], command[i + 1]); string mode = Arg("-Mode", null); string phase = Arg("-Phase", null); if (mode == "AnalyticsLock") return HoldAnalyticsLock(); if (mode == "Guard") return Guard(phase); if (mode != "Transaction") throw new IOException("INSTALL_ARGUMENT_INVALID"); Transaction(phase); Console.WriteLine("UPDATE_TRANSACTION_OK " + phase); return 0; } catch (Exception error) { if (args != null && args.ContainsKey("-Mode") && args["-Mode"] == "AnalyticsLock") { Console.WriteLine("ANALYTICS_LOCK_UNAVAILABLE"); return 3; } Console.WriteLine(error.Message); return 3; } }
    private static bool Same(string left, string right) { return string.Equals(left, right, IgnoreCase); }
    /// <summary>
    /// Strict descent only: equal paths return false. The appended separator keeps C:\App2 from
    /// counting as under C:\App.
    /// </summary>
    private static bool Under(string child, string parent) { return child.StartsWith(parent.TrimEnd('\\') + "\\", IgnoreCase); }
    /// <summary>
    /// NativeTree.Attributes reports UInt32.MaxValue when it gets no attributes, and this method
    /// treats that as "absent".
    /// </summary>
    private static bool Exists(string path) { return NativeTree.Attributes(path) != UInt32.MaxValue; }
    /// <summary>
    /// Returns a normalized absolute path without a trailing backslash, or throws an error that
    /// starts with code.
    /// </summary>
    private static string SafePath(string value, string code) {
        // Requires a drive-letter path such as C:\x. Any ".." substring is rejected, even inside a
        // name like "a..b".
        if (String.IsNullOrEmpty(value) || !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z]:\\") || value.Contains("..")) throw new IOException(code + "_INVALID");
        // A drive root normalizes to something like "C:" (length 2), so roots are refused with the
        // _ROOT code.
        string normalized = Path.GetFullPath(value).TrimEnd('\\'); if (normalized.Length <= 3) throw new IOException(code + "_ROOT");
        // Walks from the path up to its drive and rejects any existing component that has
        // FILE_ATTRIBUTE_REPARSE_POINT (0x400) set. Components that do not exist yet are skipped.
        for (string current = normalized; current != null; current = Path.GetDirectoryName(current)) { uint attributes = NativeTree.Attributes(current); if (attributes != UInt32.MaxValue && (attributes & 0x400) != 0) throw new IOException(code + "_REPARSE"); }
        return normalized;
    }
    /// <summary>
    /// Unset or empty environment variables are skipped. The values are normalized the same way as
    /// SafePath output so Same comparisons line up.
    /// </summary>
    private static string[] ProtectedPaths() {
        var values = new List<string>();
        foreach (string name in new[] { "SystemRoot", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "ProgramFiles", "ProgramFiles(x86)", "ProgramData" }) {
            string value = Environment.GetEnvironmentVariable(name);
            if (!String.IsNullOrEmpty(value)) values.Add(Path.GetFullPath(value).TrimEnd('\\'));
        }
        return values.ToArray();
    }
    /// <summary>
    /// The path must be exactly the install, stage or backup root; it must pass SafePath and the
    /// NativeTree validation; and it must contain a marker naming the install root. Any other path
    /// throws.
    /// </summary>
    private static void Owned(string path) {
        if (!Same(path, install) && !Same(path, stage) && !Same(path, backup)) throw new IOException("UPDATE_INSTALL_PATH_INVALID");
        SafePath(path, "UPDATE_INSTALL_PATH");
        NativeTree.Validate(path, "UPDATE_INSTALL_PATH_REPARSE");
        string marker = Path.Combine(path, Marker);
        if (!File.Exists(marker) || !Same(File.ReadAllText(marker).Trim(), install)) throw new IOException("UPDATE_INSTALL_OWNER_INVALID");
    }
    /// <summary>
    /// Exit code 0 means the phase passed. Idle returns 10 when a matching process is running.
    /// Failures throw and reach Main as exit code 3.
    /// </summary>
    private static int Guard(string phase) {
        install = SafePath(Arg("-InstallRoot"), "INSTALL_PATH"); string dataRoot = SafePath(Arg("-DataRoot"), "INSTALL_PATH");
        // The install and data roots must be disjoint. Equality or nesting in either direction is
        // rejected.
        if (Same(install, dataRoot) || Under(install, dataRoot) || Under(dataRoot, install)) throw new IOException("INSTALL_DATA_OVERLAP");
        // Only exact equality with a protected folder is refused here. A subfolder of one, such as
        // a folder under Program Files, is allowed.
        foreach (string protectedPath in ProtectedPaths()) if (Same(protectedPath, install)) throw new IOException("INSTALL_PATH_PROTECTED");
        string marker = Path.Combine(install, Marker);
        switch (phase) {
            case "Install":
                NativeTree.Validate(install, "INSTALL_PATH_REPARSE");
                // A missing or empty directory may be claimed. A non-empty directory needs a
                // marker, and an existing marker must name this root.
                if (Directory.Exists(install) && Directory.GetFileSystemEntries(install).Length > 0 && !File.Exists(marker)) throw new IOException("INSTALL_DIRECTORY_NOT_OWNED");
                if (File.Exists(marker)) RequireOwner(marker);
                break;
            case "Uninstall":
                RequireOwner(marker);
                NativeTree.Validate(install, "INSTALL_PATH_REPARSE");
                break;
            case "RemoveUpgradeState":
                RequireOwner(marker);
                RemoveUpgradeState();
                break;
            case "Data":
                NativeTree.Validate(dataRoot, "INSTALL_PATH_REPARSE");
                break;
            case "RemoveData":
                // Refuses when the data root is, or contains, any protected folder. This check
                // runs before anything is removed.
                foreach (string protectedPath in ProtectedPaths()) if (Same(protectedPath, dataRoot) || Under(protectedPath, dataRoot)) throw new IOException("DATA_PATH_PROTECTED");
                NativeTree.Remove(dataRoot, "DATA_PATH_REPARSE");
                break;
            case "Idle":
                return IsIdle(install, dataRoot) ? 0 : 10;
            default: throw new IOException("INSTALL_ARGUMENT_INVALID");
        }
        return 0;
    }
    /// <summary>
    /// Validates every stage, backup and journal path first and deletes only afterwards. A foreign
    /// directory or a bad journal therefore throws before anything is removed.
    /// </summary>
    private static void RemoveUpgradeState() {
        stage = install + ".update-stage"; backup = install + ".update-backup"; journal = install + ".update-transaction.json";
        var states = new List<string>(); var journals = new List<string>();
        foreach (string path in new[] { stage, backup }) { SafePath(path, "UPDATE_INSTALL_PATH"); if (Exists(path)) { Owned(path); states.Add(path); } }
        // A journal counts only if it is a regular file of at most 4 MiB with schema 1 and the
        // same install root.
        foreach (string path in new[] { journal, journal + ".next" }) { SafePath(path, "UPDATE_INSTALL_PATH"); if (Exists(path)) { if (!File.Exists(path) || new FileInfo(path).Length > 4194304L) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID"); Journal candidate = Json.Deserialize<Journal>(File.ReadAllText(path)); if (candidate == null || candidate.schema_version != 1 || !Same(candidate.install, install)) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID"); journals.Add(path); } }
        foreach (string path in states) NativeTree.RemoveOwned(path, Marker, "UPDATE_INSTALL_PATH_REPARSE");
        foreach (string path in journals) File.Delete(path);
    }
    private static void RequireOwner(string marker) {
        if (!File.Exists(marker) || !Same(File.ReadAllText(marker).Trim(), install)) throw new IOException("INSTALL_OWNERSHIP_MISMATCH");
    }
    /// <summary>
    /// Checks running processes with three image names. It returns false if any executable lives
    /// under the install root or the data root.
    /// </summary>
    private static bool IsIdle(string installRoot, string dataRoot) {
        const uint queryAccess = 0x1000u;
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION. capacity goes in as the buffer size and
        // comes back as the path length. If the image path cannot be read for a process that is
        // still running, the method throws rather than report idle. Exited processes are skipped.
        foreach (string name in new[] { "Renvorio", "trainer-runtime-sidecar", "TrainerHost" }) foreach (Process process in Process.GetProcessesByName(name)) using (process) { IntPtr handle = OpenProcess(queryAccess, false, process.Id); try { var image = new StringBuilder(32768); uint capacity = (uint)image.Capacity; if (handle == IntPtr.Zero || !QueryFullProcessImageName(handle, 0, image, ref capacity)) { if (process.HasExited) continue; throw new IOException("INSTALL_PROCESS_STATE_UNKNOWN"); } if (Under(image.ToString(), installRoot) || Under(image.ToString(), dataRoot)) return false; } finally { if (handle != IntPtr.Zero) CloseHandle(handle); } }
        return true;
    }
    /// <summary>
    /// Phases are meant to run in this order: Check, Prepare, Promote, Commit. Rollback or Recover
    /// can run at any point to undo an unfinished attempt.
    /// </summary>
    private static void Transaction(string phase) {
        if (!System.Text.RegularExpressions.Regex.IsMatch(phase, "^(Check|Prepare|Promote|Commit|Rollback|Recover)$")) throw new IOException("INSTALL_ARGUMENT_INVALID");
        install = SafePath(Arg("-InstallRoot"), "UPDATE_INSTALL_PATH");
        // Sibling paths are derived by suffix. For C:\Apps\X, the stage is C:\Apps\X.update-stage
        // and the journal is C:\Apps\X.update-transaction.json.
        stage = install + ".update-stage"; backup = install + ".update-backup"; journal = install + ".update-transaction.json"; registry = Arg("-RegistryPath"); attempt = Arg("-AttemptId");
        // Accepts only the product's uninstall key or a lowercase acceptance key under the current
        // user's Software hive. The attempt id must not be blank.
        if (!System.Text.RegularExpressions.Regex.IsMatch(registry, @"^Software\\(Microsoft\\Windows\\CurrentVersion\\Uninstall\\Renvorio|RenvorioInstallerAcceptance\\[a-z0-9-]+)$") || String.IsNullOrWhiteSpace(attempt)) throw new IOException("UPDATE_INSTALL_PATH_INVALID");
        foreach (string path in new[] { stage, backup, journal, journal + ".next" }) SafePath(path, "UPDATE_INSTALL_PATH");
        // Commit does not need the shortcut paths, so menu and desktop stay null in that phase. No
        // code that Commit reaches reads them.
        if (phase != "Commit") { menu = SafePath(Arg("-MenuShortcut"), "UPDATE_INSTALL_PATH"); desktop = SafePath(Arg("-DesktopShortcut"), "UPDATE_INSTALL_PATH"); }
        if (phase == "Check") {
            Owned(install);
            // The write probe uses CreateNew with a random name, so it can never overwrite an
            // existing file in the parent directory.
            string probe = Path.Combine(Path.GetDirectoryName(install), ".renvorio-write-" + Guid.NewGuid().ToString("N"));
            using (var file = new FileStream(probe, FileMode.CreateNew, FileAccess.Write)) file.WriteByte(1);
            File.Delete(probe);
            // -RequiredBytes defaults to 0 and is checked against free space plus 16 MiB of
            // headroom. For example, 100 MiB required needs 116 MiB free. The upper bound stops
            // the addition from overflowing, and non-numeric input throws from Int64.Parse.
            long required = Int64.Parse(Arg("-RequiredBytes", "0")); if (required < 0 || required > Int64.MaxValue - 16777216L || new DriveInfo(Path.GetPathRoot(install)).AvailableFreeSpace < required + 16L * 1024L * 1024L) throw new IOException("UPDATE_DISK_SPACE_REQUIRED");
        } else if (phase == "Prepare") {
            Directory.CreateDirectory(Path.GetDirectoryName(install));
            // Finishes a previous attempt first. Restore does nothing if that journal is committed
            // or rolled_back. Deferred analytics and history are retried but cannot fail Prepare.
            if (Exists(journal)) { Journal previous = ReadJournal(); Restore(previous); try { MaterializeAnalytics(previous); } catch { Console.WriteLine("ANALYTICS_RECEIPT_DEFERRED"); } try { RecordInstallHistory(previous); } catch { Console.WriteLine("INSTALL_HISTORY_DEFERRED"); } }
            // The old backup is renamed first, so the backup path is free even if deleting the
            // retired tree fails. In that case the tree is kept under its retired name.
            if (Exists(backup)) { Owned(backup); string retired = install + ".update-retired-" + Guid.NewGuid().ToString("N"); SafePath(retired, "UPDATE_INSTALL_PATH"); Directory.Move(backup, retired); try { NativeTree.RemoveOwned(retired, Marker, "UPDATE_INSTALL_PATH_REPARSE"); } catch (IOException) { Console.WriteLine("UPDATE_RETIRED_BACKUP_RETAINED"); } catch (System.ComponentModel.Win32Exception) { Console.WriteLine("UPDATE_RETIRED_BACKUP_RETAINED"); } }
            // A leftover stage is moved aside under a failed name, not deleted.
            if (Exists(stage)) PreserveFailed(stage);
            bool hadInstall = File.Exists(Path.Combine(install, Marker));
            // Without a marker, the install root may be absent or an empty directory, and nothing
            // else.
            if (hadInstall) Owned(install); else if (Exists(install)) { if (!Directory.Exists(install) || Directory.GetFileSystemEntries(install).Length != 0) throw new IOException("UPDATE_INSTALL_OWNER_INVALID"); }
            // Values are read without expanding environment names so that ExpandString values are
            // restored unchanged. A missing key is recorded as registry_existed = false.
            var entries = new List<RegistryEntry>(); bool existed; using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registry)) { existed = key != null; if (key != null) foreach (string name in key.GetValueNames()) entries.Add(new RegistryEntry { name = name, value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), kind = (int)key.GetValueKind(name) }); }
            var links = new List<Shortcut>(); foreach (string link in new[] { menu, desktop }) links.Add(new Shortcut { path = link, bytes = File.Exists(link) ? Convert.ToBase64String(File.ReadAllBytes(link)) : null });
            // client_version defaults to the empty string, which RecordInstallHistory's pattern
            // rejects, so no history is written.
            Journal value = new Journal { schema_version = 1, attempt_id = attempt, install = install, registry_path = registry, registry_existed = existed, registry = entries.ToArray(), shortcuts = links.ToArray(), had_install = hadInstall, state = "preparing", client_version = Arg("-AppVersion", "") };
            try {
                // Analytics failure is non-fatal. analytics then stays null and later phases skip
                // receipts.
                value.analytics = PrepareAnalytics(hadInstall, entries);
            } catch {
                Console.WriteLine("ANALYTICS_PREPARE_UNAVAILABLE");
            }
            // The journal is written before the stage exists, so any stage this attempt creates is
            // always covered by a journal that Restore can act on.
            WriteJournal(value);
            Directory.CreateDirectory(stage);
            // The marker is written as UTF-16. File.ReadAllText detects the BOM, so Owned and
            // CompleteImage read back the same install path, and the marker moves with the stage
            // when it becomes the install root.
            File.WriteAllText(Path.Combine(stage, Marker), install, Encoding.Unicode);
        } else if (phase == "Promote") {
            // Promote runs only directly after this attempt's own Prepare.
            Journal value = ReadJournal(); if (value.state != "preparing" || value.attempt_id != attempt) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
            // The stage must contain the required files. The state is recorded as "promoting"
            // before any directory moves, so an interruption leaves a journal that Restore can
            // undo.
            CompleteImage(stage); value.state = "promoting"; WriteJournal(value);
            if (value.had_install) { Owned(install); Directory.Move(install, backup); }
            else if (Exists(install)) { if (Directory.GetFileSystemEntries(install).Length != 0) throw new IOException("UPDATE_INSTALL_OWNER_INVALID"); Directory.Delete(install); }
            Directory.Move(stage, install); value.state = "promoted"; WriteJournal(value);
        } else if (phase == "Commit") {
            // Commit runs only after this attempt's Promote has finished.
            Journal value = ReadJournal(); if (value.state != "promoted" || value.attempt_id != attempt) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
            AssertRegistration(); value.registration_verified = true;
            // -AwaitStartup set to "1" defers history and the background launch, and marks the
            // receipt "awaiting_startup" instead of "committed".
            value.await_startup = Arg("-AwaitStartup", "0") == "1";
            if (value.analytics != null) {
                value.analytics.occurred_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                value.analytics.state = Arg("-AwaitStartup", "0") == "1" ? "awaiting_startup" : "committed";
                // If analytics collection was disabled or the epoch changed since Prepare, the
                // receipt is discarded. It is also discarded when the control file cannot be read.
                try { ControlState control = AnalyticsControl(); if (control.disabled || control.epoch != value.analytics.collection_epoch) value.analytics.state = "discarded"; } catch { value.analytics.state = "discarded"; Console.WriteLine("ANALYTICS_CONTROL_UNAVAILABLE"); }
            }
            // Writing "committed" is the point of no return for Restore, which returns early for
            // committed journals. Only Recover, through "recovering", can undo it afterwards.
            value.state = "committed"; WriteJournal(value);
            try { MaterializeAnalytics(value); } catch { Console.WriteLine("ANALYTICS_RECEIPT_DEFERRED"); }
            try { RecordInstallHistory(value); } catch { Console.WriteLine("INSTALL_HISTORY_DEFERRED"); }
            // Starts the installed executable with --analytics-background and disposes the process
            // handle at once. A launch failure is only reported.
            if (!value.await_startup) try { using (Process.Start(new ProcessStartInfo(Path.Combine(install, "Renvorio.exe"), "--analytics-background") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = install })) { } } catch { Console.WriteLine("ANALYTICS_BACKGROUND_DEFERRED"); }
        } else if (!Exists(journal)) Owned(install);
        else {
            // A journal from another attempt is left untouched, and only ownership of the install
            // root is checked.
            Journal value = ReadJournal(); if (value.attempt_id != attempt) { Owned(install); return; }
            // Recover can undo even a committed update when a backup exists. Changing the state to
            // "recovering" makes Restore stop skipping this journal, so the backup is moved back.
            if (phase == "Recover" && value.state == "committed" && value.had_install) { Owned(backup); value.state = "recovering"; WriteJournal(value); }
            Restore(value);
        }
    }
    /// <summary>
    /// Records the last committed client version. It is skipped for uncommitted states, for
    /// await_startup, and for versions that do not match the 1–40 character pattern.
    /// </summary>
    private static void RecordInstallHistory(Journal value) {
        if (value.state != "committed" || value.await_startup || !System.Text.RegularExpressions.Regex.IsMatch(value.client_version ?? "", "^[0-9A-Za-z.+_-]{1,40}$")) return;
        AnalyticsLocked(() => {
            AtomicAnalytics(Path.Combine(AnalyticsRoot(), "install-history.json"), new { schema_version = 1, client_version = value.client_version });
            return true;
        });
    }
    /// <summary>
    /// Production data lives under roaming AppData. For an acceptance registry key, -DataRoot is
    /// used instead and must lie under a fixed test directory. The result is suffixed with
    /// analytics and the environment name.
    /// </summary>
    private static string AnalyticsRoot() {
        string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renvorio");
        if (registry.StartsWith(@"Software\RenvorioInstallerAcceptance\", StringComparison.Ordinal)) { dataRoot = SafePath(Arg("-DataRoot"), "ANALYTICS_DATA_PATH"); if (!Under(dataRoot, @"H:\codextest\renvorio")) throw new IOException("ANALYTICS_DATA_PATH_INVALID"); }
        return SafePath(Path.Combine(dataRoot, "analytics", AnalyticsEnvironment()), "ANALYTICS_DATA_PATH");
    }
    private static string AnalyticsEnvironment() {
        if (!registry.StartsWith(@"Software\RenvorioInstallerAcceptance\", StringComparison.Ordinal)) return "production";
        return "qa";
    }
    /// <summary>
    /// Uses the "control" mutex, which has a different name from the "identity" mutex. It can
    /// therefore be nested inside the identity lock taken by PrepareAnalytics without waiting on
    /// itself.
    /// </summary>
    private static ControlState AnalyticsControl() {
        return AnalyticsLocked("control", () => {
            // A missing control file means collection is enabled with epoch 0.
            string path = Path.Combine(AnalyticsRoot(), "control.json"); if (!File.Exists(path)) return new ControlState();
            if (new FileInfo(path).Length > 4096) throw new IOException("ANALYTICS_CONTROL_INVALID");
            var value = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            // Requires schema_version 1, a boolean user_disabled, and an enumerable
            // disabled_events. Anything else throws ANALYTICS_CONTROL_INVALID.
            if (value == null || !value.ContainsKey("schema_version") || Convert.ToInt32(value["schema_version"]) != 1 || !value.ContainsKey("user_disabled") || !(value["user_disabled"] is bool) || !value.ContainsKey("disabled_events") || !(value["disabled_events"] is System.Collections.IEnumerable)) throw new IOException("ANALYTICS_CONTROL_INVALID");
            var state = new ControlState { disabled = (bool)value["user_disabled"] };
            // Listing install_success in disabled_events disables collection even when
            // user_disabled is false.
            foreach (object eventName in (System.Collections.IEnumerable)value["disabled_events"]) if (Object.Equals(eventName, "install_success")) state.disabled = true;
            if (value.ContainsKey("epochs")) {
                var epochs = value["epochs"] as Dictionary<string, object>;
                if (epochs == null) throw new IOException("ANALYTICS_CONTROL_INVALID");
                // If the epochs map is missing, or has no install_success entry, the epoch stays
                // 0.
                if (epochs.ContainsKey("install_success")) state.epoch = Convert.ToInt64(epochs["install_success"]);
                // The range 0 to 2^53−1 keeps the epoch within integers that JSON numbers
                // represent exactly.
                if (state.epoch < 0 || state.epoch > 9007199254740991L) throw new IOException("ANALYTICS_CONTROL_INVALID");
            }
            return state;
        });
    }
    /// <summary>
    /// Writes to a uniquely named sibling file, flushes it to disk, then replaces or moves it over
    /// the target, so the target is never partly written. The parent directory must already exist.
    /// </summary>
    private static void AtomicAnalytics(string path, object value) {
        SafePath(path, "ANALYTICS_DATA_PATH");
        string next = path + "." + Guid.NewGuid().ToString("N") + ".next";
        var data = new UTF8Encoding(false).GetBytes(Json.Serialize(value));
        using (var file = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(data, 0, data.Length); file.Flush(true); }
        if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path);
    }
    /// <summary>
    /// The name is a hash of the lowercased root plus the scope, so paths that differ only in case
    /// share one mutex. The Local\ prefix scopes the mutex to the session.
    /// </summary>
    private static string MutexName(string root, string scope) {
        if (!System.Text.RegularExpressions.Regex.IsMatch(scope, "^(identity|queue|sender|control)$")) throw new IOException("ANALYTICS_SCOPE_INVALID");
        string hash;
        using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant() + "|" + scope))).Replace("-", "").ToLowerInvariant();
        return "Local\\RenvorioAnalytics-" + hash;
    }
    /// <summary>
    /// Line protocol: after printing "acquired", each stdin line of the form "write|base64
    /// path|base64 data" is applied and answered with "written". End of input ends the session with
    /// exit code 0, a failed write prints "write_failed" and exits with 3, and a busy lock exits
    /// with 10 after 50 ms.
    /// </summary>
    private static int HoldAnalyticsLock() {
        string dataRoot = SafePath(Arg("-DataRoot"), "ANALYTICS_DATA_PATH");
        string environment = Arg("-Environment");
        if (environment != "qa" && environment != "production") throw new IOException("ANALYTICS_ENVIRONMENT_INVALID");
        string productionRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renvorio");
        // Only the production root is accepted, or, for qa only, a root under the fixed test
        // directory.
        if (!Same(dataRoot, productionRoot) && !(environment == "qa" && Under(dataRoot, @"H:\codextest\renvorio"))) throw new IOException("ANALYTICS_DATA_PATH_INVALID");
        string root = SafePath(Path.Combine(dataRoot, "analytics", environment), "ANALYTICS_DATA_PATH");
        using (var mutex = new System.Threading.Mutex(false, MutexName(root, Arg("-Scope")))) {
            bool entered = false;
            try {
                // An abandoned mutex is still owned by this thread once the exception is thrown,
                // so it is treated as acquired.
                try { entered = mutex.WaitOne(50); } catch (System.Threading.AbandonedMutexException) { entered = true; }
                if (!entered) { Console.WriteLine("ANALYTICS_BUSY"); return 10; }
                Console.WriteLine("acquired"); Console.Out.Flush();
                string line;
                do {
                    var command = new StringBuilder();
                    int character;
                    // Reading one character at a time caps a command at 45,000,000 characters. The
                    // largest payload of 33,554,432 bytes encodes to 44,739,244 base64 characters,
                    // which leaves room for the prefix and the path.
                    while ((character = Console.In.Read()) != -1 && character != '\n') {
                        if (command.Length >= 45000000) throw new IOException("ANALYTICS_WRITE_LIMIT");
                        command.Append((char)character);
                    }
                    // A final line without a newline is still processed. Only end of input with
                    // nothing buffered ends the loop.
                    line = command.Length == 0 && character == -1 ? null : command.ToString().TrimEnd('\r');
                    if (line == null) break;
                    // The scope is re-read from the arguments for every command.
                    try { WriteAnalyticsLease(root, Arg("-Scope"), line); } catch { Console.WriteLine("write_failed"); Console.Out.Flush(); return 3; }
                    Console.WriteLine("written");
                    Console.Out.Flush();
                } while (line != null);
                return 0;
            } finally {
                if (entered) mutex.ReleaseMutex();
            }
        }
    }
    /// <summary>
    /// The target path is decoded as strict UTF-8, which throws on invalid bytes, and must lie
    /// strictly under root. Its relative name must be on the list for the scope.
    /// </summary>
    private static void WriteAnalyticsLease(string root, string scope, string command) {
        string[] parts = command.Split('|');
        if (parts.Length != 3 || parts[0] != "write") throw new IOException("ANALYTICS_WRITE_INVALID");
        var strict = new UTF8Encoding(false, true);
        string target = SafePath(strict.GetString(Convert.FromBase64String(parts[1])), "ANALYTICS_DATA_PATH");
        if (!Under(target, root)) throw new IOException("ANALYTICS_DATA_PATH_INVALID");
        string relative = target.Substring(root.Length + 1);
        bool allowed = (scope == "queue" && (relative == "queue.json" || relative == "requests.json")) ||
            (scope == "control" && (relative == "config.json" || relative == "control.json")) ||
            (scope == "identity" && (relative == "identity.json" || relative == "install-history.json" || System.Text.RegularExpressions.Regex.IsMatch(relative, @"^install-receipts\\[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\.json$")));
        if (!allowed) throw new IOException("ANALYTICS_WRITE_SCOPE_INVALID");
        byte[] data = Convert.FromBase64String(parts[2]);
        if (data.Length > 33554432) throw new IOException("ANALYTICS_WRITE_LIMIT");
        // The decoded text is discarded. This call only rejects payloads that are not valid UTF-8.
        strict.GetString(data);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string next = target + "." + Guid.NewGuid().ToString("N") + ".next";
        // Same unique-temp-then-replace sequence as AtomicAnalytics. This path also creates
        // missing parent directories first.
        using (var file = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(data, 0, data.Length); file.Flush(true); }
        if (File.Exists(target)) File.Replace(next, target, null); else File.Move(next, target);
    }
    /// <summary>
    /// The default scope is "identity", which guards identity, history and receipt files.
    /// </summary>
    private static T AnalyticsLocked<T>(Func<T> callback) { return AnalyticsLocked("identity", callback); }
    /// <summary>
    /// Waits at most 50 ms and throws ANALYTICS_BUSY rather than blocking. The analytics root is
    /// created before the callback runs.
    /// </summary>
    private static T AnalyticsLocked<T>(string scope, Func<T> callback) {
        string root = AnalyticsRoot();
        using (var mutex = new System.Threading.Mutex(false, MutexName(root, scope))) {
            bool entered = false;
            try {
                try { entered = mutex.WaitOne(50); }
                catch (System.Threading.AbandonedMutexException) { entered = true; }
                if (!entered) throw new IOException("ANALYTICS_BUSY");
                Directory.CreateDirectory(root);
                return callback();
            } finally {
                if (entered) mutex.ReleaseMutex();
            }
        }
    }
    /// <summary>
    /// Returns null when collection is disabled. Otherwise it reuses or creates the anonymous
    /// identity and classifies the install.
    /// </summary>
    private static InstallReceipt PrepareAnalytics(bool hadInstall, List<RegistryEntry> entries) {
        return AnalyticsLocked(() => {
            ControlState control = AnalyticsControl(); if (control.disabled) return null;
            string root = AnalyticsRoot(); string identityPath = Path.Combine(root, "identity.json"); string id;
            if (File.Exists(identityPath)) {
                if (new FileInfo(identityPath).Length > 4096) throw new IOException("ANALYTICS_IDENTITY_INVALID");
                var existing = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(identityPath));
                id = existing["anonymous_install_id"] as string;
                // An existing identity file must have schema 1 and a lowercase version-4 GUID, or
                // the whole preparation fails.
                if (Convert.ToInt32(existing["schema_version"]) != 1 || !System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")) throw new IOException("ANALYTICS_IDENTITY_INVALID");
            } else { id = Guid.NewGuid().ToString("D"); AtomicAnalytics(identityPath, new { schema_version = 1, anonymous_install_id = id }); }
            // -AppVersion is required here. A missing value throws through Arg, and the exception
            // is caught in Prepare.
            string version = Arg("-AppVersion", null); if (!System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9A-Za-z.+_-]{1,40}$")) throw new IOException("ANALYTICS_VERSION_INVALID");
            // previous is the DisplayVersion from the registry snapshot taken before this install.
            string previous = null; foreach (RegistryEntry entry in entries) if (entry.name == "DisplayVersion") previous = entry.value as string;
            // No prior install: "reinstall" if install-history.json exists, otherwise "new". Prior
            // install: "repair" when the versions match, otherwise "update". For example, snapshot
            // 1.2.0 with argument 1.3.0 gives "update".
            string type = !hadInstall ? (File.Exists(Path.Combine(root, "install-history.json")) ? "reinstall" : "new") : (previous == version ? "repair" : "update");
            return new InstallReceipt { schema_version = 1, event_id = Guid.NewGuid().ToString("D"), install_transaction_id = Guid.NewGuid().ToString("D"), anonymous_install_id = id, client_version = version, environment = AnalyticsEnvironment(), install_type = type, prepared_at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), occurred_at = null, state = "prepared", attempt_id = attempt, collection_epoch = control.epoch };
        });
    }
    /// <summary>
    /// Acts only on committed journals that carry a receipt. If the identity file is missing or
    /// holds a different id, nothing is written and the callback returns false.
    /// </summary>
    private static void MaterializeAnalytics(Journal value) {
        if (value.state != "committed" || value.analytics == null) return;
        AnalyticsLocked(() => {
            string root = AnalyticsRoot();
            // Revalidates the GUID-shaped ids and the environment, because the receipt came back
            // from a journal file.
            InstallReceipt receipt = value.analytics; if (receipt.schema_version != 1 || !System.Text.RegularExpressions.Regex.IsMatch(receipt.install_transaction_id ?? "", "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$") || !System.Text.RegularExpressions.Regex.IsMatch(receipt.event_id ?? "", "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$") || !System.Text.RegularExpressions.Regex.IsMatch(receipt.anonymous_install_id ?? "", "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$") || receipt.environment != AnalyticsEnvironment()) throw new IOException("ANALYTICS_RECEIPT_INVALID");
            string identityPath = Path.Combine(root, "identity.json");
            if (!File.Exists(identityPath)) return false;
            if (new FileInfo(identityPath).Length > 4096) throw new IOException("ANALYTICS_IDENTITY_INVALID");
            var identity = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(identityPath));
            if (!Object.Equals(identity["anonymous_install_id"], receipt.anonymous_install_id)) return false;
            DateTime occurred;
            if (!DateTime.TryParseExact(receipt.occurred_at, "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out occurred)) throw new IOException("ANALYTICS_TIME_INVALID");
            // Receipts older than 72 hours, or made while collection is disabled or under another
            // epoch, are stored as "discarded". This changes the same object that is then written.
            ControlState control = AnalyticsControl(); if (occurred <= DateTime.UtcNow.AddHours(-72) || control.disabled || control.epoch != receipt.collection_epoch) receipt.state = "discarded";
            Directory.CreateDirectory(Path.Combine(root, "install-receipts"));
            // An existing receipt file is never overwritten, so a retried Prepare or Commit leaves
            // the first copy in place.
            string path = Path.Combine(root, "install-receipts", value.analytics.install_transaction_id + ".json"); if (!File.Exists(path)) AtomicAnalytics(path, value.analytics);
            // History advances only for receipts that are still "committed", not for
            // "awaiting_startup" or "discarded" ones.
            if (value.analytics.state == "committed") AtomicAnalytics(Path.Combine(root, "install-history.json"), new { schema_version = 1, client_version = value.analytics.client_version });
            return true;
        });
    }
    /// <summary>
    /// Beyond ownership, the image must contain the main executable, resources\app.asar and
    /// uninstall.exe.
    /// </summary>
    private static void CompleteImage(string path) {
        Owned(path);
        foreach (string required in new[] { "Renvorio.exe", @"resources\app.asar", "uninstall.exe" }) if (!File.Exists(Path.Combine(path, required))) throw new IOException("UPDATE_INSTALL_STAGE_INCOMPLETE");
    }
    /// <summary>
    /// FileMode.Create overwrites a stale .next file left by an interrupted write. The rename step
    /// means the journal is always either the old or the new full content.
    /// </summary>
    private static void WriteJournal(Journal value) {
        SafePath(journal, "UPDATE_INSTALL_PATH"); SafePath(journal + ".next", "UPDATE_INSTALL_PATH");
        byte[] data = new UTF8Encoding(false).GetBytes(Json.Serialize(value));
        using (var file = new FileStream(journal + ".next", FileMode.Create, FileAccess.Write, FileShare.None)) { file.Write(data, 0, data.Length); file.Flush(true); }
        if (File.Exists(journal)) File.Replace(journal + ".next", journal, null); else File.Move(journal + ".next", journal);
    }
    private static Journal ReadJournal() {
        if (new FileInfo(journal).Length > 4194304) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
        Journal value = Json.Deserialize<Journal>(File.ReadAllText(journal));
        // Besides the fields, two shortcuts are required, in menu then desktop order, because
        // Restore compares them by index.
        if (value == null || value.schema_version != 1 || !Same(value.install, install) || !Same(value.registry_path, registry) || String.IsNullOrWhiteSpace(value.attempt_id) || value.registry == null || value.shortcuts == null || value.shortcuts.Length != 2 || !System.Text.RegularExpressions.Regex.IsMatch(value.state ?? "", "^(preparing|promoting|promoted|committed|recovering|rolled_back)$")) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
        return value;
    }
    /// <summary>
    /// Keeps the directory for inspection under a random failed name instead of deleting it.
    /// </summary>
    private static void PreserveFailed(string path) {
        Owned(path); string failed = install + ".update-failed-" + Guid.NewGuid().ToString("N"); SafePath(failed, "UPDATE_INSTALL_PATH"); Directory.Move(path, failed);
    }
    /// <summary>
    /// Converts a JSON-round-tripped value back to its registry type. Number arrays become byte[],
    /// string lists become string[], and unknown kinds throw as an invalid journal.
    /// </summary>
    private static object RegistryValue(RegistryEntry entry) {
        switch ((RegistryValueKind)entry.kind) {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
                return (string)entry.value;
            case RegistryValueKind.DWord:
                return Convert.ToInt32(entry.value);
            case RegistryValueKind.QWord:
                return Convert.ToInt64(entry.value);
            case RegistryValueKind.Binary:
            case RegistryValueKind.None:
                var bytes = new List<byte>();
                foreach (object value in (System.Collections.IEnumerable)entry.value) bytes.Add(Convert.ToByte(value));
                return bytes.ToArray();
            case RegistryValueKind.MultiString:
                var strings = new List<string>();
                foreach (object value in (System.Collections.IEnumerable)entry.value) strings.Add((string)value);
                return strings.ToArray();
            default:
                throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
        }
    }
    /// <summary>
    /// Every shortcut path, every base64 blob and every registry value is checked before anything
    /// changes, so a malformed journal throws without partly restoring.
    /// </summary>
    private static void Restore(Journal value) {
        // Committed journals are left alone here. Recover first changes them to "recovering" when
        // a backup should be restored.
        if (value.state == "committed" || value.state == "rolled_back") return;
        if (!Same(value.shortcuts[0].path, menu) || !Same(value.shortcuts[1].path, desktop)) throw new IOException("UPDATE_INSTALL_JOURNAL_INVALID");
        foreach (var link in value.shortcuts) { SafePath(link.path, "UPDATE_INSTALL_PATH"); if (link.bytes != null) Convert.FromBase64String(link.bytes); }
        foreach (RegistryEntry entry in value.registry) RegistryValue(entry);
        // With a backup, the current install is moved aside and the backup is put back. Without a
        // backup and with no previous install, an empty install directory is deleted and a
        // non-empty one is preserved.
        if (Exists(backup)) { Owned(backup); if (Exists(install)) PreserveFailed(install); Directory.Move(backup, install); } else if (!value.had_install && Exists(install)) { if (Directory.GetFileSystemEntries(install).Length == 0) Directory.Delete(install); else PreserveFailed(install); } else if (value.had_install) Owned(install);
        if (Exists(stage)) PreserveFailed(stage);
        if (value.registry_existed) {
            // Restores the snapshot exactly: all current values are deleted first, so values added
            // during the update do not survive.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registry)) { foreach (string name in key.GetValueNames()) key.DeleteValue(name); foreach (RegistryEntry entry in value.registry) key.SetValue(entry.name, RegistryValue(entry), (RegistryValueKind)entry.kind); }
        } else Registry.CurrentUser.DeleteSubKeyTree(registry, false);
        // A shortcut that did not exist at Prepare is deleted. The others are rewritten byte for
        // byte, and their folders are recreated if needed.
        foreach (Shortcut link in value.shortcuts) { if (link.bytes == null) File.Delete(link.path); else { Directory.CreateDirectory(Path.GetDirectoryName(link.path)); File.WriteAllBytes(link.path, Convert.FromBase64String(link.bytes)); } }
        // Marking the journal rolled_back makes a repeated Rollback or Prepare skip this journal.
        value.state = "rolled_back"; WriteJournal(value);
    }
    /// <summary>
    /// Verifies the installed image and the uninstall registration that the install wrote. Any
    /// mismatch throws with the name of the offending value.
    /// </summary>
    private static void AssertRegistration() {
        // The agreement notice hash must be 64 lowercase hex characters. The version and URLs only
        // need to be non-blank.
        CompleteImage(install); string version = Arg("-AppVersion"); string notice = Arg("-AgreementNoticeSHA256"); string terms = Arg("-AgreementTermsURL"); string privacy = Arg("-AgreementPrivacyURL"); if (String.IsNullOrWhiteSpace(version) || !System.Text.RegularExpressions.Regex.IsMatch(notice, "^[a-f0-9]{64}$") || String.IsNullOrWhiteSpace(terms) || String.IsNullOrWhiteSpace(privacy)) throw new IOException("UPDATE_INSTALL_REGISTRATION_CONTRACT_INVALID");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registry)) {
            if (key == null) throw new IOException("UPDATE_INSTALL_REGISTRATION_MISSING");
            var expected = new[] { new { Name = "DisplayName", Value = (object)"Renvorio" }, new { Name = "DisplayVersion", Value = (object)version }, new { Name = "Publisher", Value = (object)"Renvorio" }, new { Name = "InstallLocation", Value = (object)install }, new { Name = "DisplayIcon", Value = (object)Path.Combine(install, "Renvorio.exe") }, new { Name = "UninstallString", Value = (object)("\"" + Path.Combine(install, "uninstall.exe") + "\"") }, new { Name = "AgreementNoticeSHA256", Value = (object)notice }, new { Name = "AgreementTermsURL", Value = (object)terms }, new { Name = "AgreementPrivacyURL", Value = (object)privacy } };
            // Each value must be a plain String whose text matches exactly, compared
            // case-sensitively. ExpandString values fail even when the text matches.
            foreach (var item in expected) if (!String.Equals(key.GetValue(item.Name) as String, item.Value as String, StringComparison.Ordinal) || key.GetValueKind(item.Name) != RegistryValueKind.String) throw new IOException("UPDATE_INSTALL_REGISTRATION_INVALID " + item.Name);
            // NoModify and NoRepair must be DWORD values equal to 1. The boxed int from GetValue
            // is compared with Object.Equals.
            foreach (string required in new[] { "NoModify", "NoRepair" }) if (!Object.Equals(key.GetValue(required), 1) || key.GetValueKind(required) != RegistryValueKind.DWord) throw new IOException("UPDATE_INSTALL_REGISTRATION_INVALID " + required);
        }
    }
}
