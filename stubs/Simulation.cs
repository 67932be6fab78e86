// Stand-in helper shared by all stand-ins: locates the simulation folder and reads/writes its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class Simulation
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("SETUPTOOL_SIM");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "SetupToolSim") : folder;
            }
        }

        // Returns null when the file is missing. Another process may be writing the file,
        // so a failed read is tried again a few times before giving up.
        public static JObject ReadJson(string path, int attempts = 5)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return JObject.Parse(File.ReadAllText(path));
                }
                catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    return null;
                }
                catch (Exception e) when ((e is IOException || e is JsonException) && attempt < attempts)
                {
                    Thread.Sleep(50);
                }
            }
        }

        // Writes through a temporary file so readers never see a half-written file.
        // Fails with FileNotFoundException when the file has gone (it is never re-created).
        public static void WriteJson(string path, JObject json)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, json.ToString(Formatting.Indented));
            try
            {
                File.Replace(temp, path, null);
            }
            catch
            {
                File.Delete(temp);
                throw;
            }
        }

        public static long Length(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }

        // Returns the complete lines appended since offset and moves offset past them.
        public static List<string> ReadNewLines(string path, ref long offset)
        {
            var lines = new List<string>();
            if (!File.Exists(path))
            {
                offset = 0;
                return lines;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < offset)
                {
                    offset = 0;
                }
                stream.Position = offset;
                var bytes = new byte[stream.Length - offset];
                int count = 0, read;
                while (count < bytes.Length && (read = stream.Read(bytes, count, bytes.Length - count)) > 0)
                {
                    count += read;
                }
                int end = count > 0 ? Array.LastIndexOf(bytes, (byte)'\n', count - 1) : -1;
                if (end < 0)
                {
                    return lines;
                }
                offset += end + 1;
                foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    var text = line.Trim().TrimStart('\uFEFF');
                    if (text.Length > 0)
                    {
                        lines.Add(text);
                    }
                }
            }
            return lines;
        }
    }
}
