namespace DaldaVik
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// The start: loads the settings, runs the listener until Ctrl+C, then stops it.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            Logger logger = new Logger();
            Settings settings;
            try
            {
                // The first argument names the settings file; with none, settings.xml beside the
                // executable is used.
                settings = Settings.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.xml"));
            }
            catch (Exception e)
            {
                logger.Log("Cannot load the settings: " + e.Message, true);
                return 1;
            }
            // Set before the listener is built, so its start messages already follow the setting.
            Utilities.VerboseLogging = settings.VerboseLogging;

            ServerListener listener = new ServerListener();
            listener.Settings = settings;
            listener.Logger = logger;
            // the listener raises both events with no null check
            listener.SessionStarted += (session) => logger.Log("Session " + session.ID + " started");
            listener.SessionInfoChanged += (session) => logger.Log("Session " + session.ID + ": user " + session.UserName + " logged in");
            // Start returns false without throwing, so the exit code 1 is the only sign of
            // failure.
            if (!listener.Start())
            {
                logger.Log(string.Format("Cannot listen on {0}:{1}", settings.ServerHost, settings.ServerPort), true);
                return 1;
            }
            logger.Log(string.Format("Listening on {0}:{1}, Ctrl+C stops", settings.ServerHost, settings.ServerPort));

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive after Ctrl+C, so Main goes on to Stop the
                // listener instead of ending at once.
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            listener.Stop();
            logger.Log("Stopped");
            return 0;
        }
    }
}
