/*
 * Appends text lines to log files under the local application data folder. Both methods share one
 * static lock, so writes from different threads do not interleave.
 */
using System;
using System.IO;
using System.Threading;

namespace myCollections.Utils.Extensions;

public static class LoggingExtensions
{
    public static void WriteSqlDebug(string text)
    {
        try
        {
            // The date format "yyyy-dd-M" puts year, day and month into the name, so each day gets
            // its own file.
            var dateLog = "logSql" + DateTime.Now.ToString("yyyy-dd-M") + ".log";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections", dateLog);

            locker.EnterWriteLock();

            File.AppendAllLines(path, new[] { text });
        }
        finally
        {
            locker.ExitWriteLock();
        }

    }

    /// <summary>
    /// A single write lock shared by both methods, so SQL and info logging also serialize against
    /// each other.
    /// </summary>
    static ReaderWriterLockSlim locker = new();

    public static void LogInfo(string text)
    {
        try
        {
            var dateLog = "log" + DateTime.Now.ToString("yyyy-dd-M") + ".log";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections", dateLog);

            locker.EnterWriteLock();

            File.AppendAllLines(path, new[] { text });
            // The dashed line separates each info entry from the next.
            File.AppendAllLines(path, new[] { "------------------------------------------------------------" });
        }

        finally
        {
            locker.ExitWriteLock();
        }

    }
}
