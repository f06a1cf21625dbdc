using System;
using System.Diagnostics;
using System.IO;

// Starts a built program as its caller does: arguments, a working folder, standard input and output;
// a null input leaves standard input open.
internal static class Programs {
    internal static string Folder() {
        // Each call gets a new folder so tests share no state. The folder is not removed.
        string folder = Path.Combine(Path.GetTempPath(), "renvorio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
    internal static Tuple<int, string> Run(string program, string arguments, string folder, string input = "") {
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe"), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        using (Process process = Process.Start(info)) {
            // Closing the stream gives the program end of input.
            if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
            // Output is read fully before waiting. Waiting first can block on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output);
        }
    }
}
