using System;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using NLog.Targets;
using NLog;
using NLog.Config;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NLog.Common;

namespace SetupTool.Helpers
{
	public static class SingleInstanceApplication
	{
		private static Thread listenThread;
		/// <summary>
		/// One pipe per product and Windows user, so instances run by different users don't see
		/// each other.
		/// </summary>
		static string PipeName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product + "-" + Environment.UserName;
        static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        static Logger callControlLogger = NLog.LogManager.GetLogger("callControl");

        private static readonly GeneralSingleInstanceChecker checker = new GeneralSingleInstanceChecker(PipeName);
		/// <summary>
		/// Note that SingleInstanceApplication checker does
		/// not clean up correctly when you are running from Visual Studio.
		/// This means it tends to hang on to the instance lock longer than it should.
		/// If you have problems running from Visual Studio, wait a few seconds longer before
		/// trying to run the next instance.
		/// </summary>
		private static bool running;
		/// <summary>
		/// Passed to the checker's Start; a false result from Start ends Run without starting the
		/// app.
		/// </summary>
		const bool ContinueIfSecondInstance = true;

		/// <summary>
		/// Order matters: hand the arguments to a running instance first; only if none answers,
		/// take the instance lock, start listening, then run the app.
		/// </summary>
		public static void Run(string[] args, Action appInitLogic, Action appRestoreLogic)
		{
			string argStr = "";
			foreach (string s in args)
			{
				// Arguments are joined with spaces and split on spaces by the listener, so an
				// argument containing a space arrives as several arguments.
				argStr += s + " ";
			}
			bool isAlreadyRunning = TryToActivateExistingInstance(argStr);
			if (isAlreadyRunning == true)
			{
				return;
			}
			var isNotSecondInstance = checker.Start(ContinueIfSecondInstance);
			if (!isNotSecondInstance)
			{
				return;
			}
			running = true;
			ListenForActivationRequests(appRestoreLogic);
			appInitLogic.Invoke();
		}

		/// <summary>
		/// Releases the instance lock, stops listening and exits the application
		/// </summary>
		public static void Exit(Action beforExitAction)
		{
			checker.Dispose();
			running = false;
			//Wake up the listening thread so that it can stop
			TryToActivateExistingInstance("");
			callControlLogger.Info("Closing the application");
			try
			{
				beforExitAction.Invoke();
			}
			catch(Exception e)
			{
                logger.Error(e);
            }
			Application.Exit();
		}

		private static void ListenForActivationRequests(Action appRestoreLogic)
		{
			// Background thread, so it never keeps the process alive after Application.Exit.
			listenThread = new Thread(() => StartListeningForActivationRequests(appRestoreLogic));
			listenThread.IsBackground = true;
			listenThread.Start();
		}

		/// <summary>
		/// Enables or disables Trace and Debug lines in NLog logs
		/// </summary>
		private static void ChangeTraceLevel(NLog.LogLevel logLvl)
		{
			try
			{
				//Prepare list of target names without the ones that should never be disabled
				string[] targetExcludelist = Properties.Settings.Default.ExcludedNLogTargets.Split(',');
				foreach (LoggingRule rule in NLog.LogManager.Configuration.LoggingRules)
				{
					bool isTarget = true;
					foreach (string item in targetExcludelist)
					{
						// Only the first target of each rule is compared with the exclude list, so
						// a rule whose first target is excluded is left alone as a whole.
						if (item.Equals(rule.Targets[0].Name))
						{
							isTarget = false;
						}
					}
					//Enable these line on command
					if (isTarget == true)
					{
						// Trace turns on both Trace and Debug, Debug turns on Debug only, and any
						// other level turns both off.
						if (logLvl == NLog.LogLevel.Trace)
						{
							rule.EnableLoggingForLevel(NLog.LogLevel.Trace);
							rule.EnableLoggingForLevel(NLog.LogLevel.Debug);
						}
						else if (logLvl == NLog.LogLevel.Debug)
						{
							rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							rule.EnableLoggingForLevel(NLog.LogLevel.Debug);
						}
						else
						{
							rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							rule.DisableLoggingForLevel(NLog.LogLevel.Debug);
						}
					}
				}
				logger.Info("Setting trace level to {0}", logLvl.ToString());
				// Changed rules only take effect for existing loggers after this call.
				NLog.LogManager.ReconfigExistingLoggers();
			}
			catch(Exception ex)
			{
				logger.Error(ex);
			}
		}

