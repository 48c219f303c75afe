/*
 * Retries an operation that throws SystemException, making up to five calls with a 100 ms pause
 * between them and logging each failure except the last.
 */
using System;
using System.Threading;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Tools
{
    public static class ExecuteUntilSuccessTool
    {
        private const int MaxAttempts = 5;
        private const int AttemptTimeout = 100;

        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("ExecuteUntilSuccessTool");

        public static TResult Execute<TArgument, TResult>(Func<TArgument, TResult> func, TArgument argument, string operationName)
        {
            int attempt = 0;

            while (true)
            {
                try
                {
                    return func(argument);
                }
                catch (SystemException exception) when (++attempt < MaxAttempts)
                {
                    _logger.Warn(exception, $"{operationName} failed, attempt {attempt} of {MaxAttempts}");
                }

                Thread.Sleep(AttemptTimeout);
            }
        }
    }
}
