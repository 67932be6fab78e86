using System;
using System.Net;
using System.Text;
using SetupTool.Helpers;
using SetupTool.Models;

namespace SetupTool.Updates
{
    /// <summary>
    /// A version offered by the update server, with the links to its files.
    /// </summary>
    public class ServerVersionInfo
    {
        public string Version { get; set; }
        public string Link { get; set; }
        public string SignatureLink { get; set; }
    }

    /// <summary>
    /// Requests to the update server: application.json, firmware/{model name}.json and
    /// configs/{device id}.json. A file the server does not have (404) comes back as null; a
    /// server that cannot be reached throws.
    /// </summary>
    public static class UpdateChecker
    {
        public static string UpdateServerUrl { get; set; } = Properties.Settings.Default.UpdateServerUrl?.Trim();

        public static ServerVersionInfo GetApplicationInfo()
        {
            return GetVersionInfo("application.json");
        }

        public static ServerVersionInfo GetFirmwareInfo(string modelName)
        {
            return GetVersionInfo("firmware/" + Uri.EscapeDataString(modelName) + ".json");
        }

        public static ConfigFromUpdateServer GetConfig(string deviceId)
        {
            return Get<ConfigFromUpdateServer>("configs/" + Uri.EscapeDataString(deviceId) + ".json");
        }

        /// <summary>
        /// Links in the server's files may be relative to the server's address.
        /// </summary>
        public static string GetUrl(string link)
        {
            string baseUrl = UpdateServerUrl.EndsWith("/") ? UpdateServerUrl : UpdateServerUrl + "/";
            return new Uri(new Uri(baseUrl), link).AbsoluteUri;
        }

        private static ServerVersionInfo GetVersionInfo(string path)
        {
            ServerVersionInfo info = Get<ServerVersionInfo>(path);
            if (info != null)
            {
                info.Link = info.Link == null ? null : GetUrl(info.Link);
                info.SignatureLink = info.SignatureLink == null ? null : GetUrl(info.SignatureLink);
            }
            return info;
        }

        private static T Get<T>(string path) where T : class
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    return JsonHelper.FromJson<T>(client.DownloadString(GetUrl(path)));
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
