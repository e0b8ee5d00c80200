/*
 * Gives the process one shared log4net logger, built lazily on the first GetInstance call.
 * Construction creates the log folder and publishes its full path as a log4net global property
 * before the XML configuration is loaded, then takes the logger named PHome from that same
 * repository. Every LogEvent overload ends in the four-argument one, which prefixes the message
 * with the source in brackets and converts the level through ToLog4NetLevel.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Core;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// The service's logger over log4net. log4net is configured from log4net.config beside the
    /// program on first use, with the log folder taken from the settings.
    /// </summary>
    public class Logger
    {
        private static readonly object myLock = new object();
        private static Logger myInstance;
        private readonly ILog myLog;

        private Logger()
        {
            string logDir = Settings.GetInstance().LogDir;
            Directory.CreateDirectory(logDir);
            // Set before Configure below, so anything the configuration reads from the global
            // context under LogDir already holds the absolute path.
            GlobalContext.Properties["LogDir"] = Path.GetFullPath(logDir);
            var repository = LogManager.GetRepository(typeof(Logger).Assembly);
            XmlConfigurator.Configure(repository, new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
            myLog = LogManager.GetLogger(repository.Name, "PHome");
        }

        public static Logger GetInstance()
        {
            // The lock keeps two threads that log first at the same moment from both building a
            // Logger and configuring log4net twice.
            lock (myLock)
            {
                if (myInstance == null)
                {
                    myInstance = new Logger();
                }
                return myInstance;
            }
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            LogEvent(source, level, message, null);
        }

        public void LogEvent(Type source, LogLevel level, string message)
        {
            // A null type becomes a null source, which the concatenation below prints as an empty
            // "[]" prefix.
            LogEvent(source == null ? null : source.Name, level, message, null);
        }

        public void LogEvent(string source, LogLevel level, string message, Exception ex)
        {
            // typeof(Logger) is passed as the boundary type so that log4net's caller location
            // points past this wrapper.
            myLog.Logger.Log(typeof(Logger), ToLog4NetLevel(level), "[" + source + "] " + message, ex);
        }

        /// <summary>
        /// Maps every value of <see cref="LogLevel"/> to a log4net level.
        /// </summary>
        public static Level ToLog4NetLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.TRACE: return Level.Trace;
                case LogLevel.VERBOSE:
                case LogLevel.Verbose:
                case LogLevel.EXTENSIVE: return Level.Verbose;
                case LogLevel.DEBUG:
                case LogLevel.Debug:
                case LogLevel.DevMessage: return Level.Debug;
                case LogLevel.WARN:
                case LogLevel.WARNING:
                case LogLevel.Warning:
                case LogLevel.LogWarning: return Level.Warn;
                case LogLevel.ERR:
                case LogLevel.ERROR:
                case LogLevel.Error:
                case LogLevel.LogError: return Level.Error;
                // log4net ranks Notice between Info and Warn.
                case LogLevel.HIGH: return Level.Notice;
                // INFO, Info, INFORMATION, Information, NORMAL, Normal, LogInfo and LogEvent all
                // fall through to Info here, as would any integer cast to LogLevel that names no
                // member.
                default: return Level.Info;
            }
        }
    }
}
