/*
 * Checks four pieces of application start-up by calling them directly or through reflection. They
 * are the length-prefixed framing of StreamString, the -trace argument that changes the levels of
 * NLog rules, the log header check that decides whether the old log is archived, and restoring a
 * config file from its backup. Each test replaces LogManager.Configuration or makes a new
 * simulation folder, so the tests rely on parallel runs being turned off in TestEnvironment.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using SetupTool.Helpers;
using Xunit;

namespace SetupTool.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void StreamStringFramesBothWays()
        {
            // Two writers append to one stream, and a single reader then gets both strings back,
            // so each ReadString consumes exactly one frame.
            var stream = new MemoryStream();
            string longArguments = new string('a', 200);
            new StreamString(stream).WriteString("-trace t");
            new StreamString(stream).WriteString(longArguments);

            byte[] bytes = stream.ToArray();
            // The asserts fix the frame layout: a two-byte big-endian length, then the text as
            // UTF-16 little-endian. "-trace t" has 8 characters, which is 16 bytes, giving 0 and
            // 16, then '-' and 0. The next frame starts at 2 + 16 = 18, and 200 characters make
            // 400 bytes = 1 * 256 + 144.
            Assert.Equal(new byte[] { 0, 16, (byte)'-', 0 }, new[] { bytes[0], bytes[1], bytes[2], bytes[3] });
            Assert.Equal(new byte[] { 1, 144 }, new[] { bytes[18], bytes[19] });

            stream.Position = 0;
            var reader = new StreamString(stream);
            Assert.Equal("-trace t", reader.ReadString());
            Assert.Equal(longArguments, reader.ReadString());
        }

        [Fact]
        public void TraceArgumentSetsTheLevelsOfTheTargetsNotExcluded()
        {
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new MemoryTarget("logfile"));
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, new MemoryTarget("callControlFile"));
            LogManager.Configuration = config;
            // HandleArguments is private static, so it is found by reflection. Each argument array
            // comes from splitting a string with a trailing space, so it ends with an empty
            // element.
            MethodInfo handleArguments = typeof(SingleInstanceApplication).GetMethod("HandleArguments", BindingFlags.NonPublic | BindingFlags.Static);
            LoggingRule rule() => LogManager.Configuration.LoggingRules[0];
            LoggingRule excludedRule() => LogManager.Configuration.LoggingRules[1];

            // With "t", rule 0 (the "logfile" target) enables both Trace and Debug; with "d" it
            // enables Debug but not Trace.
            handleArguments.Invoke(null, new object[] { "-trace t ".Split(' ') });
            Assert.True(rule().IsLoggingEnabledForLevel(LogLevel.Trace) && rule().IsLoggingEnabledForLevel(LogLevel.Debug));

            handleArguments.Invoke(null, new object[] { "-trace d ".Split(' ') });
            Assert.False(rule().IsLoggingEnabledForLevel(LogLevel.Trace));
            Assert.True(rule().IsLoggingEnabledForLevel(LogLevel.Debug));

            // With "x", rule 0 loses Debug as well, while the "callControlFile" rule still logs
            // Trace, so -trace leaves that target alone.
            handleArguments.Invoke(null, new object[] { "-trace x ".Split(' ') });
            Assert.False(rule().IsLoggingEnabledForLevel(LogLevel.Debug));
            Assert.True(excludedRule().IsLoggingEnabledForLevel(LogLevel.Trace));
        }

        [Fact]
        public void LogFileIsArchivedOnlyWhenItsHeaderIsAnother()
        {
            string logFile = Path.Combine(TestEnvironment.NewSimulation(), "SetupTool.log");
            var target = new FileTarget("logfile") { FileName = logFile };
            var config = new LoggingConfiguration();
            config.AddTarget(target);
            LogManager.Configuration = config;
            MethodInfo setLogHeader = typeof(Program).GetMethod("SetLogHeader", BindingFlags.NonPublic | BindingFlags.Static);

            File.WriteAllText(logFile, "");
            setLogHeader.Invoke(null, new object[] { "1.0.0.0", "2026-12-14 10:00" });
            Assert.False(target.ArchiveOldFileOnStartup);

            File.WriteAllText(logFile, "-------- Application Version:0.9.0.0, Build date:2026-01-01 10:00 --------\n");
            setLogHeader.Invoke(null, new object[] { "1.0.0.0", "2026-12-14 10:00" });
            Assert.True(target.ArchiveOldFileOnStartup);
        }

        [Fact]
        public void ConfigFileIsRestoredFromItsBackup()
        {
            string folder = TestEnvironment.NewSimulation();
            string configFile = Path.Combine(folder, "user.config");
            // A null path and a path with no file both return false, because there is nothing to
            // restore.
            Assert.False(ConfigsHelper.TryToRestoreConfigFileFromBackup(null));
            Assert.False(ConfigsHelper.TryToRestoreConfigFileFromBackup(configFile));

            File.WriteAllText(configFile, "<corrupt");
            // A corrupt file with no .bak beside it still returns true, and the corrupt file is
            // deleted.
            Assert.True(ConfigsHelper.TryToRestoreConfigFileFromBackup(configFile));
            Assert.False(File.Exists(configFile));

            File.WriteAllText(configFile, "<corrupt");
            // When a .bak file exists, its content replaces the corrupt file.
            File.WriteAllText(configFile + ".bak", "<configuration />");
            Assert.True(ConfigsHelper.TryToRestoreConfigFileFromBackup(configFile));
            Assert.Equal("<configuration />", File.ReadAllText(configFile));
        }
    }
}
