/*
 * Answers requests for the embed scheme from resources embedded in the assembly, and reads single
 * values out of embedded JSON files. Create and GetValue both resolve a URL through
 * GetResourceStream, which turns the URL's host and path into a manifest resource name. Create
 * then picks a content type from the path's extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using CefSharp;
using SetupTool.Helpers;

namespace SetupTool
{
    /// <summary>
    /// Serves embed:// URLs from the files embedded under Embed/: embed://Embed/index.html is the
    /// resource SetupTool.Embed.index.html. Names are matched ignoring case.
    /// </summary>
    public class EmbedResourceHandler : ISchemeHandlerFactory
    {
        public class DeviceLocalization
        {
            public string displayName { get; set; }
        }

        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".js", "text/javascript" }, { ".css", "text/css" }, { ".json", "application/json" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" }
        };

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            Stream stream = GetResourceStream(request.Url);
            if (stream == null)
            {
                return ResourceHandler.ForErrorMessage("Not found: " + request.Url, HttpStatusCode.NotFound);
            }
            // An extension missing from the table leaves mimeType null, which falls back to
            // application/octet-stream; for example, /logo.gif is served as octet-stream.
            mimeTypes.TryGetValue(Path.GetExtension(new Uri(request.Url).AbsolutePath), out string mimeType);
            return ResourceHandler.FromStream(stream, mimeType ?? "application/octet-stream");
        }

        /// <summary>
        /// One entry of a JSON object resource; default when the resource or the key is missing.
        /// </summary>
        public static TValue GetValue<TValue, TKey>(string url, TKey key)
        {
            // The using block disposes the stream on every path, including the early return.
            using (Stream stream = GetResourceStream(url))
            {
                if (stream == null || key == null)
                {
                    return default(TValue);
                }
                var values = JsonHelper.FromJson<Dictionary<TKey, TValue>>(stream);
                return values != null && values.TryGetValue(key, out TValue value) ? value : default(TValue);
            }
        }

        private static Stream GetResourceStream(string url)
        {
            var uri = new Uri(url);
            string resourceName = "SetupTool." + (uri.Host + Uri.UnescapeDataString(uri.AbsolutePath)).Replace('/', '.');
            Assembly assembly = typeof(EmbedResourceHandler).Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }
    }
}
