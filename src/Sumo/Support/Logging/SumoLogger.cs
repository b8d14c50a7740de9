/*
 * A static file logger. Init opens a StreamWriter that overwrites the given path and writes a
 * banner. Each log call first tests its level against the flags from SetLogFlags, then writes one
 * timestamped line with padded level and category columns and flushes it under a lock. Close drops
 * the writer, after which every log call is a no-op. The banner is written through LogInfo, so
 * SetLogFlags must run before Init for its setting to govern whether the banner appears.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Sumo.Support.Logging
{
    class SumoLogger
    {
        #region attributes

        /// <summary>
        /// Null means logging is off; Init sets it and Close clears it, and every write checks it
        /// first.
        /// </summary>
        static StreamWriter _writer = null;
        static String _filePath = null;
        static LogLevel _level = LogLevel.AUTO;
        static String _timeStampFormat = null;
        /// <summary>
        /// Serializes the write-and-flush of each line so lines from concurrent callers do not
        /// interleave.
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// PrintVersion logs this field, so it must be assigned before that call or the initializer
        /// text is logged as-is.
        /// </summary>
        public static string RegistryVersion = "--gets value from program.cs--";

        #endregion

        #region properties

        public static string FilePath
        {
            get { return _filePath; }
        }

        #endregion

        #region operations

        // initialization


        public const string LogTimeStampFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string VersionNumber = "1.1";

        public static void Init(string filePath)
        {
            _timeStampFormat = LogTimeStampFormat;


            // These asserts only run in DEBUG builds. They expect a non-empty path and no open
            // writer from an earlier Init without Close.
            Debug.Assert(!String.IsNullOrEmpty(filePath));
            Debug.Assert(_writer == null);

            try
            {
                _filePath = filePath;
                // StreamWriter(path) creates the file or truncates an existing one, so each Init
                // starts a fresh log.
                _writer = new StreamWriter(filePath);
                // Must follow the writer assignment, since PrintWelcome writes through log, which
                // skips output while _writer is null.
                PrintWelcome();
            }
            catch (Exception e)
            {
                // A writer that opened is closed and set back to null, even if flushing the banner
                // fails again.
                Close();
                // The original failure is kept as the inner exception.
                throw new System.IO.IOException(string.Format("Unable to open logging in file '{0}'", filePath), e);
            }
        }

        public static void SetLogFlags(LogLevel level)
        {
            // Replaces the whole flag set rather than adding to it.
            _level = level;
        }

        /// <summary>
        /// Errors are swallowed, including the null writer when Init never ran, so shutdown cannot
        /// fail on logging. The writer is set back to null, so later log calls do nothing.
        /// </summary>
        public static void Close()
        {
            try
            {
                _writer.Close();

            }
            catch (Exception)
            {

            }
            _writer = null;
        }

        // trace
        [Conditional("DEBUG")]
        public static void LogTrace(LogCategory category, String logMessage)
        {
            // Call sites of this overload are removed in builds without DEBUG, unlike the
            // formatted LogTrace overload below.
            if (isActive(LogLevel.TRACE))
                log(LogLevel.TRACE, category.ToString(), logMessage);
        }

        // debug
        public static void LogDebug(LogCategory category, String logMessage)
        {
            if (isActive(LogLevel.DEBUG))
                log(LogLevel.DEBUG, category.ToString(), logMessage);
        }

        // info
        public static void LogInfo(LogCategory category, String logMessage)
        {
            if (isActive(LogLevel.INFO))
                log(LogLevel.INFO, category.ToString(), logMessage);
        }

        // error
        public static void LogError(LogCategory category, String logMessage)
        {
            if (isActive(LogLevel.ERROR))
                log(LogLevel.ERROR, category.ToString(), logMessage);
        }

        // fatal
        public static void LogFatal(LogCategory category, String logMessage)
        {
            if (isActive(LogLevel.FATAL))
                log(LogLevel.FATAL, category.ToString(), logMessage);
        }

        // exception
        public static void LogException(Exception ex)
        {
            // Writes up to two entries, each gated by its own level. The type and message go out
            // at FATAL, the stack trace at ERROR, so with only ERROR active just the stack trace
            // is logged.
            if (isActive(LogLevel.FATAL))
                log(LogLevel.FATAL, LogCategory.EXCEPTION.ToString(), ex.GetType().ToString() + ": " + ex.Message);
            if (isActive(LogLevel.ERROR))
                log(LogLevel.ERROR, LogCategory.EXCEPTION.ToString(), "Stack trace: \n" + ex.StackTrace);
        }

        // ============================================

        // trace with formatting
        public static void LogTrace(LogCategory category, String format, params object[] arg)
        {
            // This overload has no Conditional attribute, so it logs in every build when TRACE is
            // active.
            if (isActive(LogLevel.TRACE))
                log(LogLevel.TRACE, category.ToString(), format, arg);
        }

        // debug with formatting
        public static void LogDebug(LogCategory category, String format, params object[] arg)
        {
            if (isActive(LogLevel.DEBUG))
                log(LogLevel.DEBUG, category.ToString(), format, arg);
        }

        // info with formatting
        public static void LogInfo(LogCategory category, String format, params object[] arg)
        {
            if (isActive(LogLevel.INFO))
                log(LogLevel.INFO, category.ToString(), format, arg);
        }

        // error with formatting
        public static void LogError(LogCategory category, String format, params object[] arg)
        {
            if (isActive(LogLevel.ERROR))
                log(LogLevel.ERROR, category.ToString(), format, arg);
        }

        // fatal with formatting
        public static void LogFatal(LogCategory category, String format, params object[] arg)
        {
            if (isActive(LogLevel.FATAL))
                log(LogLevel.FATAL, category.ToString(), format, arg);
        }

        // ============================================

        public static void Output(String message, params object[] arg)
        {
            // The console echo runs whatever the level and even with no writer, so Output always
            // reaches the console.
            LogDebug(LogCategory.GUI_OPERATION, message, arg);
            Console.WriteLine(message, arg);
        }

        #endregion


        #region private

        // common logger function
        static void log(LogLevel level, String category, String logMessage)
        {
            if (_writer != null)
            {
                lock (_syncObject)
                {
                    // The alignment specifiers left-justify and pad the columns: {1,-8} makes
                    // "INFO" into "INFO" plus four spaces, and the category is padded to 18. The
                    // flush after each line keeps the file complete if the process ends abruptly.
                    _writer.WriteLine("{0} [{1,-8}] [{2,-18}] {3}",
                        DateTime.Now.ToString(_timeStampFormat), level.ToString(), category.ToString(), logMessage);
                    _writer.Flush();
                }
            }
        }

        static void log(LogLevel level, String category, String format, params object[] arg)
        {
            if (_writer != null)
            {
                lock (_syncObject)
                {
                    // The prefix is written first, then WriteLine(format, arg) formats the
                    // message. Literal braces in the format must be doubled, or String.Format
                    // throws FormatException.
                    _writer.Write("{0} [{1,-8}] [{2,-18}] ",
                        DateTime.Now.ToString(_timeStampFormat), level.ToString(), category.ToString());
                    _writer.WriteLine(format, arg);
                    _writer.Flush();
                }
            }
        }


        static bool isActive(LogLevel level)
        {
            // HasFlag is true only when every bit of level is also set in _level.
            return _level.HasFlag(level);
        }

        static void PrintWelcome()
        {
            // Each banner line goes through LogInfo, so the banner is suppressed when INFO is not
            // active.
            LogInfo(LogCategory.SETUP, "");
            LogInfo(LogCategory.SETUP, "---------------------------------------------------------------------");
            LogInfo(LogCategory.SETUP, "-              _________  ___    ___  _____________  _________      -");
            LogInfo(LogCategory.SETUP, "-             /  ___   / /  /   /  / /  __   __   / /  ___   /      -");
            LogInfo(LogCategory.SETUP, "-            /  /  /__/ /  /   /  / /  / /  / /  / /  /  /  /       -");
            LogInfo(LogCategory.SETUP, "-           /  /_____  /  /   /  / /  / /__/ /  / /  /  /  /        -");
            LogInfo(LogCategory.SETUP, "-          /_____   / /  /   /  / /  /      /  / /  /  /  /         -");
            LogInfo(LogCategory.SETUP, "-         ___   /  / /  /   /  / /  /      /  / /  /  /  /          -");
            LogInfo(LogCategory.SETUP, "-        /  /__/  / /  /___/  / /  /      /  / /  /__/  /           -");
            LogInfo(LogCategory.SETUP, "-       /________/ /_________/ /__/      /__/ /________/            -");
            LogInfo(LogCategory.SETUP, "-                                                                   -");
            LogInfo(LogCategory.SETUP, "-                                            Zenlania © 2019        -");
            LogInfo(LogCategory.SETUP, "---------------------------------------------------------------------");
            LogInfo(LogCategory.SETUP, "");
        }

        public static void PrintVersion()
        {
            // Uses the formatted LogInfo overload: RegistryVersion fills {0} and VersionNumber
            // fills {1}.
            LogInfo(LogCategory.SETUP, "Version: {0}  {1} SumoCmd", SumoLogger.RegistryVersion, VersionNumber);
        }

        /// <summary>
        /// Instance methods take a free-form module name as the category column instead of a
        /// LogCategory, but share the static writer, lock and level.
        /// </summary>
        public void LogError(string moduleName, string message)
        {
            if (isActive(LogLevel.ERROR))
                log(LogLevel.ERROR, moduleName, message);
        }

        public void LogInfo(string moduleName, string message)
        {
            if (isActive(LogLevel.INFO))
                log(LogLevel.INFO, moduleName, message);
        }

        public void NewLine()
        {

        }

        #endregion

    }
}
