using System;
using System.Threading;
using NLog;

namespace SetupTool.Updates
{
    /// <summary>
    /// Raises Elapsed first after a random delay between RandomFirstDelayLimitMin and Max, then
    /// every Interval, each time moved by a random amount of up to RandomIntervalDeltaLimit, so
    /// that many installations do not ask the server at the same moment.
    /// </summary>
    public class RandomDelayTimer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly Random random = new Random();
        private readonly object syncLock = new object();
        private Timer timer;
        private int generation;

        public TimeSpan Interval { get; set; } = TimeSpan.FromHours(24);
        public TimeSpan RandomIntervalDeltaLimit { get; set; }
        public TimeSpan RandomFirstDelayLimitMin { get; set; }
        public TimeSpan RandomFirstDelayLimitMax { get; set; }

        public event Action<RandomDelayTimer> Elapsed;

        public void Start()
        {
            lock (syncLock)
            {
                timer?.Dispose();
                timer = new Timer(Tick, ++generation, RandomBetween(RandomFirstDelayLimitMin, RandomFirstDelayLimitMax), Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (syncLock)
            {
                generation++;
                timer?.Dispose();
                timer = null;
            }
        }

        private void Tick(object startGeneration)
        {
            lock (syncLock)
            {
                // A tick of a timer that was stopped or started again since is dropped.
                if ((int)startGeneration != generation)
                {
                    return;
                }
                timer.Change(RandomBetween(Interval - RandomIntervalDeltaLimit, Interval + RandomIntervalDeltaLimit), Timeout.InfiniteTimeSpan);
            }
            try
            {
                Elapsed?.Invoke(this);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static TimeSpan RandomBetween(TimeSpan min, TimeSpan max)
        {
            lock (random)
            {
                double delay = min.TotalMilliseconds + random.NextDouble() * (max - min).TotalMilliseconds;
                return TimeSpan.FromMilliseconds(Math.Max(0, delay));
            }
        }
    }
}
