/*
 * Logging contract used across setup: info, warning and error levels, each taking text or an
 * exception with optional text, plus an awaitable error call.
 */
using System;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Diagnostic
{
    public interface ISetupLogger
    {
        void Info(string message);

        void Info(Exception exception, string message = null);

        void Warn(string message);

        void Warn(Exception exception, string message = null);

        void Error(string header);

        void Error(Exception exception, string header = null);

        Task ErrorAsync(string header);
    }
}
