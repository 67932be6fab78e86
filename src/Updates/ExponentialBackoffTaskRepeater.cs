using System;
using System.Threading.Tasks;
using NLog;

namespace SetupTool.Updates
{
    /// <summary>
    /// Runs an action at once; when it fails, runs it again after a random number of Timeslots,
    /// from one up to a limit that doubles each try, at most MaxRepeatCount times.
    /// </summary>
    public class ExponentialBackoffTaskRepeater
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly Random random = new Random();
        private readonly Action action;
        private int repeatCount;

        public TimeSpan Timeslot { get; set; } = TimeSpan.FromMinutes(1);
        public int MaxRepeatCount { get; set; }

        public ExponentialBackoffTaskRepeater(Action action)
        {
            this.action = action;
        }

        public void Start()
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (repeatCount >= MaxRepeatCount)
                {
                    logger.Warn(ex, "The task failed, no more retries ({0} done).", repeatCount);
                    return;
                }
                repeatCount++;
                int timeslots;
                lock (random)
                {
                    timeslots = random.Next(1, (1 << repeatCount) + 1);
                }
                TimeSpan delay = TimeSpan.FromTicks(Timeslot.Ticks * timeslots);
                logger.Warn(ex, "The task failed, retry {0} of {1} in {2}.", repeatCount, MaxRepeatCount, delay);
                Task.Delay(delay).ContinueWith(t => Start());
            }
        }
    }
}
