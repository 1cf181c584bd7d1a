/*
 * Named loggers at three levels; the provider hands out a logger for a name.
 */
namespace Calabash.Common
{
    public interface ILogger
    {
        void Debug(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface ILoggerProvider
    {
        ILogger GetLogger(string name);
    }
}