		private static void HandleMarkerArgument()
		{
			logger.Info("");
			logger.Info("-------------------------------- Trace Marker -------------------------------- ");
			logger.Info("");
		}

		/// <summary>
		/// Configures the logger.
		/// </summary>
		/// <param name="arg"></param>
		private static void HandleTraceArgument(string arg)
		{
			NLog.LogLevel lvl = NLog.LogLevel.Info;
			// Any value other than "t" or "d" falls back to Info, which turns off Trace and Debug.
			switch (arg.ToLower())
			{
				case "t":
					lvl = NLog.LogLevel.Trace;
					break;
				case "d":
					lvl = NLog.LogLevel.Debug;
					break;
			}
			ChangeTraceLevel(lvl);
		}

		private static void HandleArchiveArgument()
		{
			callControlLogger.Info("----> Manual request for archive: This file will be archived");
			var config = NLog.LogManager.Configuration;
			List<Target> targets = NLog.LogManager.Configuration.AllTargets.ToList();
			//Loop over all NLog targets
			string[] archiveTargetNames = Properties.Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
			foreach (Target tg in targets)
			{
				//Find listed file targets only
				if (archiveTargetNames.Contains(tg.Name) && tg is FileTarget)
				{
					FileTarget trgt = (FileTarget)tg;
					// Setting ArchiveOldFileOnStartup and assigning the configuration again makes
					// NLog reload it, so the listed file targets archive their current file and
					// start a new one.
					trgt.ArchiveOldFileOnStartup = true;
				}
			}
			NLog.LogManager.Configuration = config;
			NLog.LogManager.ReconfigExistingLoggers();
			callControlLogger.Info("----> Manual request for archive: New log file created");
		}

		/// <summary>
		/// Handles all arguments
		/// </summary>
		/// <param name="args"></param>
		private static void HandleArguments(string[] args)
		{
			var noOfArgs = args.Length;
			NLog.Common.InternalLogger.LogFile = "nlog.debug.log";
            NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Debug;
            for (int i = 0; i < noOfArgs; i++)
			{
				switch (args[i])
				{
					case "-trace":
						// A "-trace" given as the last argument has no level and is ignored.
						if (i + 1 < noOfArgs)
						{
							HandleTraceArgument(args[i + 1]);
						}
						break;
					case "-marker":
						{
							HandleMarkerArgument();
						}
						break;
					case "-archive":
						{
							HandleArchiveArgument();
						}
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Listens to arguments
		/// </summary>
		private static void StartListeningForActivationRequests(Action appRestoreLogic)
		{
			while (running)
			{
				using (var server = new NamedPipeServerStream(PipeName))
				{
					server.WaitForConnection();
					// Checked again after the wait because Exit connects only to wake this thread.
					if(running)
					{
						// Any connection that arrives while running, even one with no arguments,
						// restores the app before its arguments are read.
						appRestoreLogic.Invoke();
						// Read the request from the client. The client ID
						// variable will be sent as a string so we convert it back.
						StreamString ss = new StreamString(server);
						var argReceived = ss.ReadString();
						logger.Info("Read arguments {0}", argReceived);
						string[] args = argReceived.Split(' ');
						//Controll what to do
						if (args.Length > 0)
						{
							HandleArguments(args);
						}
					}
				}
			}
		}

		/// <summary>
		/// Send arguments to be executed and return if another instance is running
		/// </summary>
		/// <param name="argStr"></param>
		/// <returns></returns>
		private static bool TryToActivateExistingInstance(string argStr)
		{
			using (var client = new NamedPipeClientStream(".", PipeName))
			{
				try
				{
					// Timeout 0 fails at once when no server pipe is waiting; every failure here
					// means "no other instance".
					client.Connect(0);
					// An empty string is never sent; the connection alone wakes the listener.
					if (argStr != "")
					{
						StreamString ss = new StreamString(client);
						ss.WriteString(argStr);
					}
					return true;
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
