/*
 * Downloads a URL to a file on a thread-pool task. The data goes into pathToFile plus ".part"
 * first, and only a finished download replaces the target. Failures are logged and rethrown, so
 * the returned task faults and OnDownloadCompleted is not raised. On success the event gets the
 * url and path, on the task's thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using NLog;

namespace SetupTool.Updates
{
    /// <summary>
    /// Downloads a file in the background into a ".part" file, which takes the final name once it
    /// is complete, then raises OnDownloadCompleted.
    /// </summary>
    public static class FileDownloader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static event SetupTool.OnDownloadCompleted OnDownloadCompleted;

        public static Task StartDownload(string url, string pathToFile)
        {
            return Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pathToFile));
                    string partFile = pathToFile + ".part";
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(url, partFile);
                    }
                    // File.Move throws when the target exists, so an older copy is deleted first;
                    // File.Delete does nothing if there is none.
                    File.Delete(pathToFile);
                    File.Move(partFile, pathToFile);
                    logger.Info("Downloaded {0} to {1}", url, pathToFile);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Download of {0} failed", url);
                    throw;
                }
                // This is outside the try, so a handler's exception also faults the task but is
                // not logged here.
                OnDownloadCompleted?.Invoke(url, pathToFile);
            });
        }
    }
}
