using System;

namespace Tgex
{
    /// <summary>
    /// Reports errors of the tracking library to standard error.
    /// </summary>
    public static class ErrorHandler
    {
        public static void Report(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
