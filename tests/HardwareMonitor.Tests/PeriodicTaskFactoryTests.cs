using System.Threading;
using HardwareMonitorService;
using Xunit;

namespace HardwareMonitor.Tests
{
    public class PeriodicTaskFactoryTests
    {
        static int Runs(int interval, int duration = Timeout.Infinite, int maxIterations = -1)
        {
            int runs = 0;
            PeriodicTaskFactory.Start(() => Interlocked.Increment(ref runs), intervalInMilliseconds: interval,
                duration: duration, maxIterations: maxIterations).Wait(10000);
            return runs;
        }

        [Fact]
        public void IntervalIterationsAndDurationBoundTheRuns()
        {
            // An infinite interval runs once whatever maxIterations is.
            Assert.Equal(1, Runs(Timeout.Infinite, maxIterations: 5));
            Assert.Equal(0, Runs(10, maxIterations: 0));
            Assert.Equal(3, Runs(10, maxIterations: 3));
            // Duration counts the waits: the third wait takes the elapsed time past the duration.
            Assert.Equal(3, Runs(100, duration: 250));
        }
    }
}
