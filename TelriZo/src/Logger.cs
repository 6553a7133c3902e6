using System;
using System.IO;
using System.Collections.Specialized;

namespace TelriZo
{
    /// <summary>
    /// Static class, thread-safe logger interface
    /// </summary>
    public static class Logger
    {
        private static LoggerImpl logger;

        static Logger()
        {
            logger = new LoggerImpl();
            logger.LogLevel = LoggingLevel.INFO;
        }

        /// <summary>
        /// Initialize logging with the settings from the app.config file and the command line
        /// </summary>
        /// <param name="args">BeatsUpdate command line</param>
        public static void Initialize(string[] args)
        {
            // Initialize logging with settings from the app.config file
            // and then override with any specified directives through the command line
            InitializeFromSettings();
            InitializeFromCommandLine(args);

            // Stamp the version of this module into the logging output for context
            logger.AppVersionStamp();

            TwoStageDFUWrapper.TwoStageLogger.logHook += logger.LogDebug;
            TwoStageDFUWrapper.TwoStageLogger.logErrorHook += logger.LogError;
        }

        /// <summary>
        /// Configures logging from parameters in the app.config file
        /// </summary>
        private static void InitializeFromSettings()
        {
            bool toConsole = false;
            bool toFile = false;
            string file = String.Empty;
            string level = String.Empty;
            try
            {
                NameValueCollection logSettings = null;
                if (logSettings != null)
                {
                    Boolean.TryParse(logSettings.Get("toConsole"), out toConsole);
                    Boolean.TryParse(logSettings.Get("toFile"), out toFile);
                    file = logSettings.Get("file");
                    level = logSettings.Get("level");
                    
                    if (toConsole) EnableConsoleLogging();
                    if (toFile) EnableFileLogging(file);
                    SetLoggingLevel(level);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error parsing logging parameters from app.config.  Logging may not be fully initialized: " + e.Message);
            }
        }

        /// <summary>
        /// Configures logging from parameters in the TelriZo command line.
        /// </summary>
        /// <param name="args">command line parameters</param>
        private static void InitializeFromCommandLine(string[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Equals("-c"))
                    {
                        // Shows logging to the console
                        EnableConsoleLogging();
                    }
                    else if (args[i].Equals("-f"))
                    {
                        // Shows logging to a file
                        EnableFileLogging(args[++i]);
                    }
                    else if (args[i].Equals("-l"))
                    {
                        // Sets the level of verbosity for the output
                        SetLoggingLevel(args[++i]);
                    }
                    else if (args[i].Equals("-nobc"))
                    {
                        // Disables the BeatsCreation logging
                        DisableBeatsCreationLogging();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error parsing logging parameters from command line.  Logging may not be fully initialized: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the logging level.
        /// </summary>
        /// <param name="level">One of FATAL|ERROR|WARN|INFO|DEBUG|CHATTY</param>
        public static void SetLoggingLevel(string level)
        {
            if (level.Equals(LoggingLevel.DEBUG.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.DEBUG);
            }
            else if (level.Equals(LoggingLevel.INFO.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.INFO);
            }
            else if (level.Equals(LoggingLevel.WARN.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.WARN);
            }
            else if (level.Equals(LoggingLevel.ERROR.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.ERROR);
            }
            else if (level.Equals(LoggingLevel.CHATTY.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.CHATTY);
            }
            else if (level.Equals(LoggingLevel.FATAL.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SetLoggingLevel(LoggingLevel.FATAL);
            }
        }

        private static void SetLoggingLevel(LoggingLevel level)
        {
            logger.LogLevel = level;
        }

        private static void EnableConsoleLogging()
        {
            logger.ToConsole = true;
        }

        private static void EnableFileLogging(string file)
        {
            logger.ToFile = true;
            logger.LogFile = file;
        }

        private static void DisableBeatsCreationLogging()
        {
            logger.NoBC = true;
        }

        /// <summary>
        /// Manages if the BeatsCreation logging is on or off
        /// </summary>
        /// <returns>True if the "BeatsCreation" log is active</returns>
        public static bool BeatsCreationLogging()
        {
            return !logger.NoBC;
        }

        #region Logging methods
        public static void LogFatal(string message)
        {
            logger.LogFatal(message);
        }

        public static void LogError(string message)
        {
            logger.LogError(message);
        }

        public static void LogWarning(string message)
        {
            logger.LogWarning(message);
        }

        public static void LogInfo(string message)
        {
            logger.LogInfo(message);
        }

        public static void LogDebug(string message)
        {
            logger.LogDebug(message);
        }

        public static void LogChatty(string message)
        {
            logger.LogChatty(message);
        }

        public static void BCLoggingCallback(string message)
        {
            logger.LogDebug(">>BC>> " + message.TrimStart('\n'));
        }

        public static void BCDLoggingCallback(string message)
        {
            logger.LogDebug(">>> BCD >>> " + message.TrimStart('\n'));
        }
        #endregion
    }

    /// <summary>
    /// Logger implementation used to ensure a thread-safe type for the Logger
    /// </summary>
    class LoggerImpl
    {
        private object fileLock;

        /// <summary>
        /// Attribute to indicate whether the logging results are to be displayed to the console
        /// </summary>
        public bool ToConsole { get; set; }

        /// <summary>
        /// Attribute to indicate whether the logging results are to be stored in a file
        /// </summary>
        public bool ToFile { get; set; }

        /// <summary>
        /// The full path and filename of the log file to write the output log
        /// </summary>
        public string LogFile { get; set; }

        /// <summary>
        /// The verbosity of messages which are logged
        /// </summary>
        public LoggingLevel LogLevel { get; set; }

        /// <summary>
        /// Whether to disable the output of any BeatsCreation logging
        /// </summary>
        public bool NoBC { get; set; }

        public LoggerImpl()
        {
            this.fileLock = new object();
        }

        private void Log(string message, LoggingLevel level)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
            if (ToConsole)
            {
                Console.WriteLine(line);
            }
            if (ToFile)
            {
                lock (fileLock)
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
        }
        
        public void AppVersionStamp()
        {
            string version = AppInfo.Name + " version " + AppInfo.Version;
            string border = new string('~', version.Length);
            if (ToConsole)
            {
                Console.WriteLine(border);
                Console.WriteLine(version);
                Console.WriteLine(border);
            }
            if (ToFile)
            {
                lock (fileLock)
                {
                    using (TextWriter file = new StreamWriter(LogFile, true))
                    {
                        file.WriteLine(border);
                        file.WriteLine(version);
                        file.WriteLine(border);
                        file.Close();
                    }
                }
            }
        }

        #region Logging methods
        public void LogFatal(string message)
        {
            if (LogLevel < LoggingLevel.FATAL)
            {
                return;
            }
            Log(message, LoggingLevel.FATAL);
        }

        public void LogError(string message)
        {
            if (LogLevel < LoggingLevel.ERROR)
            {
                return;
            }
            Log(message, LoggingLevel.ERROR);
        }

        public void LogWarning(string message)
        {
            if (LogLevel < LoggingLevel.WARN)
            {
                return;
            }
            Log(message, LoggingLevel.WARN);
        }

        public void LogInfo(string message)
        {
            if (LogLevel < LoggingLevel.INFO)
            {
                return;
            }
            Log(message, LoggingLevel.INFO);
        }

        public void LogDebug(string message)
        {
            if (LogLevel < LoggingLevel.DEBUG)
            {
                return;
            }
            Log(message, LoggingLevel.DEBUG);
        }

        public void LogChatty(string message)
        {
            if (LogLevel < LoggingLevel.CHATTY)
            {
                return;
            }
            Log(message, LoggingLevel.CHATTY);
        }
        #endregion
        
        
    }
}
