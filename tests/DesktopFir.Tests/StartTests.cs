/*
 * Runs the built executable as a separate process in its licence release worker mode and checks
 * its exit code, once with nothing queued and once with a damaged queue file. HOME and the XDG
 * data and config folders point into a temporary home per instance so the worker does not touch
 * the user's real files, and Dispose removes that home.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DesktopFir.Tests {
// The licence release worker, started through the built Rendano.exe with a home of its own.
public class StartTests : IDisposable {
    readonly string home = Path.Combine(Path.GetTempPath(), "rendano-start-" + Guid.NewGuid().ToString("N"));

    int StartReleaseWorker() {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rendano.exe");
        // Under Mono the executable is started through the mono launcher with its path as the
        // first argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : exe,
            (mono ? "\"" + exe + "\" " : "") + "--internal-license-release-worker") { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        using (Process process = Process.Start(info)) {
            // A hanging worker fails the test after 60 seconds instead of blocking the run.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    public void Dispose() { if (Directory.Exists(home)) Directory.Delete(home, true); }

    [Fact]
    public void ReleaseWorkerExitsCleanlyWithNothingQueued() { Assert.Equal(0, StartReleaseWorker()); }

    [Fact]
    public void ReleaseWorkerFailsOnDamagedQueueAndKeepsIt() {
        // The queue path comes from the licence file path inside the redirected data folder, which
        // is where the worker looks.
        string queue = Rendano.Licensing.LicenseReleaseQueue.QueuePath(Path.Combine(home, "data", "Rendano", "license.dat"));
        Directory.CreateDirectory(Path.GetDirectoryName(queue));
        File.WriteAllBytes(queue, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        // Eight arbitrary bytes are not a readable queue, so the worker exits with 1 and must keep
        // the file for a later attempt.
        Assert.Equal(1, StartReleaseWorker());
        Assert.True(File.Exists(queue));
    }
}
}
