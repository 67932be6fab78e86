using System;
using System.IO;
using System.Net;
using SetupTool.Helpers;
using SetupTool.Updates;

namespace SetupTool.Providers
{
    /// <summary>
    /// Local copies of the firmware files offered by the update server and of their signatures. A
    /// file is fetched from its link only when the folder does not hold it yet.
    /// </summary>
    public class LocalFWFilesProvider
    {
        public string FolderPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SetupTool", "firmware");

        /// <summary>
        /// A signature the server does not have leaves its path without a file, for the
        /// verification to refuse.
        /// </summary>
        public void GetFirmwareFiles(ServerVersionInfo firmwareInfo, out string firmwarePath, out string signaturePath)
        {
            firmwarePath = GetLocalFile(firmwareInfo.Link, false);
            signaturePath = firmwareInfo.SignatureLink == null
                ? firmwarePath + ".sig"
                : GetLocalFile(firmwareInfo.SignatureLink, true);
        }

        private string GetLocalFile(string url, bool mayBeMissing)
        {
            string path = Path.Combine(FolderPath, Path.GetFileName(new Uri(url).LocalPath));
            if (!File.Exists(path))
            {
                try
                {
                    FileDownloader.StartDownload(url, path).Wait();
                }
                catch (AggregateException ex) when (mayBeMissing && ((ex.InnerException as WebException)?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                }
                catch (AggregateException ex)
                {
                    throw new SetupToolException("Firmware download failed: " + ex.InnerException?.Message, SetupToolErrorType.ERROR_FWU_DOWNLOAD_FAILED);
                }
            }
            return path;
        }
    }
}
