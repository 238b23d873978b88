namespace DaldaVik
{
    using System;

    /// <summary>
    /// Writes one time-stamped line for each message, errors to standard error.
    /// </summary>
    internal class Logger
    {
        public void Log(string message)
        {
            Log(message, false);
        }

        public void Log(string message, bool isError)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            if (isError)
                Console.Error.WriteLine(line);
            else
                Console.WriteLine(line);
        }
    }
}
