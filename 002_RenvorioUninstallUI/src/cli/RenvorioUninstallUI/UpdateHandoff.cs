/*
 * Carries out an application update after the running client hands it off: it relaunches this
 * executable hidden with a context file, checks that file and the preflight packet it points to,
 * waits for the client process to exit, runs the installer, then restarts the client. Progress
 * goes to a JSON receipt that moves through the states waiting, installing, installed, succeeded
 * or failed. The static fields carry exit codes, recovery status and the transaction id into every
 * receipt write. If a failure happens after the installer may have started, it runs the installer
 * again in recovery mode and records whether that worked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

static class UpdateHandoff
{
    /// <summary>
    /// Shared serializer, used both to read the context and preflight files and to write receipts.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Null until the installer or the recovery run has exited, so a receipt written before then
    /// serializes them as null.
    /// </summary>
    static int? lastInstallerExit, recoveryExit;
    static bool recoveryCompleted;
    static string transactionId;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder path, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Starts a second copy of this executable through the shell with its window hidden, then
    /// returns 0 at once without waiting for it.
    /// </summary>
    public static int Launch(string contextPath)
    {
        Process.Start(new ProcessStartInfo(
            Assembly.GetExecutingAssembly().Location,
            "/UPDATEHANDOFF=" + Quote(contextPath))
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        return 0;
    }

    /// <summary>
    /// Both paths are made full before comparing, so relative paths resolve against the current
    /// directory, and the comparison ignores case.
    /// </summary>
    static bool Same(string a, string b)
    {
        return String.Equals(
            Path.GetFullPath(a),
            Path.GetFullPath(b),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quotes a command-line argument. It rejects embedded quotes, line breaks and NUL, and strips
    /// trailing backslashes so none can escape the closing quote: C:\Apps\Foo\ becomes
    /// "C:\Apps\Foo".
    /// </summary>
    static string Quote(string value)
    {
        if (value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
            throw new IOException("UPDATE_INSTALL_PATH_INVALID");
        return "\"" + value.TrimEnd('\\') + "\"";
    }

    /// <summary>
    /// Walks from the full path up through every ancestor to the root and throws if any existing
    /// one is a reparse point, such as a junction or symbolic link. Components that don't exist are
    /// skipped.
    /// </summary>
    static void AssertPath(string path)
    {
        for (string current = Path.GetFullPath(path); current != null;
             current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("UPDATE_INSTALL_PATH_INVALID");
    }

    /// <summary>
    /// Writes the whole receipt to a .next sibling first, then swaps it in with Replace or Move, so
    /// the receipt is never rewritten in place.
    /// </summary>
    static void Receipt(string path, string state, string code)
    {
        File.WriteAllText(path + ".next", Json.Serialize(new {
            protocol = 1,
            state,
            transaction_id = transactionId,
            error_code = code,
            installer_exit_code = lastInstallerExit,
            recovery_exit_code = recoveryExit,
            recovery_completed = recoveryCompleted,
            updated_at = DateTime.UtcNow.ToString("o")
        }), new UTF8Encoding(false));
        if (File.Exists(path))
            File.Replace(path + ".next", path, null);
        else
            File.Move(path + ".next", path);
    }

    /// <summary>
    /// Runs a process with no window, blocks until it exits, and returns its exit code.
    /// </summary>
    static int Run(string executable, string arguments, string directory)
    {
        using (Process process = Process.Start(new ProcessStartInfo(
            executable,
            arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = directory
        }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns 0 on success and 3 on any failure. Before the waiting receipt is written, failures
    /// leave no receipt behind.
    /// </summary>
    public static int Run(string contextPath)
    {
        string receiptPath = null, installRoot = null, installer = null, preflight = null;
        bool installerMayHaveRun = false, waiting = false;
        try
        {
            AssertPath(contextPath);
            // Context files larger than 16 KB are rejected before they are parsed.
            if (new FileInfo(contextPath).Length > 16 * 1024)
                throw new IOException("UPDATE_INSTALL_PATH_INVALID");
            var context = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                File.ReadAllText(contextPath));
            installRoot = Path.GetFullPath((string)context["installRoot"]);
            string userRoot = Path.GetFullPath((string)context["userRoot"]);
            installer = Path.GetFullPath((string)context["installer"]);
            preflight = Path.GetFullPath((string)context["preflight"]);
            receiptPath = Path.GetFullPath((string)context["receipt"]);

            string handoffDirectory = Path.Combine(userRoot, "updates", "handoffs");
            string id = Path.GetFileNameWithoutExtension(receiptPath);
            Guid receiptId;
            // Every path must match the fixed layout. The receipt name is a hyphenated GUID, and
            // the context sits beside it as <id>.context.json. The installer is this executable,
            // stored in updates\downloads under a 64-character lowercase hex name. The preflight
            // is named after that hex name. The install and user roots must differ and neither may
            // lie inside the other, so a user root C:\U with an install root C:\U\app fails the
            // prefix check.
            if (!Guid.TryParseExact(id, "D", out receiptId)
                || !Same(contextPath, Path.Combine(handoffDirectory, id + ".context.json"))
                || !Same(receiptPath, Path.Combine(handoffDirectory, id + ".json"))
                || !Same(installer, Assembly.GetExecutingAssembly().Location)
                || !Same(
                    Path.GetDirectoryName(installer),
                    Path.Combine(userRoot, "updates", "downloads"))
                || !System.Text.RegularExpressions.Regex.IsMatch(
                    Path.GetFileName(installer),
                    "^[a-f0-9]{64}\\.exe$")
                || !Same(
                    preflight,
                    Path.Combine(
                        handoffDirectory,
                        Path.GetFileNameWithoutExtension(installer)
                        + ".preflight.json"))
                || Same(installRoot, userRoot)
                || installRoot.StartsWith(
                    userRoot.TrimEnd('\\') + "\\",
                    StringComparison.OrdinalIgnoreCase)
                || userRoot.StartsWith(
                    installRoot.TrimEnd('\\') + "\\",
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("UPDATE_INSTALL_PATH_INVALID");

            foreach (string required in new[] { installRoot, userRoot, installer, preflight, receiptPath })
                AssertPath(required);
            if (new FileInfo(preflight).Length > 16 * 1024)
                throw new IOException("UPDATE_INSTALL_PATH_INVALID");
            var packet = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                File.ReadAllText(preflight));
            transactionId = packet["transaction_id"] as string;
            // The transaction id must be 32 lowercase hex characters, the packet must name the
            // same install root and installer, and both protocol numbers must match.
            if (!System.Text.RegularExpressions.Regex.IsMatch(transactionId ?? "", "^[a-f0-9]{32}$")
                || !Same(packet["install"] as string, installRoot)
                || !Same(packet["installer"] as string, installer)
                || Convert.ToInt32(packet["handoff_protocol"]) != 2
                || Convert.ToInt32(packet["lifecycle_protocol"]) != 1)
                throw new IOException("UPDATE_INSTALL_PATH_INVALID");

            // A marker file inside the install root must contain that same root path.
            if (!Same(File.ReadAllText(
                Path.Combine(installRoot, ".renvorio-install-root")).Trim(),
                installRoot))
                throw new IOException("UPDATE_INSTALL_OWNER_INVALID");

            // The access mask combines limited query information (0x1000) and synchronize
            // (0x00100000), which is enough to read the image path and wait on the process.
            IntPtr parent = OpenProcess(
                0x1000 | 0x00100000,
                false,
                Convert.ToInt32(context["parentProcessId"]));
            if (parent == IntPtr.Zero) throw new IOException("UPDATE_INSTALL_PATH_INVALID");
            try
            {
                var image = new StringBuilder(32768);
                // Passes the buffer size in, and receives back the length that was actually
                // written.
                uint imageSize = (uint)image.Capacity;
                // Only proceeds when the parent process is Renvorio.exe from the install root
                // being updated.
                if (!QueryFullProcessImageName(parent, 0, image, ref imageSize)
                    || !Same(
                        image.ToString(),
                        Path.Combine(installRoot, "Renvorio.exe")))
                    throw new IOException("UPDATE_INSTALL_PATH_INVALID");
                Receipt(receiptPath, "waiting", "");
                waiting = true;
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                // Polls every 100 ms. A result of 0 means the parent has exited, and 0x102 means
                // the wait timed out. Any other result fails. A .cancel file next to the context,
                // or 60 seconds passing, ends the wait.
                while (true)
                {
                    uint wait = WaitForSingleObject(parent, 100);
                    if (wait == 0) break;
                    if (wait != 0x00000102) throw new IOException("UPDATE_INSTALL_HANDOFF_FAILED");
                    if (File.Exists(contextPath + ".cancel"))
                        throw new IOException("UPDATE_INSTALL_HANDOFF_CANCELLED");
                    if (DateTime.UtcNow >= deadline)
                        throw new IOException("UPDATE_CLIENT_EXIT_TIMEOUT");
                }
            }
            finally { CloseHandle(parent); }
            // Checks for cancellation once more, because a cancel file may have appeared just
            // before the parent exited.
            if (File.Exists(contextPath + ".cancel"))
                throw new IOException("UPDATE_INSTALL_HANDOFF_CANCELLED");

            // Set before the installing receipt is written, so a failure from here on, including a
            // failed receipt write, triggers recovery.
            installerMayHaveRun = true;
            Receipt(receiptPath, "installing", "");
            lastInstallerExit = Run(
                installer,
                "/S /UPDATEINSTALL=" + Quote(preflight) + " /D=" + Quote(installRoot),
                handoffDirectory);
            if (lastInstallerExit != 0)
                throw new IOException("UPDATE_INSTALLER_FAILED");
            Receipt(receiptPath, "installed", "");

            // The restarted client must still be running after 5 seconds. If it exits sooner, the
            // restart counts as failed.
            using (Process restarted = Process.Start(new ProcessStartInfo(
                Path.Combine(installRoot, "Renvorio.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = installRoot
            }))
                if (restarted.WaitForExit(5000))
                    throw new IOException("UPDATE_RESTART_FAILED");
            Receipt(receiptPath, "succeeded", "");
            return 0;
        }
        catch (Exception exception)
        {
            // Messages shaped like UPDATE_SOME_CODE are reported as they are. Anything else is
            // reported as UPDATE_INSTALLER_FAILED.
            string code = System.Text.RegularExpressions.Regex.IsMatch(
                exception.Message,
                "^UPDATE_[A-Z_]+$") ? exception.Message : "UPDATE_INSTALLER_FAILED";
            if (installerMayHaveRun)
                try
                {
                    Receipt(receiptPath, "failed", code);
                    // Recovery runs the same installer with /UPDATERECOVER, working in the
                    // receipt's directory. A nonzero exit jumps to the rollback-failed receipt.
                    recoveryExit = Run(
                        installer,
                        "/S /UPDATERECOVER=" + Quote(preflight)
                        + " /D=" + Quote(installRoot),
                        Path.GetDirectoryName(receiptPath));
                    if (recoveryExit != 0) throw new IOException();
                    if (File.Exists(Path.Combine(installRoot, "Renvorio.exe")))
                        Process.Start(new ProcessStartInfo(
                            Path.Combine(installRoot, "Renvorio.exe"))
                        {
                            UseShellExecute = false,
                            WorkingDirectory = installRoot
                        });
                    recoveryCompleted = true;
                    // Rewrites the failed receipt with the same code, now showing that recovery
                    // completed.
                    Receipt(receiptPath, "failed", code);
                }
                catch
                {
                    // Errors while writing this final receipt are swallowed so that the method
                    // still returns 3.
                    try { Receipt(receiptPath, "failed", "UPDATE_ROLLBACK_FAILED"); }
                    catch { }
                }
            else if (waiting)
                try { Receipt(receiptPath, "failed", code); }
                catch { }
            return 3;
        }
    }
}
