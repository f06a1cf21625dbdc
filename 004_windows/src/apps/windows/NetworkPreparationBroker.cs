/*
 * Acts as a go-between: it starts a hidden worker through the runas verb, waits for that worker to
 * connect to a named pipe it hosts, then passes line frames between its own standard input/output
 * and the pipe. RunCore races the worker start and the pipe connection against any parent line and
 * a 90-second limit, and returns 1 if either wins. Relay enforces a fixed exchange: the worker's
 * hello goes out, one parent frame goes back, then the worker reports ready, closed or error, and
 * the parent may only send release. Exit code 0 means the worker ended with closed or error, 2
 * means a rejected operation, and 1 covers other failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class NetworkPreparationBroker
{
    /// <summary>
    /// Value every frame must carry as an int; Frame rejects any other, and the broker's error
    /// report includes it.
    /// </summary>
    internal const int Protocol = 3;

    /// <summary>
    /// Binds RunCore to the console streams and a launcher that requests elevation; any exception,
    /// even while opening the streams, gives exit code 1.
    /// </summary>
    internal static int Run(string operation)
    {
        try
        {
            using (StreamReader input = NetworkPreparationPeer.Reader(Console.OpenStandardInput()))
            using (StreamWriter output = NetworkPreparationPeer.Writer(Console.OpenStandardOutput()))
                return RunCore(operation, input, output, delegate(NetworkPreparationWorkerStart start)
                {
                    return Process.Start(new ProcessStartInfo { FileName = NetworkPreparationPeer.ImagePath,
                        Arguments = start.Arguments, UseShellExecute = true, Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden });
                });
        }
        catch { return 1; }
    }

    internal static int RunCore(string operation, TextReader input, TextWriter output, Func<NetworkPreparationWorkerStart, Process> startWorker)
    {
        // A rejected operation exits with 2 before any pipe or process is created, keeping it
        // apart from runtime failures.
        if (!NetworkPreparationPeer.ValidOperation(operation)) return 2;
        try
        {
            using (FileStream pinned = NetworkPreparationPeer.PinImage())
            using (Process me = Process.GetCurrentProcess())
            using (NamedPipeServerStream server = NetworkPreparationPeer.CreateServer("renvorio-network-" + operation))
            {
                // The parent is read in the background from the start, so any parent line, or end
                // of input, before the worker's hello aborts the run.
                Task<string> parentLine = Task.Factory.StartNew(delegate() { return NetworkPreparationPeer.ReadBounded(input); });
                NetworkPreparationWorkerStart start = new NetworkPreparationWorkerStart {
                    pipe = "renvorio-network-" + operation, operation = operation,
                    parent = me.Id, created = NetworkPreparationPeer.Created(me)
                };
                // The launch may block, so it runs on a task that is polled every 50 ms.
                Task<Process> spawn = Task.Factory.StartNew<Process>(delegate() { return startWorker(start); });
                Stopwatch wait = Stopwatch.StartNew();
                while (!spawn.Wait(50))
                {
                    if (parentLine.IsCompleted || wait.ElapsedMilliseconds > 90000)
                    {
                        // After an abort the launch may still finish; this continuation disposes
                        // the Process it yields.
                        spawn.ContinueWith(delegate(Task<Process> task)
                        {
                            if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                                task.Result.Dispose();
                        });
                        return 1;
                    }
                }
                using (Process worker = spawn.Result)
                {
                    // A null result means no process was started; a parent line that arrived
                    // meanwhile also ends the run.
                    if (worker == null || parentLine.IsCompleted) return 1;
                    // Captured once so that Relay compares each frame's process_start against this
                    // exact worker.
                    long created = NetworkPreparationPeer.Created(worker);
                    IAsyncResult accept = server.BeginWaitForConnection(null, null);
                    // The accept is polled too, ending on any parent line, worker exit, or the
                    // same 90-second clock started before the launch.
                    while (!accept.AsyncWaitHandle.WaitOne(50))
                    {
                        if (parentLine.IsCompleted || worker.HasExited || wait.ElapsedMilliseconds > 90000) return 1;
                    }
                    server.EndWaitForConnection(accept);
                    // Relay only runs once Verify returns without throwing.
                    NetworkPreparationPeer.Verify(server, worker, created, true);
                    using (StreamReader reader = NetworkPreparationPeer.Reader(server))
                    using (StreamWriter writer = NetworkPreparationPeer.Writer(server))
                        return Relay(operation, me.Id, worker, created, reader, writer, input, output, parentLine);
                }
            }
        }
        catch (Exception failure)
        {
            try
            {
                // Result on a faulted task throws a wrapping AggregateException, so the innermost
                // exception is reported.
                Exception reported = failure is AggregateException ? failure.GetBaseException() : failure;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Win32 errors report stage HELPER_START_OR_CHANNEL_FAILED with their native code;
                // others report the type name, e.g. InvalidOperationException for a frame
                // mismatch.
                using (Process broker = Process.GetCurrentProcess())
                    output.WriteLine(serializer.Serialize(new { type = "error", role = "broker", protocol = Protocol, operation_id = operation, pid = broker.Id,
                        stage = reported is Win32Exception ? "HELPER_START_OR_CHANNEL_FAILED" : reported.GetType().Name,
                        native_error = reported is Win32Exception ? ((Win32Exception)reported).NativeErrorCode : 0 }));
                output.Flush();
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Accepts a line only as a JSON object whose protocol is the int 3 and whose operation_id
    /// equals this operation; a null line is parsed as empty text and ends in an exception either
    /// way.
    /// </summary>
    private static Dictionary<string, object> Frame(string text, string operation, JavaScriptSerializer json)
    {
        Dictionary<string, object> frame = json.Deserialize<Dictionary<string, object>>(text ?? "");
        object protocol;
        object identity;
        if (frame == null || !frame.TryGetValue("protocol", out protocol) || !(protocol is int) || (int)protocol != Protocol ||
            !frame.TryGetValue("operation_id", out identity) || !(identity is string) || (string)identity != operation)
            throw new InvalidOperationException("FRAME_IDENTITY_MISMATCH");
        return frame;
    }

    private static int Relay(string operation, int broker, Process worker, long created, TextReader reader, TextWriter writer,
                             TextReader input, TextWriter output, Task<string> parentLine)
    {
        // Limits JSON handled here to 32 * 1024 characters.
        JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 };
        Task<string> workerLine = Task.Factory.StartNew(delegate() { return NetworkPreparationPeer.ReadBounded(reader); });
        // These flags admit only hello, one parent frame, then ready, closed or error from the
        // worker, and at most one release from the parent.
        bool accepted = false, responded = false, released = false;
        Stopwatch terminal = Stopwatch.StartNew();
        while (true)
        {
            if (parentLine.IsCompleted)
            {
                string parent = parentLine.Result;
                if (parent == null) return 1;
                // Parent input before the hello is forwarded, or after release, ends the run.
                if (!accepted || released) return 1;
                if (!responded)
                {
                    // Only the first parent line is checked as a frame; afterwards the sole
                    // accepted text is the literal release.
                    Frame(parent, operation, json);
                    responded = true;
                }
                else
                {
                    if (parent != "release") return 1;
                    released = true;
                }
                // The parent line is forwarded as received, not re-serialized.
                writer.WriteLine(parent);
                writer.Flush();
                parentLine = Task.Factory.StartNew(delegate() { return NetworkPreparationPeer.ReadBounded(input); });
            }
            if (workerLine.IsCompleted)
            {
                Dictionary<string, object> inbound = Frame(workerLine.Result, operation, json);
                object parsedPid;
                object parsedCreated;
                object parsedStatus;
                // Each worker frame must carry this worker's id and its creation value as an
                // invariant-culture string.
                if (!inbound.TryGetValue("pid", out parsedPid) || !(parsedPid is int) || (int)parsedPid != worker.Id ||
                    !inbound.TryGetValue("process_start", out parsedCreated) || !(parsedCreated is string) ||
                    (string)parsedCreated != created.ToString(CultureInfo.InvariantCulture) ||
                    !inbound.TryGetValue("status", out parsedStatus) || !(parsedStatus is string))
                    return 1;
                string status = (string)parsedStatus;
                if (!accepted)
                {
                    // The first worker frame must be hello and must come before any parent line.
                    if (status != "hello" || parentLine.IsCompleted) return 1;
                    accepted = true;
                }
                else if (!responded || (status != "ready" && status != "closed" && status != "error")) return 1;
                inbound["broker_pid"] = broker;
                output.WriteLine(json.Serialize(inbound));
                output.Flush();
                // closed or error is forwarded first, then ends the run with 0.
                if (status == "closed" || status == "error") return 0;
                workerLine = Task.Factory.StartNew(delegate() { return NetworkPreparationPeer.ReadBounded(reader); });
            }
            // The parent has 30 seconds from the start of Relay to answer.
            if (!responded && terminal.ElapsedMilliseconds > 30000) return 1;
            // After the worker exits, a pending line gets one more second before the run fails.
            if (worker.HasExited && !workerLine.IsCompleted && !workerLine.Wait(1000)) return 1;
            Thread.Sleep(10);
        }
    }
}
