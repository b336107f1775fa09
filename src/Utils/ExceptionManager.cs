using System;
using static Step.Model.Constants;

namespace Step.Utils
{
    public static class ExceptionManager
    {
        /// <summary>
        /// Writes the error as one line to standard error. The server has no user interface, so a
        /// notified error is written the same way.
        /// </summary>
        public static void ManageError(ERROR_LEVEL level, string message, bool notifyUser)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }
}
