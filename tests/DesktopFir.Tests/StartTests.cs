using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DesktopFir.Tests {
// The start's command-line paths that run without WPF, through the built DesktopFir.exe.
public class StartTests {
    static int Start(string argument) {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopFir.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + argument) { UseShellExecute = false };
        using (Process process = Process.Start(info)) {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    [Theory]
    [InlineData("--internal-license-release-worker")]
    [InlineData("--internal-demo-handoff")]
    public void RunsWithoutWindowAndExitsCleanly(string argument) { Assert.Equal(0, Start(argument)); }
}
}
