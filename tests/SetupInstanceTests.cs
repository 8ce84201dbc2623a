/*
 * Checks that a named setup instance has one holder at a time.
 */
using System;
using System.Threading;
using Xunit;

public class SetupInstanceTests {
    [Fact]
    public void ASecondHolderIsAcquiredOnlyOnceTheFirstIsDisposed() {
        // A GUID keeps the name unique per run.
        string name = "ixvetor.Tests.Setup." + Guid.NewGuid().ToString("N");
        Func<bool> otherThread = () => {
            bool acquired = false;
            // The second holder runs on its own thread, and Join waits until it is disposed.
            var thread = new Thread(() => { using (var second = new SetupInstance(name, true)) acquired = second.Acquired; });
            thread.Start();
            thread.Join();
            return acquired;
        };
        using (var first = new SetupInstance(name, false)) {
            Assert.True(first.Acquired);
            Assert.False(otherThread());
        }
        Assert.True(otherThread());
    }
}
