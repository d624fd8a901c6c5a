// Stand-in for ohLog: a log that hands each line to its appenders (console, memory, file), with
// "With" views that tag lines with a namespace and method, and a prepender for exceptions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Xen;

namespace ohLog
{
    public interface ILogProperty
    {
        string Key { get; }
        object Value { get; }
    }

    public interface ILogPrepender
    {
        void Write(string aMessage, Exception aException, IEnumerable<ILogProperty> aProperties);
    }

    /// <summary>
    /// Implementers give the first three members; the two other Write forms are built on them (and
    /// are extensions too, for callers that hold a class rather than ILog).
    /// </summary>
    public interface ILog
    {
        void Write(string aMessage);
        ILog With(string logNamespace, object method);
        ILogPrepender LogPrepender { get; }

        void Write(string aFormat, params object[] aArgs)
        {
            LogExtensions.Write(this, aFormat, aArgs);
        }

        void Write(string aMessage, Exception aException)
        {
            LogExtensions.Write(this, aMessage, aException);
        }
    }

    public interface ILogAppender
    {
        void Write(string aMessage);
        string LogText { get; }
    }

    public static class LogExtensions
    {
        public static void Write(this ILog aLog, string aFormat, params object[] aArgs)
        {
            aLog.Write(aArgs == null || aArgs.Length == 0 ? aFormat : string.Format(aFormat, aArgs));
        }

        public static void Write(this ILog aLog, string aMessage, Exception aException)
        {
            aLog.LogPrepender.Write(aMessage, aException, Enumerable.Empty<ILogProperty>());
        }
    }

    public class LogProperty : ILogProperty
    {
        public LogProperty(string aKey, object aValue)
        {
            Key = aKey;
            Value = aValue;
        }

        public string Key { get; }
        public object Value { get; }

        public override string ToString()
        {
            return string.Format("{0}.{1}", Key, Value);
        }
    }

    public class Log : ILog, ILogPrepender
    {
        private readonly object iLock = new object();
        private readonly List<ILogAppender> iAppenders = new List<ILogAppender>();

        public void AddAppender(ILogAppender aAppender)
        {
            lock (iLock)
            {
                iAppenders.Add(aAppender);
            }
        }

        public void Write(string aMessage)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, aMessage);
            lock (iLock)
            {
                foreach (var appender in iAppenders)
                {
                    appender.Write(line);
                }
            }
        }

        public ILog With(string logNamespace, object method)
        {
            return new LogWith(this, new ILogProperty[] { new LogProperty(logNamespace, method) });
        }

        public ILogPrepender LogPrepender { get { return this; } }

        // "[ns.method] message: exception"
        public void Write(string aMessage, Exception aException, IEnumerable<ILogProperty> aProperties)
        {
            var text = new StringBuilder();
            foreach (var property in aProperties)
            {
                text.AppendFormat("[{0}] ", property);
            }
            text.Append(aMessage);
            if (aException != null)
            {
                text.AppendFormat(": {0}", aException);
            }
            Write(text.ToString());
        }

        private class LogWith : ILog, ILogPrepender
        {
            private readonly Log iLog;
            private readonly IEnumerable<ILogProperty> iProperties;

            public LogWith(Log aLog, IEnumerable<ILogProperty> aProperties)
            {
                iLog = aLog;
                iProperties = aProperties;
            }

            public void Write(string aMessage)
            {
                iLog.Write(aMessage, null, iProperties);
            }

            public ILog With(string logNamespace, object method)
            {
                return new LogWith(iLog, iProperties.Concat(new ILogProperty[] { new LogProperty(logNamespace, method) }).ToList());
            }

            public ILogPrepender LogPrepender { get { return this; } }

            public void Write(string aMessage, Exception aException, IEnumerable<ILogProperty> aProperties)
            {
                iLog.Write(aMessage, aException, iProperties.Concat(aProperties));
            }
        }
    }

    public class LogConsoleAppender : ILogAppender
    {
        public void Write(string aMessage)
        {
            Console.WriteLine(aMessage);
        }

        public string LogText { get { return string.Empty; } }
    }

    // Keeps the latest lines, at most aMaxSize characters; the oldest are dropped first.
    public class LogMemoryAppender : ILogAppender
    {
        private readonly object iLock = new object();
        private readonly StringBuilder iText = new StringBuilder();
        private readonly int iMaxSize;

        public LogMemoryAppender(int aMaxSize)
        {
            iMaxSize = aMaxSize;
        }

        public virtual void Write(string aMessage)
        {
            lock (iLock)
            {
                iText.AppendLine(aMessage);
                if (iText.Length > iMaxSize)
                {
                    iText.Remove(0, iText.Length - iMaxSize);
                }
            }
        }

        public string LogText
        {
            get
            {
                lock (iLock)
                {
                    return iText.ToString();
                }
            }
        }
    }

    // A memory log whose text is written to its file within a second of a change, or at once by Flush.
    public abstract class LogFileAppender : LogMemoryAppender
    {
        private readonly object iLock = new object();
        private readonly System.Threading.Timer iTimer;
        private bool iDirty;

        protected LogFileAppender(int aMaxSize) : base(aMaxSize)
        {
            // A file gone with its folder (the app's data removed) leaves the log in memory only.
            iTimer = new System.Threading.Timer(s => { try { Flush(); } catch (AggregateException) { } });
        }

        protected abstract IFile File { get; }

        public override void Write(string aMessage)
        {
            base.Write(aMessage);
            lock (iLock)
            {
                if (!iDirty)
                {
                    iDirty = true;
                    iTimer.Change(1000, System.Threading.Timeout.Infinite);
                }
            }
        }

        public void Flush()
        {
            lock (iLock)
            {
                if (iDirty)
                {
                    iDirty = false;
                    var text = LogText;
                    Task.Run(() => File.WriteAllTextAsync(text)).Wait();
                }
            }
        }
    }

    // One file in the local application storage (aFolder relative to it, empty for its root), at most
    // aMaxKiloBytes long; a new session carries on after the text already in the file.
    public class LogSingleFileAppender : LogFileAppender
    {
        private readonly IFile iFile;

        public LogSingleFileAppender(IFileSystem aFileSystem, string aFolder, string aFileName, int aMaxKiloBytes) : base(aMaxKiloBytes * 1024)
        {
            iFile = Task.Run(async () =>
            {
                var folder = await aFileSystem.CreateLocalApplicationStorage();
                if (!string.IsNullOrEmpty(aFolder))
                {
                    folder = await folder.CreateFolderAsync(aFolder, EFileSystemCollisionOption.OpenIfExists);
                }
                return await folder.CreateFileAsync(aFileName, EFileSystemCollisionOption.OpenIfExists);
            }).Result;
            var existing = Task.Run(() => iFile.ReadAllTextAsync()).Result;
            if (!string.IsNullOrEmpty(existing))
            {
                base.Write(existing.TrimEnd('\r', '\n'));
            }
        }

        protected override IFile File { get { return iFile; } }
    }
}
