using System.Threading;
using SOLNOTEC.Support;
using Xunit;

// Timer ticks are measured, so this runs alone, after the tests that load the machine.
[CollectionDefinition(nameof(PollingTests), DisableParallelization = true)]
[Collection(nameof(PollingTests))]
public class PollingTests
{
    [Fact]
    public void PollsEveryIntervalDoublesAfterFailureAndStopsOnDispose()
    {
        int succeeding = 0, failing = 0;
        SOLNOTECPolling good = new SOLNOTECPolling();
        SOLNOTECPolling bad = new SOLNOTECPolling();
        good.onTimedout = () => { Interlocked.Increment(ref succeeding); good.Succeeded(); };
        bad.onTimedout = () => { Interlocked.Increment(ref failing); bad.Failed(); };
        good.Start(1);
        bad.Start(1);
        Thread.Sleep(4500);
        good.Dispose();
        bad.Dispose();
        int stopped = succeeding;
        // In 4.5 s a 1 s interval ticks about four times; the range allows for timer jitter.
        Assert.InRange(succeeding, 3, 5);
        Assert.Equal(2, failing); // after 1 s, then 2 s later; the next is 4 s later.
        // Waits past another interval to show that Dispose stopped the timer.
        Thread.Sleep(1500);
        Assert.Equal(stopped, succeeding);
    }
}
