/*
 * Contracts for the application object, for a startup controller that shows messages and progress
 * or aborts with an error, and for the component manager that starts and stops components.
 */
namespace Calabash.Common
{
    public interface ICalabashApplication
    {
        ICalabashServiceProvider ServiceProvider { get; }
        int Run();
        void Shutdown(int exitCode);
    }

    public interface IStartupController
    {
        void Abort(string error_msg, string title);
        void Message(string msg);
        void Process(int value);
    }

    public interface IComponentManger
    {
        /// <summary>(total, completed)</summary>
        event System.Action<int, int> OnProgress;
        event System.Action<string> OnMessage;
        void Initialize();
        void ShutDown();
    }
}
