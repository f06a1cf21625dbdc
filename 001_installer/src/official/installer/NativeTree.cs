/*
 * Deletes file-system trees only after walking them and refusing any entry flagged as a reparse
 * point (0x400). The caller's code becomes the IOException message, and a missing path is treated
 * as nothing to check or delete.
 */
using System;
using System.IO;

internal static class NativeTree {
    public static uint Attributes(string path) {
        // UInt32.MaxValue marks a missing file or folder, so callers can tell absence apart from
        // real attributes.
        try { return (uint)File.GetAttributes(path); } catch (FileNotFoundException) { return UInt32.MaxValue; } catch (DirectoryNotFoundException) { return UInt32.MaxValue; }
    }
    public static void Validate(string path, string code) {
        uint attributes = Attributes(path); if (attributes == UInt32.MaxValue) return;
        if ((attributes & 0x400) != 0) throw new IOException(code);
        if ((attributes & 0x10) != 0) foreach (string entry in Directory.GetFileSystemEntries(path)) Validate(entry, code);
    }
    public static void Remove(string path, string code) {
        Validate(path, code);
        if (Directory.Exists(path)) Directory.Delete(path, true); else if (File.Exists(path)) File.Delete(path);
    }
    public static void RemoveOwned(string path, string marker, string code) {
        Validate(path, code); if (!Directory.Exists(path)) return;
        try {
            // The marker entry is skipped here and only goes with the final recursive delete, so a
            // failure partway leaves it in place.
            foreach (string entry in Directory.GetFileSystemEntries(path)) if (!String.Equals(Path.GetFileName(entry), marker, StringComparison.OrdinalIgnoreCase)) Remove(entry, code);
            Remove(path, code);
        } catch (UnauthorizedAccessException error) { throw new IOException(error.Message, error); }
    }
}
