// Stand-in for the embedded browser control (a renderer): "loads" pages through the registered
// scheme handlers, logs scripts, and replays page calls from <sim>/browser-calls.txt. Draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        private class ObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

            /// <summary>
            /// The isAsync and options arguments are ignored here, whereas CefSharp uses them to
            /// choose asynchronous or synchronous binding and how members are exposed to
            /// JavaScript.
            /// </summary>
            public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
            {
                lock (objects)
                {
                    objects[name] = objectToBind;
                }
                Print($"bound object {name}");
            }

            public object Find(string name)
            {
                lock (objects)
                {
                    objects.TryGetValue(name, out var value);
                    return value;
                }
            }
        }

        private readonly ObjectRepository repository = new ObjectRepository();
        private readonly string callsPath = Path.Combine(Simulation.Folder, "browser-calls.txt");
        private readonly object sync = new object();
        private long callsOffset;
        private System.Threading.Timer timer;

        public ChromiumWebBrowser(string address)
        {
            callsOffset = Simulation.Length(callsPath);
            timer = new System.Threading.Timer(_ => PollCalls(), null, 300, Timeout.Infinite);
            Load(address);
        }

        public string Address { get; private set; }

        public IJavascriptObjectRepository JavascriptObjectRepository => repository;

        /// <summary>
        /// The page is "loaded" synchronously on the calling thread by asking the registered scheme
        /// handler factory for a response and counting its bytes, so addresses without a registered
        /// scheme (such as http) only log "no handler", whereas CefSharp navigates asynchronously
        /// in the browser process.
        /// </summary>
        public void Load(string url)
        {
            Address = url;
            Print($"load {url} -> {Fetch(url)}");
        }

        protected override void Dispose(bool disposing)
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
            base.Dispose(disposing);
        }

        private static string Fetch(string url)
        {
            int colon = url?.IndexOf(':') ?? -1;
            var scheme = colon > 0 ? url.Substring(0, colon) : "";
            var factory = Cef.FindFactory(scheme);
            if (factory == null)
            {
                return "no handler";
            }
            try
            {
                if (!(factory.Create(null, null, scheme, new Request { Url = url }) is ResourceHandler response))
                {
                    return "no handler";
                }
                long length = 0;
                if (response.Stream != null)
                {
                    using (var stream = response.Stream)
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            length += read;
                        }
                    }
                }
                return $"{(int)response.StatusCode} {response.MimeType} {length} bytes";
            }
            catch (Exception e)
            {
                return $"failed: {e.Message}";
            }
        }

        private void PollCalls()
        {
            try
            {
                foreach (var line in Simulation.ReadNewLines(callsPath, ref callsOffset))
                {
                    JArray call = null;
                    try
                    {
                        call = JArray.Parse(line);
                    }
                    catch (JsonException)
                    {
                    }
                    if (call == null || call.Count < 2 || call[0].Type != JTokenType.String || call[1].Type != JTokenType.String)
                    {
                        Print($"bad page call (expected [\"name\",\"method\",args...]): {line}");
                        continue;
                    }
                    ThreadPool.QueueUserWorkItem(_ => CallBoundObject(call));
                }
            }
            catch (IOException e)
            {
                Console.Error.WriteLine($"[browser] reading page calls failed, trying again: {e.Message}");
            }
            finally
            {
                lock (sync)
                {
                    timer?.Change(300, Timeout.Infinite);
                }
            }
        }

        private void CallBoundObject(JArray call)
        {
            var name = (string)call[0];
            var method = (string)call[1];
            var args = call.Skip(2).ToList();
            try
            {
                var target = repository.Find(name) ?? throw new InvalidOperationException($"no object bound as '{name}'");
                var info = target.GetType().GetMethods().FirstOrDefault(m =>
                    string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count)
                    ?? throw new MissingMethodException($"'{name}' has no method '{method}' taking {args.Count} argument(s)");
                var parameters = info.GetParameters();
                var values = args.Select((arg, i) => arg.ToObject(parameters[i].ParameterType)).ToArray();
                var result = info.Invoke(target, values);
                var text = result as string ?? JsonConvert.SerializeObject(result);
                Print($"{name}.{method}({string.Join(", ", args.Select(a => a.ToString(Formatting.None)))}) -> {text}");
            }
            catch (Exception e)
            {
                Print($"{name}.{method} failed: {((e as TargetInvocationException)?.InnerException ?? e).Message}");
            }
        }

        private static void Print(string text)
        {
            Console.Out.WriteLine("[browser] " + text);
            Console.Out.Flush();
        }
    }
}
