/*
 * Shared helpers for talking over a named pipe between processes: UTF-8 readers and writers,
 * newline-delimited frames capped at FrameLimit characters, checks on operation names, a read
 * handle on this executable, and a single-instance server pipe. Verify asks the kernel for the
 * process id at one end of the pipe and compares both that id and the process start time from
 * Created. Because the start time must also match, a different process that reuses the same id is
 * rejected.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

internal static class NetworkPreparationPeer
{
    internal const int FrameLimit = 32 * 1024;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint id);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint id);

    internal static string ImagePath
    {
        get { return Assembly.GetExecutingAssembly().Location; }
    }

    internal static StreamReader Reader(Stream stream)
    {
        // The decoder throws on invalid UTF-8 instead of substituting characters, and no
        // byte-order-mark detection is done.
        return new StreamReader(stream, new UTF8Encoding(false, true), false);
    }

    internal static StreamWriter Writer(Stream stream)
    {
        return new StreamWriter(stream, new UTF8Encoding(false));
    }

    internal static bool ValidOperation(string operation)
    {
        // Accepts 1 to 64 ASCII letters, digits or hyphens; \z rejects a trailing newline that $
        // would allow.
        return operation != null && Regex.IsMatch(operation, "^[A-Za-z0-9-]{1,64}\\z");
    }

    internal static FileStream PinImage()
    {
        // FileShare.Read lets other processes read the file but blocks writing or deleting it
        // while this stream stays open.
        return new FileStream(ImagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    internal static NamedPipeServerStream CreateServer(string name)
    {
        // Only one server instance with this name can exist at a time.
        return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    internal static string ReadBounded(TextReader reader)
    {
        StringBuilder line = new StringBuilder();
        while (true)
        {
            int next = reader.Read();
            // Returns null only at end of input with nothing read, so a last line without a
            // newline is still returned.
            if (next == -1) return line.Length == 0 ? null : line.ToString();
            if (next == '\n') return line.ToString().TrimEnd('\r');
            // The check runs before appending, so with FrameLimit 32768 a line of exactly 32768
            // characters still succeeds and a 32769th character throws.
            if (line.Length >= FrameLimit) throw new InvalidDataException("FRAME_TOO_LARGE");
            line.Append((char)next);
        }
    }

    internal static long Created(Process process)
    {
        return process.StartTime.ToFileTimeUtc();
    }

    internal static void Verify(PipeStream pipe, Process process, long created, bool client)
    {
        uint id;
        if (!(client ? GetNamedPipeClientProcessId(pipe.SafePipeHandle, out id) : GetNamedPipeServerProcessId(pipe.SafePipeHandle, out id)))
            throw new Win32Exception();
        using (Process peer = Process.GetProcessById((int)id))
            if (peer.Id != process.Id || Created(peer) != created)
                throw new InvalidOperationException("PIPE_PEER_MISMATCH");
    }
}
