/*
 * Checks how the installer phase text is read from log action lines, in German or English, and
 * from the tail of a recent log file.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class SetupProgressTests {
    const string Copying = "Neue Programmdateien werden kopiert …";

    [Fact]
    public void PhaseFollowsTheLastKnownActionInGermanOrEnglish() {
        Assert.Equal(Copying, SetupProgress.Phase("Action start 10:00:00: CostFinalize.\r\nAktion gestartet um 10:00:01: InstallFiles.\r\n"));
        // An unknown action after InstallFiles leaves the phase at copying.
        Assert.Equal(Copying, SetupProgress.Phase("Aktion gestartet um 10:00:00: InstallFiles.\r\nAction start 10:00:01: CustomUnknownAction.\r\n"));
        Assert.Null(SetupProgress.Phase("MSI (s) (1C:20) [10:00:00:000]: Product: g3Fernwartung -- Installation started.\r\n"));
    }

    [Fact]
    public void ReadPhaseReadsOnlyAFreshLogAndOnlyItsTail() {
        string log = Path.Combine(Repository.TempFolder(), "install.log");
        File.WriteAllText(log, "Action start 10:00:00: InstallFiles.\r\n", Encoding.Unicode);
        Assert.Equal(Copying, SetupProgress.ReadPhase(log, DateTime.UtcNow.AddMinutes(-1)));
        // A since time one minute ahead makes the log count as not fresh.
        Assert.Null(SetupProgress.ReadPhase(log, DateTime.UtcNow.AddMinutes(1)));

        // The last 64 KiB start inside the line "x…StartServices.", which is no action and is dropped.
        string tail = "Action start 10:00:01: StartServices.\r\n";
        // All ASCII, so the text after the lone "x" is 39 + 65495 + 2 = 65536 bytes, and the
        // InstallFiles line lies wholly outside the tail.
        File.WriteAllText(log, "Action start 10:00:00: InstallFiles.\r\nx" + tail + new string('x', 65536 - tail.Length - 2) + "\r\n");
        Assert.Null(SetupProgress.ReadPhase(log, DateTime.UtcNow.AddMinutes(-1)));
    }
}
