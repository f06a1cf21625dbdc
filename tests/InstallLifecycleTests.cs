/*
 * Drives the install lifecycle program through its Guard, Transaction and AnalyticsLock modes,
 * building install and data folders under a fresh working folder and checking each printed code
 * and exit status. Mark writes the ownership marker, whose content names an owning path. Guard
 * phases then accept or refuse the folder depending on that content, on links beneath it and on
 * overlap with the data root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallLifecycleTests {
    private readonly string folder = Programs.Folder();
    /// <summary>
    /// The install root the test builds and inspects, placed under the per-test folder that is also
    /// the program's working directory.
    /// </summary>
    private string Install { get { return Path.Combine(folder, @"C:\R"); } }

    private void Expect(int code, string line, string arguments) {
        Tuple<int, string> result = Programs.Run("InstallLifecycle", arguments, folder);
        Assert.Equal(line, result.Item2.Trim());
        Assert.Equal(code, result.Item1);
    }
    private void Guard(string phase, int code, string line, string data = @"C:\D") {
        Expect(code, line, String.Format(@"-Mode Guard -Phase {0} -InstallRoot ""C:\R"" -DataRoot ""{1}""", phase, data));
    }
    private void Mark(string owner) {
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, ".renvorio-install-root"), owner);
    }

    [Fact]
    public void InstallTakesOnlyAnEmptyOrOwnedFolder() {
        Guard("Install", 0, "");
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "Renvorio.exe"), "");
        // A folder holding files but no marker is refused; a marker naming another path is a
        // mismatch, and only the install root's own path is accepted.
        Guard("Install", 3, "INSTALL_DIRECTORY_NOT_OWNED");
        Mark(Path.Combine(folder, "other"));
        Guard("Install", 3, "INSTALL_OWNERSHIP_MISMATCH");
        Mark(Install);
        Guard("Install", 0, "");
    }

    [Fact]
    public void UninstallRequiresTheMarkerAndNoLinkBelow() {
        Guard("Uninstall", 3, "INSTALL_OWNERSHIP_MISMATCH");
        Mark(Install);
        Guard("Uninstall", 0, "");
        Directory.CreateDirectory(Path.Combine(Install, "resources"));
        // ln -s puts a symbolic link below the owned folder; both Uninstall and Install must then
        // refuse the tree.
        using (Process link = Process.Start("ln", "-s " + Path.GetTempPath() + " \"" + Path.Combine(Install, "resources", "link") + "\"")) link.WaitForExit();
        Guard("Uninstall", 3, "INSTALL_PATH_REPARSE");
        Guard("Install", 3, "INSTALL_PATH_REPARSE");
    }

    [Fact]
    public void DataFolderMustNotOverlapTheInstallFolder() {
        // A data root inside or equal to the install root is refused; the default C:\D is
        // accepted.
        Guard("Data", 3, "INSTALL_DATA_OVERLAP", @"C:\R\data");
        Guard("Data", 3, "INSTALL_DATA_OVERLAP", @"C:\R");
        Guard("Data", 0, "");
    }

    [Fact]
    public void RemoveDataDeletesTheDataTreeOnly() {
        Mark(Install);
        string data = Path.Combine(folder, @"C:\D");
        Directory.CreateDirectory(Path.Combine(data, "analytics", "production"));
        File.WriteAllText(Path.Combine(data, "analytics", "production", "queue.json"), "[]");
        Guard("RemoveData", 0, "");
        Assert.False(Directory.Exists(data));
        Assert.True(File.Exists(Path.Combine(Install, ".renvorio-install-root")));
        // A second run with the data folder already gone still succeeds.
        Guard("RemoveData", 0, "");
    }

    [Fact]
    public void IdleWithNothingRunning() {
        Guard("Idle", 0, "");
    }

    [Fact]
    public void ArgumentErrors() {
        Expect(3, "INSTALL_ARGUMENT_INVALID", "-Mode Guard -Phase");
        Expect(3, "INSTALL_ARGUMENT_INVALID", "-Phase Install");
        Expect(3, "INSTALL_ARGUMENT_INVALID", "-Mode Other -Phase Install");
        Guard("Other", 3, "INSTALL_ARGUMENT_INVALID");
        // A relative install root gets a path code rather than an argument code.
        Expect(3, "INSTALL_PATH_INVALID", @"-Mode Guard -Phase Install -InstallRoot R -DataRoot ""C:\D""");
    }

    [Fact]
    public void TransactionRefusesAnUnknownPhaseAndNonDrivePaths() {
        Expect(3, "INSTALL_ARGUMENT_INVALID", @"-Mode Transaction -Phase Install -InstallRoot ""C:\R""");
        Expect(3, "UPDATE_INSTALL_PATH_INVALID", @"-Mode Transaction -Phase Check -InstallRoot ""C:\R"" -RegistryPath ""Software\Microsoft\Windows\CurrentVersion\Uninstall\Renvorio"" -AttemptId a1 -MenuShortcut ""C:\m.lnk"" -DesktopShortcut ""C:\d.lnk""");
    }

    [Fact]
    public void AnalyticsLockOutsideTheDataRootIsUnavailable() {
        // C:\D is never created here, and the lock is expected to be reported unavailable.
        Expect(3, "ANALYTICS_LOCK_UNAVAILABLE", @"-Mode AnalyticsLock -DataRoot ""C:\D"" -Environment qa -Scope queue");
    }
}
