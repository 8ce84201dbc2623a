/*
 * Runs each command-line job of the setup program, and its window, inside the test process and
 * checks the exit code or the final window text. Main forwards its arguments to the program's own
 * entry point. The window test first starts a local python3 release server over a temporary
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One test a job, through Main and the window as the program joins them.
public class JobTests {
    const string ReleaseName = "ixvetor-OpsLinX-1.5.3-ixvetor.70.20161-install.msi";

    // Main runs in this process: Mono cuts a process's exit code to 8 bits.
    static int Main(params string[] args) {
        // The arguments go in as a single string[] parameter, and the int result is unboxed.
        return (int)typeof(SetupForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void LauncherDownloadsAndRefusesAPackageThatIsNotTheRelease() {
        string release = Repository.TempFolder(), folder = Path.Combine(release, "client", "releases", "1.5.3-ixvetor.70.20161");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "windows_msi"), "not the released package");
        var server = Process.Start(new ProcessStartInfo("python3", "\"" + Repository.File("stubs/release-server.py") + "\" \"" + release + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true });
        var context = SynchronizationContext.Current;
        try {
            // The first server output line starts with "serving" once the server is ready, and the
            // click waits for it.
            Assert.StartsWith("serving", server.StandardOutput.ReadLine());
            // Continuations of the click's work post back to this thread, where DoEvents runs
            // them; finally restores the old context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var form = new SetupForm(0)) {
                form.Show();
                Button start = form.Controls.OfType<Button>().Single();
                start.PerformClick();
                // Polls every 20 ms for up to 60 s until the button reads "Erneut versuchen" (try
                // again).
                for (var wait = Stopwatch.StartNew(); start.Text != "Erneut versuchen" && wait.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(20))
                    Application.DoEvents();
                Assert.Equal("Update nicht abgeschlossen. Paketprüfung fehlgeschlagen.", form.Controls.OfType<Label>().First().Text);
                Assert.Equal("Erneut versuchen", start.Text);
            }
        } finally {
            SynchronizationContext.SetSynchronizationContext(context);
            server.Kill();
        }
    }

    [Fact]
    public void InstallWorkerRefusesAPackageNamedLikeTheReleaseWithOtherContent() {
        string package = Path.Combine(Repository.TempFolder(), ReleaseName);
        File.WriteAllText(package, "not the released package");
        // The file carries the release name but other content, and the worker must exit with 13.
        Assert.Equal(13, Main("--ixvetor-install-worker", package));
    }

    [Fact]
    public void InteractiveWorkerAndBundleUpdateRefuseTheSystemAccount() {
        Assert.Equal(740, Main("--ixvetor-install-interactive", Path.Combine(Repository.TempFolder(), ReleaseName)));
        Assert.Equal(740, Main("--ixvetor-bundle-interactive"));
    }

    [Fact]
    public void UninstallWorkerDefersWhereTheProductIsNotInstalled() {
        Assert.Equal(1618, Main("--ixvetor-uninstall-worker"));
    }
}
