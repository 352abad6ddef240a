/*
 * Sends this client's log messages to the ElleLixEtwSource event log, with one static method per
 * severity level or category. Each method forwards the message unchanged and tags it with the same
 * fixed identity name.
 */
using ElleLix.Historian.Diagnostics;

namespace ElleLix.Search.Client.Logging
{
    /// <summary>
    /// Because the class is internal and static, callers need no instance and only this assembly
    /// can use it.
    /// </summary>
    internal static class SearchClientLogger
    {
        /// <summary>
        /// Every method passes this as the second argument, so all entries from this class carry
        /// the same identity; changing it relabels each entry written here.
        /// </summary>
        private const string IdentityName = "Ellelix.Search.Client";

        internal static void LogError(string message)
        {
            ElleLixEtwSource.Log.Error(message, IdentityName);
        }

        internal static void LogWarning(string message)
        {
            ElleLixEtwSource.Log.Warning(message, IdentityName);
        }

        internal static void LogInformation(string message)
        {
            ElleLixEtwSource.Log.Info(message, IdentityName);
        }

        internal static void LogTrace(string message)
        {
            ElleLixEtwSource.Log.Trace(message, IdentityName);
        }

        internal static void LogCustom(string message)
        {
            ElleLixEtwSource.Log.Custom(message, IdentityName);
        }

        internal static void LogConnection(string message)
        {
            ElleLixEtwSource.Log.Connection(message, IdentityName);
        }

        internal static void LogCtorDtor(string message)
        {
            ElleLixEtwSource.Log.CtorDtor(message, IdentityName);
        }

        internal static void LogEntryExit(string message)
        {
            ElleLixEtwSource.Log.EntryExit(message, IdentityName);
        }

        /// <summary>
        /// Like the other methods, this one adds nothing beyond choosing the Sql category.
        /// </summary>
        internal static void LogSql(string message)
        {
            ElleLixEtwSource.Log.Sql(message, IdentityName);
        }

        internal static void LogStartStop(string message)
        {
            ElleLixEtwSource.Log.StartStop(message, IdentityName);
        }

        internal static void LogThreadStartStop(string message)
        {
            ElleLixEtwSource.Log.ThreadStartStop(message, IdentityName);
        }
    }
}
