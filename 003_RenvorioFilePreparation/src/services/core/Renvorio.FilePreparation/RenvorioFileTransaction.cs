/*
 * Performs guarded file replacement on Windows for a parent process that talks over standard input
 * and output in newline-terminated JSON. Run reads requests one after another. Execute validates
 * each request, holds the path's directories open, holds and verifies a lock file, checks any
 * existing file against an expected SHA-256, streams the payload into a temporary sibling, and
 * swaps it in after the caller confirms each stage with a single byte 1. GuardState instead keeps
 * a state root and per-identity subdirectories open until it is told to release them. Failures are
 * raised as IOExceptions whose message is a PREPARATION_ code; both entry points write such codes
 * back on an error line and replace any other message with a fixed code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public static class RenvorioFileTransaction
{
    /// <summary>
    /// Access and flag bits passed to CreateFile below; Delete is requested on the destination and
    /// the temporary file, which are later handed to Remove, Retain and Publish.
    /// </summary>
    private const uint Read = 0x80000000;
    private const uint Write = 0x40000000;
    private const uint Delete = 0x00010000;
    private const uint OpenReparse = 0x00200000;
    private const uint BackupSemantics = 0x02000000;
    /// <summary>
    /// 50 MiB, which is 52,428,800 bytes; this caps the request length, the backup size and the
    /// size of an existing destination.
    /// </summary>
    private const int MaximumBytes = 50 * 1024 * 1024;
    /// <summary>
    /// Must keep the field order of the native structure filled by GetFileInformationByHandle.
    /// Check reads Attributes and Links, the size checks use SizeHigh and SizeLow, and Identity
    /// combines Volume, the two index halves and Created.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    /// <summary>
    /// SetLastError lets the callers read the failing code with Marshal.GetLastWin32Error
    /// immediately after a call fails.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint disposition,
        uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle handle, out Info info);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(
        SafeFileHandle handle, int kind, IntPtr info, uint length);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectory(string path, IntPtr security);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetKernelObjectSecurity(
        SafeFileHandle handle, uint information, byte[] descriptor,
        uint length, out uint needed);

    /// <summary>
    /// Run and GuardState pass a message through only when it matches ^PREPARATION_[A-Z_]+$, so
    /// codes given here must be upper-case letters and underscores.
    /// </summary>
    private static System.Exception Failure(string code)
    {
        return new System.IO.IOException("PREPARATION_" + code);
    }

    /// <summary>
    /// Groups Win32 error codes into four outcomes, and any unlisted code becomes
    /// NATIVE_WRITE_FAILED. Execute's cleanup path relies on codes 2, 3 and 183 ending up in
    /// CONFLICT.
    /// </summary>
    private static System.Exception WinError(int error)
    {
        if (error == 5 || error == 1314) return Failure("PERMISSION_REQUIRED");
        if (error == 32 || error == 33) return Failure("IN_USE");
        if (error == 80 || error == 183 || error == 2 || error == 3) {
            return Failure("CONFLICT");
        }
        return Failure("NATIVE_WRITE_FAILED");
    }

    private static System.Exception WinError()
    {
        return WinError(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Accepts exactly 64 lower-case hex characters, the form Hash produces; an upper-case digest
    /// fails.
    /// </summary>
    private static bool Digest(string value)
    {
        return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
    }

    /// <summary>
    /// Validates a single path component and throws UNSAFE_PATH when it fails. Device names are
    /// rejected on their own or when followed by a dot, so "nul" and "com1.txt" fail. "CONSOLE"
    /// passes because the regex needs a dot or the end right after the name.
    /// </summary>
    private static void Component(string value)
    {
        if (string.IsNullOrEmpty(value) || value == "." || value == ".." ||
            value.Length > 255 || value.EndsWith(".") || value.EndsWith(" ") ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Regex.IsMatch(
                value,
                "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])([.]|$)",
                RegexOptions.IgnoreCase)) {
            throw Failure("UNSAFE_PATH");
        }
    }

    /// <summary>
    /// Confirms that an open handle still names the expected object. Bit 0x0400 must be clear, bit
    /// 0x0010 must match the directory argument, and a file must have exactly one link. The
    /// handle's final path must then equal "\\?\" plus the expected path, compared ignoring case
    /// after trailing backslashes are trimmed; for "C:\data\a.txt" it must read
    /// "\\?\C:\data\a.txt".
    /// </summary>
    private static Info Check(SafeFileHandle handle, string expected, bool directory)
    {
        Info info;
        if (!GetFileInformationByHandle(handle, out info)) throw WinError();
        if ((info.Attributes & 0x0400) != 0 ||
            ((info.Attributes & 0x0010) != 0) != directory ||
            (!directory && info.Links != 1)) {
            throw Failure("UNSAFE_PATH");
        }
        var actual = new StringBuilder(32768);
        var length = GetFinalPathNameByHandle(handle, actual, (uint)actual.Capacity, 0);
        // A zero return is a failure, and a return as large as the buffer means the path did not
        // fit, so both are refused rather than compared.
        if (length == 0 || length >= actual.Capacity) throw Failure("UNSAFE_PATH");
        var observed = actual.ToString().TrimEnd('\\');
        if (!string.Equals(
            observed, @"\\?\" + expected.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)) {
            throw Failure("UNSAFE_PATH");
        }
        return info;
    }

    /// <summary>
    /// Opens a directory and appends the handle to pins, where it stays open until the caller
    /// disposes the list. When create is true and the open fails with code 2 or 3, it creates the
    /// directory, tolerating failure code 183, and then opens it again.
    /// </summary>
    private static void Pin(string directory, bool create, List<SafeFileHandle> pins)
    {
        var handle = CreateFile(directory, 0x00000081, 0x00000003, IntPtr.Zero, 0x00000003,
            BackupSemantics | OpenReparse, IntPtr.Zero);
        if (handle.IsInvalid) {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (!create || (error != 2 && error != 3)) throw WinError(error);
            if (!CreateDirectory(directory, IntPtr.Zero) &&
                Marshal.GetLastWin32Error() != 183) {
                throw WinError();
            }
            handle = CreateFile(directory, 0x00000081, 0x00000003, IntPtr.Zero, 0x00000003,
                BackupSemantics | OpenReparse, IntPtr.Zero);
            if (handle.IsInvalid) {
                var failure = WinError();
                handle.Dispose();
                throw failure;
            }
        }
        // The handle is added before Check so that the caller's cleanup still disposes it if the
        // check throws.
        pins.Add(handle);
        Check(handle, directory, true);
    }

    /// <summary>
    /// Rewinds the stream to the start before hashing and returns 64 lower-case hex characters, the
    /// format Digest accepts.
    /// </summary>
    private static string Hash(Stream stream)
    {
        stream.Position = 0;
        using (var sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream))
                .Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Accepts only an absolute drive-letter path that is already in normalized form;
    /// "C:\data\..\x" fails because GetFullPath turns it into "C:\x". It then pins the drive root
    /// and each deeper directory in turn, so each ancestor is held open before its child is opened.
    /// </summary>
    private static void PinTree(
        string root, List<SafeFileHandle> pins, bool create = false)
    {
        if (root == null || !Regex.IsMatch(root, @"^[a-zA-Z]:\\") ||
            root.Length > 2048 || root.IndexOf(':', 2) >= 0 ||
            root.IndexOf('/') >= 0 ||
            !string.Equals(Path.GetFullPath(root).TrimEnd('\\'), root.TrimEnd('\\'),
                StringComparison.Ordinal)) {
            throw Failure("UNSAFE_PATH");
        }
        // For "C:\data\app" the drive is "C:\" and the suffix is "data\app", pinned as "C:\", then
        // "C:\data", then "C:\data\app".
        var drive = root.Substring(0, 3);
        Pin(drive, false, pins);
        var suffix = root.Substring(3).TrimEnd('\\');
        var current = drive;
        foreach (var part in suffix.Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries)) {
            Component(part);
            current = Path.Combine(current, part);
            Pin(current, create, pins);
        }
    }

    /// <summary>
    /// The first call uses a null buffer only to learn the needed size, and sizes of zero or above
    /// 65536 are refused. The access section is returned as SDDL text so that two files can be
    /// compared by string equality.
    /// </summary>
    private static string Dacl(SafeFileHandle handle)
    {
        uint needed = 0;
        GetKernelObjectSecurity(handle, 4, null, 0, out needed);
        if (needed == 0 || needed > 65536) throw Failure("UNSAFE_PERMISSIONS");
        var bytes = new byte[(int)needed];
        if (!GetKernelObjectSecurity(handle, 4, bytes, needed, out needed)) {
            throw Failure("UNSAFE_PERMISSIONS");
        }
        var descriptor = new RawSecurityDescriptor(bytes, 0);
        return descriptor.GetSddlForm(AccessControlSections.Access);
    }

    /// <summary>
    /// Sets information class 4 on the handle with the 32-bit value 1. Execute calls this on the
    /// old destination before publishing and on an unpublished temporary file in its finally block.
    /// </summary>
    private static void Remove(SafeFileHandle handle)
    {
        var info = Marshal.AllocHGlobal(4);
        try {
            Marshal.WriteInt32(info, 1);
            if (!SetFileInformationByHandle(handle, 4, info, 4)) throw WinError();
        } finally {
            Marshal.FreeHGlobal(info);
        }
    }

    /// <summary>
    /// Sets information class 21 with the value 0x8; Execute calls this on the staged temporary
    /// file only after the caller's second confirmation byte.
    /// </summary>
    private static void Retain(SafeFileHandle handle)
    {
        var disposition = Marshal.AllocHGlobal(4);
        try {
            Marshal.WriteInt32(disposition, 0x8);
            if (!SetFileInformationByHandle(handle, 21, disposition, 4)) throw WinError();
        } finally {
            Marshal.FreeHGlobal(disposition);
        }
    }

    /// <summary>
    /// Produces three fixed-width hex fields, Volume (8 digits), the file index (16) and Created
    /// (16), joined by colons. This is the exact shape a cleanup request must supply as
    /// file_identity.
    /// </summary>
    private static string Identity(Info info)
    {
        return info.Volume.ToString("x8") + ":" +
            info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8") + ":" +
            ((uint)info.Created.dwHighDateTime).ToString("x8") +
            ((uint)info.Created.dwLowDateTime).ToString("x8");
    }

    /// <summary>
    /// Checks the lock content: at most 16384 bytes of strict UTF-8 JSON with exactly four keys,
    /// where format and native_protocol equal 2, token is a GUID in "D" form and state_root equals
    /// root ignoring case. A non-null token must also equal the stored token exactly. Any
    /// exception, including a missing key or a failed cast, becomes LOCK_UNPROVEN.
    /// </summary>
    private static void CheckLock(FileStream stream, string root, string token)
    {
        try {
            if (stream.Length > 16384) throw Failure("LOCK_UNPROVEN");
            stream.Position = 0;
            string observed;
            // leaveOpen is true, so disposing the reader leaves the stream open; HoldLock returns
            // that stream as the held lock.
            using (var reader = new StreamReader(
                stream,
                new UTF8Encoding(false, true),
                false,
                1024,
                true)) {
                observed = reader.ReadToEnd();
            }
            var document = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(observed);
            Guid parsed;
            if (document.Count != 4 || (int)document["format"] != 2 ||
                (int)document["native_protocol"] != 2 ||
                !Guid.TryParseExact(document["token"] as string, "D", out parsed) ||
                !string.Equals(document["state_root"] as string, root,
                    StringComparison.OrdinalIgnoreCase) ||
                (token != null && token != (string)document["token"])) {
                throw Failure("LOCK_UNPROVEN");
            }
        } catch {
            throw Failure("LOCK_UNPROVEN");
        }
    }

    /// <summary>
    /// Opens an existing lock file named preparations-v1.lock, checks it with Check, and validates
    /// its content against its own directory and the caller's token. The returned stream owns the
    /// handle, so the lock stays held until the caller disposes it. On any failure both the stream
    /// and the handle are disposed before the exception is rethrown.
    /// </summary>
    private static FileStream HoldLock(string lockPath, string token)
    {
        if (lockPath == null || token == null ||
            Path.GetFileName(lockPath) != "preparations-v1.lock") {
            throw Failure("LOCK_UNPROVEN");
        }
        var handle = CreateFile(lockPath, Read, 0x00000003, IntPtr.Zero,
            0x00000003, OpenReparse, IntPtr.Zero);
        if (handle.IsInvalid) {
            handle.Dispose();
            throw Failure("LOCK_UNPROVEN");
        }
        FileStream stream = null;
        try {
            Check(handle, lockPath, false);
            stream = new FileStream(handle, FileAccess.Read);
            CheckLock(stream, Path.GetDirectoryName(lockPath), token);
            return stream;
        } catch {
            if (stream != null) stream.Dispose();
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a variable-length buffer for information class 3 with zeroed leading fields, a 32-bit
    /// byte length at offset handleSize + IntPtr.Size, then the UTF-16 destination path and two
    /// zero bytes. On 64-bit, "C:\a\b.txt" gives structureSize 20, 20 name bytes and a 42-byte
    /// buffer.
    /// </summary>
    private static void Publish(SafeFileHandle handle, string destination)
    {
        var encoded = Encoding.Unicode.GetBytes(destination);
        var handleSize = IntPtr.Size == 8 ? 8 : 4;
        var structureSize = handleSize + IntPtr.Size + 4;
        var buffer = Marshal.AllocHGlobal(structureSize + encoded.Length + 2);
        try {
            // Zeroing the whole buffer leaves the leading fields at zero and provides the
            // terminating UTF-16 null.
            for (var index = 0; index < structureSize + encoded.Length + 2; index++) {
                Marshal.WriteByte(buffer, index, 0);
            }
            Marshal.WriteInt32(buffer, handleSize + IntPtr.Size, encoded.Length);
            Marshal.Copy(encoded, 0, IntPtr.Add(buffer, structureSize), encoded.Length);
            if (!SetFileInformationByHandle(
                    handle, 3, buffer, (uint)(structureSize + encoded.Length + 2))) {
                throw WinError();
            }
        } finally {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing after the newline is consumed, leaving the payload
    /// and confirmation bytes in the stream for Execute. Returns null only when input ends before
    /// any byte, throws CANCELLED when input ends mid-line, and throws INVALID_REQUEST after 16384
    /// bytes without a newline.
    /// </summary>
    private static string Header(Stream input)
    {
        using (var bytes = new MemoryStream()) {
            for (var count = 0; count < 16384; count++) {
                var value = input.ReadByte();
                if (value == 10) {
                    return new UTF8Encoding(false, true).GetString(bytes.ToArray());
                }
                if (value < 0) {
                    if (count == 0) return null;
                    throw Failure("CANCELLED");
                }
                bytes.WriteByte((byte)value);
            }
        }
        throw Failure("INVALID_REQUEST");
    }

    /// <summary>
    /// Handles one request in this order: validate, pin the lock and target directories, report
    /// "locked", wait for a byte 1, check the existing file, optionally stage the payload and wait
    /// for a second byte 1, then replace. A length of -1 means no payload. A write then only passes
    /// an existing file whose hash matches expected to Remove, and leaves a missing file alone when
    /// expected is null.
    /// </summary>
    private static void Execute(string header, Stream input, StreamWriter output)
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        serializer.MaxJsonLength = 16384;
        serializer.RecursionLimit = 8;
        var request = serializer.Deserialize<Dictionary<string, object>>(header);
        // Exactly twelve keys are required even for fields an operation ignores, with null where
        // unused; a wrongly named key makes an indexer below throw.
        if (request.Count != 12 || (int)request["format"] != 3) {
            throw Failure("INVALID_REQUEST");
        }
        var root = request["root"] as string;
        var relative = request["relative"] as string;
        var expected = request["expected"] as string;
        var sha = request["sha256"] as string;
        var operation = request["operation"] as string;
        var token = request["temporary_token"] as string;
        var identity = request["file_identity"] as string;
        // length must be an integer JSON number, and -1 marks a request with no payload.
        var length = (int)request["length"];
        var write = operation == "write";
        var cleanup = operation == "cleanup";
        var recoverLock = operation == "recover_lock";
        // expected is optional but must be a digest when present; sha256 is required only when a
        // write carries a payload.
        if ((request["expected"] != null && !Digest(expected)) ||
            length < -1 || length > MaximumBytes ||
            (write && length >= 0 && !Digest(sha)) ||
            (!write && !cleanup && !recoverLock)) {
            throw Failure("INVALID_REQUEST");
        }
        if (((write && length >= 0) || cleanup) &&
            (token == null || !Regex.IsMatch(token, "^[a-f0-9]{32}$"))) {
            throw Failure("INVALID_REQUEST");
        }
        // cleanup names the temporary file by its token and requires the Identity string from the
        // staged line, the exact length, and the file's hash in expected.
        if (cleanup && (identity == null || !Digest(expected) || length < 0 ||
            !Regex.IsMatch(identity, "^[a-f0-9]{8}:[a-f0-9]{16}:[a-f0-9]{16}$"))) {
            throw Failure("INVALID_REQUEST");
        }
        // recover_lock targets the lock file directly under root and carries no payload.
        if (recoverLock && (relative != "preparations-v1.lock" || length != -1)) {
            throw Failure("INVALID_REQUEST");
        }
        // Repeats PinTree's root checks so that a bad root fails with UNSAFE_PATH before any
        // handle is opened.
        if (root == null || !Regex.IsMatch(root, @"^[a-zA-Z]:\\") ||
            root.Length > 2048 || root.IndexOf(':', 2) >= 0 ||
            root.IndexOf('/') >= 0 ||
            !string.Equals(Path.GetFullPath(root).TrimEnd('\\'), root.TrimEnd('\\'),
                StringComparison.Ordinal)) {
            throw Failure("UNSAFE_PATH");
        }
        // relative uses forward slashes only, and each segment must pass Component, so ".." and
        // empty segments as in "a//b" are rejected.
        if (relative == null || relative.Length > 512 || relative.IndexOf('\\') >= 0) {
            throw Failure("UNSAFE_PATH");
        }
        var parts = relative.Split('/');
        foreach (var part in parts) Component(part);
        var pins = new List<SafeFileHandle>();
        FileStream backupStream = null;
        FileStream oldStream = null;
        FileStream tempStream = null;
        FileStream lockStream = null;
        SafeFileHandle backupHandle = null;
        SafeFileHandle destination = null;
        SafeFileHandle temp = null;
        // published and replaced decide, in the finally block, whether the temporary file is still
        // passed to Remove.
        bool published = false;
        bool replaced = false;
        try {
            string lockPath = null;
            // The lock directory tree is pinned and the lock held before root is touched;
            // recover_lock skips this step because the lock file is itself the target.
            if (!recoverLock) {
                lockPath = request["lock_path"] as string;
                if (lockPath == null ||
                    Path.GetFileName(lockPath) != "preparations-v1.lock") {
                    throw Failure("LOCK_UNPROVEN");
                }
                var lockDirectory = Path.GetDirectoryName(lockPath);
                PinTree(lockDirectory, pins, false);
                lockStream = HoldLock(lockPath, request["lock_token"] as string);
                // The backup must already exist under the lock directory with the stated size and
                // hash before anything changes; its handle and stream stay open until the finally
                // block.
                if (request["backup"] != null) {
                    var spec = request["backup"] as Dictionary<string, object>;
                    if (!write || spec == null || spec.Count != 3) {
                        throw Failure("BACKUP_FAILED");
                    }
                    var backup = spec["relative"] as string;
                    var backupSha = spec["sha256"] as string;
                    var backupLength = (int)spec["bytes"];
                    // The regex allows a counter of up to three digits without leading zeros, and
                    // the parse below narrows it to 0..511; "512.backup" passes the regex but is
                    // refused.
                    if (backup == null || !Regex.IsMatch(
                            backup, "^[a-f0-9]{64}/(0|[1-9][0-9]{0,2})[.]backup$") ||
                        !Digest(backupSha) || backupLength < 0 ||
                        backupLength > MaximumBytes) {
                        throw Failure("BACKUP_FAILED");
                    }
                    var backupParts = backup.Split('/');
                    if (int.Parse(backupParts[1].Split('.')[0]) > 511) {
                        throw Failure("BACKUP_FAILED");
                    }
                    var backupDirectory = Path.Combine(lockDirectory, backupParts[0]);
                    Pin(backupDirectory, false, pins);
                    var backupPath = Path.Combine(backupDirectory, backupParts[1]);
                    backupHandle = CreateFile(backupPath, Read, 0x00000001,
                        IntPtr.Zero, 0x00000003, OpenReparse, IntPtr.Zero);
                    if (backupHandle.IsInvalid) {
                        var error = Marshal.GetLastWin32Error();
                        if (error == 2 || error == 3) throw Failure("BACKUP_FAILED");
                        throw WinError(error);
                    }
                    var backupInfo = Check(backupHandle, backupPath, false);
                    // A file whose size sets SizeHigh is refused; otherwise SizeLow must equal the
                    // declared number of bytes.
                    if (backupInfo.SizeHigh != 0 || backupInfo.SizeLow != backupLength) {
                        throw Failure("BACKUP_FAILED");
                    }
                    backupStream = new FileStream(backupHandle, FileAccess.Read);
                    if (Hash(backupStream) != backupSha) throw Failure("BACKUP_FAILED");
                }
            } else if (request["backup"] != null) {
                throw Failure("INVALID_REQUEST");
            }
            PinTree(root, pins, false);
            // "C:\" trims to "C:", which Path.Combine would join into the drive-relative "C:a";
            // putting the backslash back makes the target "C:\a".
            var rootDirectory = root.TrimEnd('\\');
            if (rootDirectory.Length == 2) rootDirectory += @"\";
            var target = rootDirectory;
            var collapsed = false;
            // Pins each parent directory of relative, creating missing ones only for a write with
            // a payload. For cleanup a CONFLICT stops the loop, and the request then ends after
            // the confirmation byte without acting on any file.
            for (var index = 0; index < parts.Length - 1; index++) {
                target = Path.Combine(target, parts[index]);
                try {
                    Pin(target, write && length >= 0, pins);
                } catch (System.IO.IOException error) {
                    if (cleanup && error.Message == "PREPARATION_CONFLICT") {
                        collapsed = true;
                        break;
                    }
                    throw;
                }
            }
            // cleanup acts on the token-based temporary name in the parent directory, not on the
            // last segment of relative.
            var destinationName = cleanup
                ? ".renvorio-" + token + ".tmp"
                : parts[parts.Length - 1];
            var destinationPath = Path.Combine(target, destinationName);
            // The caller must answer "locked" with a single byte 1; anything else, including end
            // of input, cancels before the destination is opened.
            output.WriteLine("{\"state\":\"locked\"}");
            output.Flush();
            if (input.ReadByte() != 1) throw Failure("CANCELLED");
            if (collapsed) return;
            destination = CreateFile(destinationPath,
                Read | Delete, 0, IntPtr.Zero, 0x00000003,
                OpenReparse, IntPtr.Zero);
            if (destination.IsInvalid) {
                var error = Marshal.GetLastWin32Error();
                // Only code 2 counts as absent, and not for a write that names an expected hash;
                // in that case WinError turns the missing file into CONFLICT.
                if (error != 2 || (write && expected != null)) {
                    throw WinError(error);
                }
                destination.Dispose();
                destination = null;
            } else {
                var destinationInfo = Check(destination, destinationPath, false);
                if (destinationInfo.SizeHigh != 0 ||
                    destinationInfo.SizeLow > MaximumBytes) {
                    throw Failure("FILE_TOO_LARGE");
                }
                oldStream = new FileStream(destination, FileAccess.Read);
                // recover_lock replaces the hash check with a lock-content check against root that
                // accepts any token; a valid lock file is then passed to Remove below.
                if (recoverLock) {
                    CheckLock(oldStream, root, null);
                } else {
                    if (cleanup) {
                        if (Identity(destinationInfo) != identity ||
                            oldStream.Length != length) {
                            throw Failure("CONFLICT");
                        }
                    }
                    // For write and cleanup an existing file must hash to expected, so a write
                    // with expected null onto an existing file fails here with CONFLICT.
                    if (expected == null || Hash(oldStream) != expected) {
                        throw Failure("CONFLICT");
                    }
                }
            }
            // The temporary file sits in the destination's directory and is named from the token,
            // which is the same name a later cleanup request rebuilds.
            if (write && length >= 0) {
                var temporaryPath = Path.Combine(
                    target, ".renvorio-" + token + ".tmp");
                temp = CreateFile(temporaryPath, Read | Write | Delete,
                    0, IntPtr.Zero, 1, 0x04000000 | OpenReparse, IntPtr.Zero);
                if (temp.IsInvalid) throw WinError();
                var temporaryInfo = Check(temp, temporaryPath, false);
                // When a file is being replaced, the temporary file's access section must equal
                // the old file's as SDDL text, or the request fails with UNSAFE_PERMISSIONS.
                if (destination != null && Dacl(destination) != Dacl(temp)) {
                    throw Failure("UNSAFE_PERMISSIONS");
                }
                tempStream = new FileStream(temp, FileAccess.ReadWrite);
                var buffer = new byte[65536];
                var remaining = length;
                // Copies exactly length bytes from input in chunks of at most 65536, and a
                // zero-byte read before the end is CANCELLED. For a length of 100000 this reads
                // 65536 bytes and then 34464.
                while (remaining > 0) {
                    var count = input.Read(
                        buffer, 0, Math.Min(remaining, buffer.Length));
                    if (count == 0) throw Failure("CANCELLED");
                    tempStream.Write(buffer, 0, count);
                    remaining -= count;
                }
                // Flushes to disk only when an existing file is being replaced; Hash then rewinds
                // and rereads the whole temporary file.
                tempStream.Flush(destination != null);
                if (Hash(tempStream) != sha) throw Failure("RESOURCE_HASH_MISMATCH");
                // The staged line reports the Identity that a cleanup request must send back, and
                // the caller then sends a second byte 1 to proceed.
                output.WriteLine(serializer.Serialize(new {
                    state = "staged",
                    temporary_token = token,
                    file_identity = Identity(temporaryInfo),
                    sha256 = sha,
                    bytes = length}));
                output.Flush();
                if (input.ReadByte() != 1) throw Failure("CANCELLED");
                Retain(temp);
            }
            // The old file goes to Remove, and its stream and handle are closed, before Publish
            // runs on the temporary handle.
            if (destination != null) {
                Remove(destination);
                replaced = true;
                oldStream.Dispose();
                oldStream = null;
                destination.Dispose();
                destination = null;
            }
            if (temp != null) {
                Publish(temp, destinationPath);
                published = true;
            }
        } finally {
            // An unpublished temporary file is passed to Remove with its errors ignored, so the
            // original exception still propagates. Resources are released in reverse order of
            // acquisition, with the lock released last.
            if (temp != null && !temp.IsInvalid && !temp.IsClosed && !published && !replaced) {
                try { Remove(temp); } catch { }
            }
            if (tempStream != null) tempStream.Dispose();
            if (temp != null) temp.Dispose();
            if (oldStream != null) oldStream.Dispose();
            if (destination != null) destination.Dispose();
            if (backupStream != null) backupStream.Dispose();
            if (backupHandle != null) backupHandle.Dispose();
            for (var index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
            if (lockStream != null) lockStream.Dispose();
        }
    }

    /// <summary>
    /// Reads one newline-terminated JSON object of at most 16384 bytes; input that ends before a
    /// newline, even with no bytes, raises STATE_GUARD_UNPROVEN.
    /// </summary>
    private static Dictionary<string, object> StateCommand(Stream input)
    {
        var bytes = new List<byte>();
        for (var value = input.ReadByte(); value >= 0; value = input.ReadByte()) {
            if (value == 10) {
                return new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(
                        new UTF8Encoding(false, true).GetString(bytes.ToArray()));
            }
            if (bytes.Count >= 16384) throw Failure("INVALID_REQUEST");
            bytes.Add((byte)value);
        }
        throw Failure("STATE_GUARD_UNPROVEN");
    }

    /// <summary>
    /// Pins a state root, creating missing directories, then pins subdirectories named by 64-hex
    /// identities on request, holding them all open until a release line arrives. A repeated
    /// identity is acknowledged without being pinned again, and at most 4096 distinct identities
    /// are accepted. A ten-minute timer that is never reset exits the process with code 2.
    /// </summary>
    public static void GuardState()
    {
        var watchdog = new Timer(
            delegate { Environment.Exit(2); }, null, 600000, Timeout.Infinite);
        using (watchdog)
        using (var writer = new StreamWriter(
            Console.OpenStandardOutput(), new UTF8Encoding(false))) {
            var pins = new List<SafeFileHandle>();
            var released = false;
            try {
                var input = Console.OpenStandardInput();
                var header = StateCommand(input);
                if (header.Count != 2 || (int)header["format"] != 1) {
                    throw Failure("INVALID_REQUEST");
                }
                var root = header["root"] as string;
                PinTree(root, pins, true);
                writer.WriteLine("{\"state\":\"ready\"}");
                writer.Flush();
                var identities = new HashSet<string>();
                while (true) {
                    var request = StateCommand(input);
                    if (request.Count == 1 && request.ContainsKey("release") &&
                        (bool)request["release"]) {
                        released = true;
                        break;
                    }
                    // A non-release request needs exactly a boolean create and an identity; a
                    // missing identity key throws, and that is reported as STATE_GUARD_UNPROVEN.
                    if (request.Count != 2 || !(request["create"] is bool)) {
                        throw Failure("INVALID_REQUEST");
                    }
                    var identity = request["identity"] as string;
                    if (!Digest(identity)) throw Failure("UNSAFE_PATH");
                    if (!identities.Contains(identity)) {
                        if (identities.Count >= 4096) throw Failure("STATE_LIMIT");
                        Pin(Path.Combine(root, identity), (bool)request["create"], pins);
                        identities.Add(identity);
                    }
                    writer.WriteLine("{\"state\":\"pinned\",\"identity\":\"" +
                        identity + "\"}");
                    writer.Flush();
                }
            } catch (Exception error) {
                // The error line passes PREPARATION_ codes through unchanged and replaces any
                // other message; the writer flushes the line when the using block disposes it.
                var code = error.Message;
                if (!Regex.IsMatch(code, "^PREPARATION_[A-Z_]+$")) {
                    code = "PREPARATION_STATE_GUARD_UNPROVEN";
                }
                writer.WriteLine("{\"state\":\"error\",\"code\":\"" + code + "\"}");
            } finally {
                for (var index = pins.Count - 1; index >= 0; index--) pins[index].Dispose();
            }
            // "done" is written only after all pinned handles have been released in the finally
            // block.
            if (released) writer.WriteLine("{\"state\":\"done\"}");
        }
    }

    /// <summary>
    /// Processes requests back to back until input ends cleanly, and input that ends before the
    /// first request is CANCELLED. The 60-second timer is restarted before each request, so a
    /// request and its confirmations must finish within that window or the process exits with code
    /// 2. The first error ends the loop after a single error line.
    /// </summary>
    public static void Run()
    {
        using (var watchdog = new Timer(delegate { Environment.Exit(2); }, null, 60000, Timeout.Infinite))
        using (var writer = new StreamWriter(
            Console.OpenStandardOutput(), new UTF8Encoding(false))) {
            try {
                var input = Console.OpenStandardInput();
                var completed = 0;
                while (true) {
                    var header = Header(input);
                    if (header == null) {
                        if (completed != 0) break;
                        throw Failure("CANCELLED");
                    }
                    watchdog.Change(60000, Timeout.Infinite);
                    Execute(header, input, writer);
                    writer.WriteLine("{\"state\":\"done\"}");
                    writer.Flush();
                    completed++;
                }
            } catch (Exception error) {
                var code = error.Message;
                if (!Regex.IsMatch(code, "^PREPARATION_[A-Z_]+$")) {
                    code = "PREPARATION_NATIVE_WRITE_FAILED";
                }
                writer.WriteLine("{\"state\":\"error\",\"code\":\"" + code + "\"}");
            }
        }
    }
}
