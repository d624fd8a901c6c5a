using ohLog;
using CyreTro.Xen;

namespace Kazoo.Core
{
    public class Logger
    {
        private readonly Log iAppLogMgr;
        private readonly Log iNetLogMgr;

        private readonly ILogAppender iConsoleLog;
        private readonly ILogAppender iMemoryLog;
        private readonly LogFileAppender iFileLog;

        /// <summary>
        /// App logs go to the console and to UserLog.txt. Net logs go only to a 512 KB memory
        /// buffer, so NetLogText is lost when the process ends.
        /// </summary>
        public Logger(IFileSystem aFileSystem)
        {
            // Use one logger for app to capture as much as possible
            iAppLogMgr = new ohLog.Log();

            // Use a seperate logger for network logs as this needs to be written out first (as it could contain crash info)
            iNetLogMgr = new ohLog.Log();

            // Add console appender, so log entries can be seen from output window whilst debugging
            iConsoleLog = new ohLog.LogConsoleAppender();
            iAppLogMgr.AddAppender(iConsoleLog);

            // Add app file logger so can view it later
            iFileLog = new ohLog.LogSingleFileAppender(aFileSystem, string.Empty, "UserLog.txt", 500);
            iAppLogMgr.AddAppender(iFileLog);

            // Create a memory log (for the log if lost on power cycle)
            iMemoryLog = new ohLog.LogMemoryAppender(512 * 1024);
            iNetLogMgr.AddAppender(iMemoryLog);
        }

        public void AddAppender(ILogAppender aAppender)
        {
            iAppLogMgr.AddAppender(aAppender);
        }

        public void AddNetLogAppender(ILogAppender aAppender)
        {
            iNetLogMgr.AddAppender(aAppender);
        }

        public string NetLogText
        {
            get { return iMemoryLog.LogText; }
        }

        public string AppLogText
        {
            get { return iFileLog.LogText; }
        }

        public ILog AppLog
        {
            get { return iAppLogMgr; }
        }

        public ILog NetLog
        {
            get { return iNetLogMgr; }
        }

        /// <summary>
        /// Only the app file log is flushed, since the memory log has no file behind it.
        /// </summary>
        public void FlushFileAppenders()
        {
            iFileLog.Flush();
        }
    }
}
