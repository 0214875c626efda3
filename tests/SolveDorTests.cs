/*
 * Checks that a WorkItem runs its handler on a separate background thread when signalled, that it
 * keeps handling signals after the handler throws, and that the tray icon resource loads; each
 * wait is limited to five seconds, and each work item is stopped at the end.
 */
using System.Threading;
using SolveDor.Properties;
using Xunit;

namespace SolveDor.Tests
{
    public class SolveDorTests
    {
        [Fact]
        public void SignalRunsTheHandlerOnTheWorkItemsThread()
        {
            WorkItem item = new WorkItem();
            ManualResetEvent ran = new ManualResetEvent(false);
            Thread handlerThread = null;
            item.fWorkItemHandler += () => { handlerThread = Thread.CurrentThread; ran.Set(); };

            item.Signal();

            Assert.True(ran.WaitOne(5000));
            Assert.NotSame(Thread.CurrentThread, handlerThread);
            // A foreground thread would keep the process alive after Quit.
            Assert.True(handlerThread.IsBackground);
            item.Stop();
        }

        [Fact]
        public void SignalRunsTheHandlerAgainAfterItThrew()
        {
            WorkItem item = new WorkItem();
            ManualResetEvent threw = new ManualResetEvent(false);
            ManualResetEvent ranAgain = new ManualResetEvent(false);
            int runs = 0;
            item.fWorkItemHandler += () =>
            {
                // The first run sets the event before throwing, so the test signals again only
                // after that run has begun.
                if (++runs == 1) { threw.Set(); throw new System.InvalidOperationException(); }
                ranAgain.Set();
            };

            item.Signal();
            Assert.True(threw.WaitOne(5000));
            // This second signal must still reach the handler, showing that the exception did not
            // stop later signals from being handled.
            item.Signal();

            Assert.True(ranAgain.WaitOne(5000));
            item.Stop();
        }

        [Fact]
        public void TrayIconImageLoads()
        {
            Assert.NotNull(Resources.menubaricon1_2);
        }
    }
}
