/*
 * Contracts for reporting progress: start named, disposable tasks, write log lines, and show
 * errors or warnings with details.
 */
using System;

namespace psadumpagent
{
    public interface ITask : IDisposable
    {
        void addLog(string name);
    }

    public interface ITaskProgress
    {
        ITask startTask(string name);
        void addLog(string name);

        void showError(string message, string details);
        void showWarning(string message, string details);
    }
}
