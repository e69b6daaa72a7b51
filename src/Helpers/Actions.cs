using System;
using System.Threading.Tasks;
using Serilog;

namespace Flasher.Helpers
{
    public static class Actions
    {
        /// <summary>
        /// Runs the action; an exception is logged as a warning instead of thrown.
        /// </summary>
        public static void LogOnError(ILogger logger, Action action, string message)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                logger.Warning(e, message);
            }
        }

        /// <summary>
        /// Calls until a non-null result, waiting delay ms between attempts; null after the last
        /// attempt, whose exception is rethrown.
        /// </summary>
        public static async Task<T?> RetryAsync<T>(ILogger logger, Func<Task<T?>> action, int attempts, int delay) where T : class
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    T? result = await action();
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception e) when (attempt < attempts)
                {
                    logger.Warning(e, "Attempt {Attempt}/{Attempts} failed", attempt, attempts);
                }

                if (attempt < attempts)
                {
                    await Task.Delay(delay);
                }
            }

            return null;
        }
    }
}
