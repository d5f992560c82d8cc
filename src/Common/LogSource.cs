using System;
using System.Diagnostics;
using System.Threading;
using PRIVEVEX.Noah.CommonUtil;

namespace Common.Log
{
    /// <summary>
    /// Logging to the program's log (<see cref="AppLogSource.log"/>) for the classes that derive from it.
    /// </summary>
    public class LogSource
    {
        private static readonly AsyncLocal<Stopwatch> methodTimer = new AsyncLocal<Stopwatch>();

        public static void Info(string message) => AppLogSource.log.Info(message);

        public static void Log(string message) => Info(message);

        public static void Error(string message) => AppLogSource.log.Error(message);

        public static void Error(Exception exception) => AppLogSource.log.Error(exception.Message, exception);

        public static void Err(string message) => Error(message);

        /// <summary>
        /// Logs the exception, then throws it.
        /// </summary>
        public static void ErrorAndThrow(Exception exception)
        {
            Error(exception);
            throw exception;
        }

        /// <summary>
        /// Starts timing a step of the calling method; <see cref="LogEndsWith"/> logs its end with the time it took.
        /// </summary>
        public static MethodTimer BeginLogMethodTimer()
        {
            methodTimer.Value = Stopwatch.StartNew();
            return new MethodTimer();
        }

        public static void LogEndsWith(string message) => Info($"{message} ({methodTimer.Value?.ElapsedMilliseconds} ms)");

        public class MethodTimer
        {
            public void LogBeginsWith(string message) => Info(message);
        }
    }
}
