/*
 * Each logger from GetLogger writes through its provider's Write, which appends one line to the
 * day's file while holding a lock on the provider, so lines from different threads do not
 * interleave.
 */
using System;
using System.IO;

namespace Calabash.Common
{
    /// <summary>
    /// Named loggers, all writing to one file a day in ApplicationDataPath/logs.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class LoggerProvider : ILoggerProvider
    {
        private readonly string folder;

        public LoggerProvider(IAppConfigure appConfigure)
        {
            folder = Path.Combine(appConfigure.ApplicationDataPath, "logs");
            // CreateDirectory does nothing when the folder already exists, so the constructor can
            // run on every start.
            Directory.CreateDirectory(folder);
        }

        public ILogger GetLogger(string name)
        {
            return new Logger(this, name);
        }

        private void Write(string name, string level, string message)
        {
            var now = DateTime.Now;
            lock (this)
            {
                // The file name comes from the local time of each call, so a line written just
                // after midnight goes into the new day's file; a line reads like 14:03:07.125 WARN
                // [ComponentManger] text.
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"),
                    $"{now:HH:mm:ss.fff} {level} [{name}] {message}{Environment.NewLine}");
            }
        }

        private class Logger : ILogger
        {
            private readonly LoggerProvider provider;
            private readonly string name;

            internal Logger(LoggerProvider provider, string name)
            {
                this.provider = provider;
                this.name = name;
            }

            public void Debug(string message) => provider.Write(name, "DEBUG", message);

            public void Warn(string message) => provider.Write(name, "WARN", message);

            public void Error(string message) => provider.Write(name, "ERROR", message);
        }
    }
}
