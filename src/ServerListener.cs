namespace DaldaVik
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Owns the listening socket, one accept thread and the list of live sessions, and forwards
    /// session events to its own subscribers.
    /// </summary>
    internal class ServerListener : IDisposable
    {
        // a number that is used internally to create unique IDs for sessions
        private int m_CurrClientUID = 1;
        private TcpListener m_SocketListener;
        private Thread m_Thread;
        /// <summary>
        /// Set means the accept thread may keep running; reset tells it to exit at its next check.
        /// </summary>
        private ManualResetEvent m_ExitFlag;
        private List<SSHSession> m_Sessions;
        /// <summary>
        /// Guards m_Sessions and m_CurrClientUID, which the accept thread and the session close
        /// handlers both touch.
        /// </summary>
        private object m_SessionLock;
        /// <summary>
        /// Sessions beyond this count are accepted and then closed at once, so with 20 live
        /// sessions the 21st caller is refused.
        /// </summary>
        private int m_MaxSocketSessions = 20;

        private Settings m_Settings;
        private Logger m_Logger = new Logger();

        // events implementation
        public delegate void SessionClosedHandler(SSHSession sender);
        public delegate void SessionStartedHandler(SSHSession sender);
        public delegate void SessionInfoChangedHandler(SSHSession sender);
        public event SessionStartedHandler SessionStarted;
        public event SessionClosedHandler SessionClosed;
        public event SessionInfoChangedHandler SessionInfoChanged;

        public ServerListener()
        {
            m_Sessions = new List<SSHSession>();
            m_SessionLock = new object();
            m_ExitFlag = new ManualResetEvent(false);
            m_Thread = null;
        }

        public Settings Settings
        {
            get { return m_Settings; }
            set { m_Settings = value; }
        }

        public Logger Logger
        {
            get { return m_Logger; }
            set { m_Logger = value; }
        }

        #region Helpers

        /// <summary>
        /// Any failure during shutdown is swallowed here so disposal never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // close the listener
                if (IsActive())
                    Stop();
            }
            catch (Exception)
            {
            }
        }

        private void CleanupThreadResources()
        {
            // no thread
            m_Thread = null;
            // close the waitable flag for the thread, and make a new one for the next Start
            m_ExitFlag.Close();
            m_ExitFlag = new ManualResetEvent(false);
        }

        #endregion

        /// <summary>
        /// Returns false rather than throwing when the listener is already active, no settings are
        /// assigned, or the socket or thread cannot be started.
        /// </summary>
        public bool Start()
        {
            bool retval = false;

            if (IsActive() == true)
            {
                // the listener is already running
                if (Utilities.VerboseLogging)
                    Logger.Log("Listener is already active");
                return retval;
            }
            if (m_Settings == null)
            {
                // no settings assigned
                if (Utilities.VerboseLogging)
                    Logger.Log("Settings object not assigned");
                return retval;
            }
            try
            {
                if (Utilities.VerboseLogging)
                    Logger.Log(string.Format("Opening a listening socket on {0}:{1}...", m_Settings.ServerHost, m_Settings.ServerPort));
                // open a listner socket on the server host, at the port specified in settings
                m_SocketListener = new TcpListener
                    (
                    IPAddress.Parse(m_Settings.ServerHost),
                    m_Settings.ServerPort
                    );
                m_SocketListener.Start();
                try
                {
                    if (Utilities.VerboseLogging)
                        Logger.Log("Listening socket opened. Starting the read thread.");
                    // create a new thread for the listener
                    m_Thread = new Thread(Listen);
                    m_Thread.Name = "SimpleSSHServerSvc_ListenerThread";

                    // allow the new thread to run
                    m_ExitFlag.Set();
                    try
                    {
                        m_Thread.Start();
                    }
                    catch (Exception)
                    {
                        // couldn't start the thread for some reason, signal the caller
                        // to release resources allocated so far and exit signalling failure
                        m_ExitFlag.Reset();
                        throw;
                    }
                    if (Utilities.VerboseLogging)
                        Logger.Log("Read thread activated");
                    // return success
                    retval = true;
                }
                catch (Exception)
                {
                    // The socket is already listening at this point, so it must be stopped before
                    // the failure is passed on.
                    if (m_SocketListener != null)
                        m_SocketListener.Stop();
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (Utilities.VerboseLogging)
                    Logger.Log("Failed to start the listener: " + ex.Message, true);
                // cleanup internal resources
                m_Thread = null;
            }
            return retval;
        }

        /// <summary>
        /// Each step runs even if an earlier one throws, and exceptions are logged, never rethrown.
        /// </summary>
        public void Stop()
        {
            // three steps are performed here, and they are performed under all conditions
            // - stop the listening thread
            // - close the listening socket
            // - close all sessions
            try
            {
                // signal the thread to exit if such exists
                if (m_Thread != null)
                {
                    if (Utilities.VerboseLogging)
                        Logger.Log("Sending a terminate signal to the read thread");
                    // reset the flag, which will cause the reading thread to exit gracefully
                    m_ExitFlag.Reset();
                }

                try
                {
                    if (Utilities.VerboseLogging)
                        Logger.Log("Shutting down the listening socket");
                    // close the listner socket
                    if (m_SocketListener != null)
                        m_SocketListener.Stop();
                    if (Utilities.VerboseLogging)
                        Logger.Log("Listening socket shut down");
                }
                finally
                {
                    if (Utilities.VerboseLogging)
                        Logger.Log("Closing all active sessions");
                    // close all sessions
                    CloseAllSessions();
                    if (Utilities.VerboseLogging)
                        Logger.Log("All sessions closed");
                }
            }
            catch (Exception e)
            {
                if (Utilities.VerboseLogging)
                    Logger.Log("Exception while stopping the listener: " + e.Message);
            }
            finally
            {
                m_Thread = null;
            }
        }

        public bool IsActive()
        {
            // the listener app is listening if
            // - the thread exists
            // - the thread is not ready to terminate (the flag is tested, not waited for)
            return (m_Thread != null) && m_ExitFlag.WaitOne(0);
        }

        /// <summary>
        /// Unsubscribing first keeps OnSessionClosed from removing this session from m_Sessions,
        /// which CloseAllSessions is looping over with a cached count.
        /// </summary>
        public void CloseSession(SSHSession session)
        {
            session.SessionClosed -= OnSessionClosed;
            try
            {
                session.CloseSession();
            }
            finally
            {
                // Dispose runs even when CloseSession throws.
                session.Dispose();
            }
        }

        public void CloseAllSessions()
        {
            lock (m_SessionLock)
            {
                // The count is read once. This holds only because CloseSession detaches the close
                // handler, so the list does not shrink during the loop.
                for (int i = 0, count = m_Sessions.Count; i < count; i++)
                    CloseSession(m_Sessions[i]);
                // The list is cleared only after every session has been closed.
                m_Sessions.Clear();
            }
        }

        /// <summary>
        /// Returns null when no connection is waiting or accepting fails, so the caller never
        /// blocks and can recheck the exit flag.
        /// </summary>
        Socket AcceptSocket()
        {
            Socket s = null;
            try
            {
                // Pending keeps AcceptSocket from blocking, because a blocked call would not see
                // the exit flag.
                if (m_SocketListener.Pending())
                    s = m_SocketListener.AcceptSocket();
            }
            catch (Exception e)
            {
                if (Utilities.VerboseLogging)
                    Logger.Log("Failed to accept incoming connection: " + e.Message, true);
                // ignore & retry
            }
            return s;
        }

        private void Listen()
        {
            Socket connSocket;
            SSHSession session;
            try
            {
                // main cycle, should we terminate?
                while (m_ExitFlag.WaitOne(800))
                {
                    // try to accept a new connection
                    connSocket = AcceptSocket();
                    if (connSocket != null)
                    {
                        if (Utilities.VerboseLogging)
                        {
                            // accepted a new incoming connection
                            Logger.Log("I am connected to " + ((IPEndPoint)connSocket.RemoteEndPoint).Address
                                        + " on port number " + ((IPEndPoint)connSocket.RemoteEndPoint).Port);
                            Logger.Log("My local IpAddress is :" + ((IPEndPoint)connSocket.LocalEndPoint).Address
                                        + " I am connected on port number " + ((IPEndPoint)connSocket.LocalEndPoint).Port);
                            Logger.Log("New connection has been accepted");
                        }
                        // wrap it with the session class
                        lock (m_SessionLock)
                        {
                            // The count check, the ID increment and the Add all happen under the
                            // same lock, so IDs stay unique and the limit holds.
                            if (m_Sessions.Count < m_MaxSocketSessions)
                            {
                                if (Utilities.VerboseLogging)
                                    Logger.Log("Creating an SSH session object for the accepted connection. Session ID: " + m_CurrClientUID.ToString());
                                // IDs start at 1 and rise by one for each accepted session.
                                // Refused connections do not use up an ID.
                                session = new SSHSession(connSocket, m_CurrClientUID++, m_Settings, m_Logger);
                                // Handlers are attached and the session is added to the list
                                // before Start. That way a session that closes while starting is
                                // still found and removed.
                                session.SessionClosed += OnSessionClosed;
                                session.SessionInfoChanged += OnSessionInfoChanged;
                                // add the session to the list
                                m_Sessions.Add(session);
                                // and start it
                                if (Utilities.VerboseLogging)
                                    Logger.Log("Done, starting the session");
                                session.Start();
                                // raise the event
                                SessionStarted(session);
                            }
                            else
                            {
                                if (Utilities.VerboseLogging)
                                    Logger.Log("The maximal number of connections exceeded, closing the accepted connection");
                                // unable to serve this connection, close it
                                try
                                {
                                    // Shutdown can throw if the peer has already gone, so both
                                    // calls sit in a try block that ignores errors.
                                    connSocket.Shutdown(SocketShutdown.Both);
                                    connSocket.Close();
                                }
                                catch (Exception)
                                {
                                    // ignore
                                }
                            }
                        }
                    }
                    else
                    {
                        // don't consume too much CPU
                        Thread.Sleep(500);
                    }
                }
            }
            finally
            {
                // cleanup thread resources
                CleanupThreadResources();
            }
        }

        // Event handlers
        private void OnSessionClosed(SSHSession sender)
        {
            Logger.Log("Session " + sender.ID.ToString() + " closed");

            // exclude it from the list first
            lock (m_SessionLock)
            {
                // A session already removed, for example by CloseAllSessions, makes this a no-op.
                if (m_Sessions.IndexOf(sender) >= 0)
                    m_Sessions.Remove(sender);
            }
            // raise the event, if assigned
            if (SessionClosed != null)
                SessionClosed(sender);
            // unsubscribe
            sender.SessionClosed -= OnSessionClosed;
            // Detaching here means a session that reports closure more than once is handled only
            // once.
            sender.SessionInfoChanged -= OnSessionInfoChanged;
        }

        private void OnSessionInfoChanged(SSHSession sender)
        {
            SessionInfoChanged(sender);
        }
    }
}
