// Stand-in for the embedded browser's core API (a renderer): keeps registered schemes, renders nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CefSharp
{
    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResourceHandler
    {
    }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; set; }
        public string MimeType { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType)
        {
            return new ResourceHandler { Stream = stream, MimeType = mimeType, StatusCode = HttpStatusCode.OK };
        }

        public static ResourceHandler ForErrorMessage(string error, HttpStatusCode statusCode)
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(error ?? ""));
            return new ResourceHandler { Stream = stream, MimeType = "text/html", StatusCode = statusCode };
        }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme ?? throw new ArgumentNullException(nameof(scheme)));
        }
    }

    public static class Cef
    {
        private static readonly object sync = new object();
        private static List<CefCustomScheme> schemes = new List<CefCustomScheme>();
        private static bool initializedOnce;

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Only the scheme list is kept from the settings, and true is returned without starting
        /// any browser process, whereas CefSharp starts CEF with all of the settings and can return
        /// false.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            lock (sync)
            {
                if (initializedOnce)
                {
                    throw new InvalidOperationException("Cef can only be initialized once per process.");
                }
                initializedOnce = true;
                schemes = new List<CefCustomScheme>(settings.Schemes);
                IsInitialized = true;
                return true;
            }
        }

        public static void Shutdown()
        {
            lock (sync)
            {
                schemes = new List<CefCustomScheme>();
                IsInitialized = false;
            }
        }

        internal static ISchemeHandlerFactory FindFactory(string schemeName)
        {
            lock (sync)
            {
                return schemes.FirstOrDefault(s => string.Equals(s.SchemeName, schemeName, StringComparison.OrdinalIgnoreCase))?.SchemeHandlerFactory;
            }
        }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }

    public interface IWebBrowser
    {
        string Address { get; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// The script is only written to standard output, whereas CefSharp runs it in the page's
        /// main frame.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            Console.Out.WriteLine($"[browser] script: {script}");
            Console.Out.Flush();
        }

        public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
        {
            var arguments = (args ?? new object[0]).Select(a => JsonConvert.SerializeObject(a));
            browser.ExecuteScriptAsync($"{methodName}({string.Join(", ", arguments)})");
        }
    }
}
