/*
 * Shared helpers for the tests. NewSimulation makes a fresh folder, points SETUPTOOL_SIM and temp
 * at it, and resets the settings. PlugIn copies a sample device file into it, Press appends button
 * events beside that file, and WaitFor polls a condition. UpdateServer serves a copy of
 * stubs/update-server over HttpListener on loopback and points UpdateChecker at it. These helpers
 * change process-wide environment and static settings, so the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupTool.Tests
{
    /// <summary>
    /// A fresh simulation folder for the stand-ins, with the samples from stubs/samples.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Found once when the type is first used, by walking up from the test binaries' folder.
        /// </summary>
        public static readonly string RepoDir = FindRepoDir();

        public static string NewSimulation()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SetupToolTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "devices"));
            // Simulation.Folder reads SETUPTOOL_SIM. "temp" is also set so files written to the
            // temp folder land in the simulation, where the update test looks for the downloaded
            // installer.
            Environment.SetEnvironmentVariable("SETUPTOOL_SIM", folder);
            Environment.SetEnvironmentVariable("temp", folder);
            // Resetting stops settings saved by one test from reaching the next.
            Properties.Settings.Default.Reset();
            return folder;
        }

        public static string PlugIn(string simulation, string sample)
        {
            string path = Path.Combine(simulation, "devices", sample);
            // File.Copy refuses an existing target, so each sample can be plugged in once per
            // simulation.
            File.Copy(Path.Combine(RepoDir, "stubs", "samples", sample), path);
            return path;
        }

        public static void Press(string devicePath, string eventName)
        {
            // Simulation.ReadNewLines returns only complete lines, so the trailing newline is what
            // makes the event visible.
            File.AppendAllText(Path.ChangeExtension(devicePath, ".events"), eventName + "\n");
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // The condition is checked before each sleep. With the default 10000 ms it is checked
            // at 0, 100, … 10000, which is 101 times, before false is returned.
            for (int waited = 0; !condition(); waited += 100)
            {
                if (waited >= milliseconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private static string FindRepoDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "update-server")))
            {
                // TrimEnd is needed because the base directory ends with a separator, and
                // GetDirectoryName would otherwise return the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }

    /// <summary>
    /// Serves a copy of stubs/update-server on a free loopback port, as the update server.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "SetupToolTests", Guid.NewGuid().ToString("N"));
        public readonly string Url;

        public UpdateServer()
        {
            CopyFolder(Path.Combine(TestEnvironment.RepoDir, "stubs", "update-server"), Folder);
            // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
            // take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Updates.UpdateChecker.UpdateServerUrl = Url;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends the
                    // background thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // The path is unescaped and its leading slash removed so Path.Combine keeps it
                // under Folder; "/files/a%20b.fw" maps to "files/a b.fw".
                string path = Path.Combine(Folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] content = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response; a missing file gets 404 with an empty body.
                context.Response.Close();
            }
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }
}
