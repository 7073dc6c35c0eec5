/*
 * Defines a log event that carries a severity and a message, with extension methods on the handler
 * delegate that build the arguments and raise it. Classes such as DataParser expose an event of
 * this delegate type and call these methods on it.
 */
using System;

namespace LuciaWindowsApplication
{
    /// <summary>
    /// Declared in rising severity, so the underlying values run from Debug = 0 to Error = 3.
    /// </summary>
    public enum LogEventType
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public delegate void LogEventHandler(object sender, LogEventArgs e);

    public class LogEventArgs : EventArgs
    {
        public LogEventType Type { get; set; }
        public string Message { get; set; }

        public LogEventArgs(LogEventType type, string message)
        {
            Type = type;
            Message = message;
        }
    }

    public static class LogExtension
    {
        public static void Debug(this LogEventHandler handler, object sender, string message)
        {
            var eventArgs = new LogEventArgs(LogEventType.Debug, message);
            // The null-conditional invoke makes a call on an event with no subscribers do nothing
            // instead of throwing.
            handler?.Invoke(sender, eventArgs);
        }

        public static void Info(this LogEventHandler handler, object sender, string message)
        {
            var eventArgs = new LogEventArgs(LogEventType.Info, message);
            handler?.Invoke(sender, eventArgs);
        }

        public static void Warning(this LogEventHandler handler, object sender, string message)
        {
            var eventArgs = new LogEventArgs(LogEventType.Warning, message);
            handler?.Invoke(sender, eventArgs);
        }

        public static void Error(this LogEventHandler handler, object sender, string message)
        {
            var eventArgs = new LogEventArgs(LogEventType.Error, message);
            handler?.Invoke(sender, eventArgs);
        }
    }
}
