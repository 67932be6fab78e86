using System;
using System.Threading;
using NLog;

namespace SetupTool.Helpers
{
    /// <summary>
    /// Holds a named lock while the application runs.
    /// </summary>
    public class GeneralSingleInstanceChecker : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string name;
        private Mutex mutex;
        private bool isOwner;

        public GeneralSingleInstanceChecker(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Takes the instance lock and returns true; when another instance holds it, returns
        /// continueIfSecondInstance, so a lock left behind does not have to stop a start.
        /// </summary>
        public bool Start(bool continueIfSecondInstance)
        {
            mutex = new Mutex(true, name, out isOwner);
            if (!isOwner)
            {
                logger.Warn("The instance lock {0} is held by another instance.", name);
            }
            return isOwner || continueIfSecondInstance;
        }

        public void Dispose()
        {
            if (mutex != null)
            {
                if (isOwner)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Dispose();
                mutex = null;
            }
        }
    }
}
