/*
 * Keeps one lasting TCP connection to a notification server on a background thread. The process
 * loop sends heartbeats, waits for acks, looks for stalled input and reconnects after delays taken
 * from a shared Retry. Incoming data arrives through a chain of asynchronous reads in
 * AsyncReadCallBack, which clears the ack flag or passes the text to the handler. Any code that
 * sees trouble calls reset, which sets resetSocket and wakes the loop through
 * Signal.signalSocketAwake; the loop then disconnects and reconnects. SetConnectionParameters must
 * be called before start, and Signal.Initialize must already have run, because the loop waits on
 * that event without a null check.
 */
using System;
using System.Text;

using System.Threading;
using System.Net.Sockets;

namespace AlvoVik
{
    class NotificationThread
    {
        /// <summary>
        /// Locker is static, so DNS lookup and connection setup run one at a time across all
        /// instances. hostInfo is also static and keeps the last good lookup as a fallback for when
        /// a later DNS query throws.
        /// </summary>
        static object Locker = new object();
        static System.Net.IPHostEntry hostInfo = null;

        /// <summary>
        /// Milliseconds the loop sleeps after a heartbeat before it treats a missing ack as a dead
        /// connection. It is also the upper bound of the random jitter added to each wait.
        /// </summary>
        private const int WaitForAckTimeout = 10000;

        private bool stayConnected = false;
        /// <summary>
        /// Turning the connection on puts the retry delay back to its start, so the next attempt is
        /// not held back by earlier failures. Any change then calls reset to wake the loop. That
        /// reset grows the delay one step again if no reset was already pending.
        /// </summary>
        public bool StayConnected
        {
            get { return stayConnected; }
            set
            {
                stayConnected = value;
                if (value && retry!=null)
                {
                    retry.Succeeded();
                }
                reset();
            }
        }

        System.Threading.Thread thread;

        private bool done;

        private string serverurl;

        private int serverPort;

        private string parameter;

        /// <summary>
        /// 5 minutes minus the 10 second ack wait is 290000 ms, so the ack wait plus this interval
        /// makes a cycle of about five minutes before jitter.
        /// </summary>
        private int intervalStart = 5 * 60 * 1000 - WaitForAckTimeout;
        private int interval = 5*60*1000-WaitForAckTimeout;

        private NotificationHandlerDelegate notificationhandler;

        /// <summary>
        /// Named mutex created in start to find out whether another instance already holds it.
        /// </summary>
        private OpenNETCF.Threading.MutexEx singleton;

        private Socket socket;

        /// <summary>
        /// Set by heartbeat, cleared by AsyncReadCallBack on the receive side when an ack arrives,
        /// and read by the loop after the ack timeout.
        /// </summary>
        bool WaitingForAck = false;

        public NotificationThread(NotificationHandlerDelegate notificationhandler)
        {
            this.notificationhandler = notificationhandler;
            this.socket = null;
        }

        public void SetConnectionParameters(string serverUrl, int serverPort, string connectionString)
        {
            this.serverurl = serverUrl;
            this.serverPort = serverPort;
            this.parameter = connectionString;
        }

        /// <summary>
        /// If the object is collected without stop having been called, stop sets done, wakes the
        /// loop and closes the socket.
        /// </summary>
        ~NotificationThread()
        {
            stop();
        }

        public void start()
        {
            try
            {
                bool createdNew;
                // If the named mutex already existed, the application state is closed and no
                // thread starts. If creating the mutex throws, the exception is ignored and the
                // thread starts anyway.
                this.singleton = new OpenNETCF.Threading.MutexEx(true, "PrilevioNotificationThread", out createdNew);
                if (!createdNew)
                {
                    AlvoVik.State.Close();
                    Logger.Log("NotificationThread mutex failure");
                    return;
                }
            }
            catch (Exception)
            {
            }

            // done is cleared before the thread starts, so an earlier stop does not end the new
            // loop at once.
            done = false;
            thread = new Thread(new ThreadStart(this.process));
            thread.Start();
        }

        /// <summary>
        /// Sets done and wakes the loop out of its wait. It then gives the loop two seconds to
        /// leave before closing the socket.
        /// </summary>
        public void stop()
        {
            done = true;
            try
            {
                if (Signal.signalSocketAwake != null)
                    Signal.signalSocketAwake.Set();
                Thread.Sleep(2000);
                this.disconnect();
            }
            catch (System.Exception e)
            {
                Logger.Log("NotificationThread.stop exception: ",e);
            }
        }

        /// <summary>
        /// Returns false when socket is null, because the NullReferenceException is caught.
        /// </summary>
        public bool connected()
        {
            try
            {
                return this.socket.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requests a fixed page over HTTP to test whether the network works at all. connect uses
        /// the answer to decide whether a failed socket connect is worth one more try. Any
        /// exception, including the one GetResponse throws for an error status, yields false.
        /// </summary>
        private bool tryHttp()
        {
            try
            {
                Logger.Log("NT.tryHttp");
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create("http://prilevio.example/robots.txt");
                request.Method = "GET";
                request.UserAgent = AlvoVik.State.userAgent;
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                if (response == null)
                {
                    return false;
                }
                System.Net.HttpStatusCode status = response.StatusCode;
                response.Close();
                if (status == System.Net.HttpStatusCode.OK)
                {
                    Logger.Log("NT.tryHttp OK");
                    return true;
                }
                else
                {
                    Logger.Log("NT.tryHttp NOT OK");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Log("NotificationThread.tryHttp", e);
            }
            return false;
        }

        /// <summary>
        /// Static and created by process, so it is null until the loop starts; StayConnected and
        /// reset check for null before using it.
        /// </summary>
        static AlvoVik.Communications.Retry retry = null;

        /// <summary>
        /// Resolves the host, connects, sends the connection parameter as ASCII, then starts the
        /// asynchronous read chain and marks the push server connected. Any exception is logged and
        /// gives false.
        /// </summary>
        private bool connect()
        {
            try
            {
                // After stop, a loop that wakes from one of its sleeps does not connect again.
                if (!StayConnected || done)
                {
                    return false;
                }

                lock (Locker)
                {
                    try
                    {
                        // Only the first address of the lookup is used. If the lookup throws, the
                        // result cached by any earlier call is reused, and with no cache the
                        // attempt ends.
                        hostInfo = System.Net.Dns.GetHostByName(this.serverurl);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("NotificationThread.DNS Exception", e);
                        if (hostInfo == null)
                        {
                            return false;
                        }
                        Logger.Log("Using cached DNS info");
                    }
                    this.socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    System.Net.IPEndPoint ep = new System.Net.IPEndPoint(hostInfo.AddressList[0], serverPort);

                    try
                    {
                        socket.Connect(ep);
                    }
                    catch (Exception)
                    {
                        // If the direct connect fails but the HTTP request succeeds, the network
                        // is taken to be up and the connect is tried once more. Otherwise the
                        // thrown exception reaches the outer catch and connect returns false.
                        if (tryHttp())
                        {
                            socket.Connect(ep);
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                    Logger.Log("Socket connected with heartbeat of " + (HeartbeatInterval / 1000).ToString() + " seconds.");
                    // parameter comes from SetConnectionParameters; if it is null, GetBytes throws
                    // and connect returns false.
                    byte[] b = Encoding.ASCII.GetBytes(parameter);
                    Logger.Log("NotificationThread.sending with parameter: " + parameter);
                    socket.Send(b);
                    State state = new State();
                    // One 8192-byte buffer is reused for every read in the chain. Each read is
                    // decoded on its own, so a message split across two reads reaches the handler
                    // in two pieces.
                    state.data = new byte[8192];
                    state.socket = this.socket;
                    this.socket.BeginReceive(state.data, 0, state.data.Length, 0, new System.AsyncCallback(AsyncReadCallBack), state);
                    AlvoVik.State.PushServerConnected = true;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log("NotificationThread.connect exception", e);
            }
            return false;
        }

        /// <summary>
        /// Shutdown and Close are tried separately, so a failed shutdown still closes the socket.
        /// socket is set to null in every case, which the loop's reconnect test relies on.
        /// </summary>
        private void disconnect()
        {
            try
            {
                if (socket != null)
                {
                    try
                    {
                        Logger.Log("NotificationThread.disconnect requesting socket shutdown");
                        socket.Shutdown(SocketShutdown.Both);
                        Logger.Log("NotificationThread.disconnect socket shutdown successful");
                    }
                    catch (Exception shutdownException)
                    {
                        Logger.Log("NotificationThread.disconnect shutdown exception: ", shutdownException);
                    }
                    try
                    {
                        Logger.Log("NotificationThread.disconnect requesting socket close");
                        socket.Close();
                        Logger.Log("NotificationThread.disconnect socket close successful");
                    }
                    catch (Exception closeException)
                    {
                        Logger.Log("NotificationThread.disconnect close exception: ", closeException);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("NotificationThread.disconnect exception: ", e);
            }
            finally
            {
                socket = null;
            }
        }

        /// <summary>
        /// Set by reset when the connection must be rebuilt and cleared only after a successful
        /// connect in process. While it is set, the loop skips heartbeats and disconnects.
        /// </summary>
        bool resetSocket = false;

        /// <summary>
        /// Milliseconds the loop waits between cycles. Setting a different value calls reset, so
        /// the connection is rebuilt.
        /// </summary>
        public int HeartbeatInterval
        {
            get { return interval; }
            set 
            {
                if (value != interval)
                {
                    this.interval = value;
                    this.reset();
                }
            }
        }

        /// <summary>
        /// WaitingForAck is set before sending, so an ack that comes back at once is not
        /// overwritten afterwards. A null socket or a throwing send gives false, and the loop then
        /// calls reset.
        /// </summary>
        private bool heartbeat()
        {
            try
            {
                if (socket != null)
                {
                    Logger.Log("NotificationThread.heartbeat sending heartbeat");
                    WaitingForAck = true;
                    socket.Send(Encoding.ASCII.GetBytes("<alive/>\n"));
                    Logger.Log("NotificationThread.heartbeat sent heartbeat");
                    return true;
                }
                else
                {
                    Logger.Log("NotificationThread.heartbeat socket is null.", Logger.DebugLevel.Error);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Log("heartbeat exception", e);
            }
            return false;
        }

        /// <summary>
        /// Sends only while the socket reports connected. A null socket or a failed send ends in
        /// the catch and calls reset.
        /// </summary>
        private void send(string message)
        {
            try
            {
                if (socket.Connected)
                {
                    socket.Send(Encoding.ASCII.GetBytes(message.ToCharArray()));
                }
            }
            catch (Exception e)
            {
                Logger.Log("NotificationThread.send exception: ", e);
                this.reset();
            }
        }

        /// <summary>
        /// Runs when an asynchronous read completes, not on the loop thread. Each read with data
        /// starts the next read with the same state, so the chain goes on until a read returns zero
        /// bytes or throws; both cases call reset.
        /// </summary>
        private void AsyncReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                State state = (State)asyncResult.AsyncState;
                Socket socket = state.socket;
                byte[] b = Encoding.ASCII.GetBytes("");
                socket.Send(b);
                // EndReceive returns 0 when the peer has closed the connection in an orderly way.
                int received = socket.EndReceive(asyncResult);
                if (received > 0)
                {
                    string s = Encoding.ASCII.GetString(state.data, 0, received);
                    // An ack may arrive with or without a trailing NUL; anything else goes to the
                    // handler, and an ack merged with other data in one read still counts.
                    if (s == "<ack/>\0" || s == "<ack/>")
                    {
                        WaitingForAck = false;
                        Logger.Log("NT Received ack");
                    }
                    else
                    {
                        if (s.IndexOf("<ack/>") != -1)
                            WaitingForAck = false;
                        try
                        {
                            notificationhandler.Invoke(s);
                        }
                        catch (Exception e)
                        {
                            Logger.Log("Exception calling notification handler", e);
                        }
                    }

                    // Starts the next read on the socket held in state, not on the field, which
                    // may by now hold a newer socket.
                    socket.BeginReceive(state.data, 0, state.data.Length, 0, new System.AsyncCallback(AsyncReadCallBack), state);
                }
                else
                {
                    Logger.Log("NotificationThread.AsyncReadCallBack socket returned 0 bytes", Logger.DebugLevel.Error);
                    this.reset();
                }

            }
            catch (SocketException e)
            {
                Logger.Log("AsyncReadCallBack Socket Exception: ", e);
                this.reset();
            }
            catch (ObjectDisposedException e)
            {
                Logger.Log("AsyncReadCallBack Object Disposed Exception: ", e);
                this.reset();
            }
            catch (Exception e)
            {
                Logger.Log("AsyncReadCallBack Object Disposed Exception: ", e);
                this.reset();
            }
        }

        /// <summary>
        /// The delay grows only on the first reset of a pending cycle, so several sources reporting
        /// the same broken connection raise it by just one step. The socket is not closed here;
        /// process does that on its next pass.
        /// </summary>
        public void reset()
        {
            Logger.Log("NotificationThread.reset set reset flag and signaled thread");
            if (retry != null && !resetSocket)
            {
                retry.Failed();
            }
            this.resetSocket = true;
            // awaken the process so it can reset itself
            if (Signal.signalSocketAwake != null)
                Signal.signalSocketAwake.Set();
        }

        /// <summary>
        /// Each pass does four things. If connected with no reset pending, it sends a heartbeat,
        /// sleeps for the ack timeout and checks for stalled input. It then closes the socket if a
        /// reset is pending, and reconnects when no connected socket exists, keeping to the retry
        /// delay. Last it waits for the interval plus jitter, or until signaled.
        /// </summary>
        private void process()
        {
            try
            {
                // Reconnect delays start at 5 seconds and grow to at most 300 seconds.
                retry = new AlvoVik.Communications.Retry(5, 300);

                int lastSample = -1;
                // Tick zero lies far in the past, so the first connection attempt does not wait.
                DateTime lastConnectionAttempt = new DateTime(0);
                while (!AlvoVik.State.exitApplication && !done)
                {
                    try
                    {
                        if (StayConnected  && !resetSocket)
                        {
                            if (!heartbeat())
                            {
                                reset();
                            }
                            else
                            {
                                Thread.Sleep(WaitForAckTimeout);
                                if (WaitingForAck == true)
                                {
                                    Logger.Log("NT did not get ack before timeout", Logger.DebugLevel.Error);
                                    WaitingForAck = false;
                                    reset();
                                }
                            }
                            try
                            {
                                if (socket != null)
                                {
                                    // The same nonzero count of pending bytes on two checks in a
                                    // row is taken as a stalled read chain. For example, 12 bytes
                                    // pending now and 12 on the last pass calls reset. lastSample
                                    // keeps the count from one pass to the next.
                                    if (socket.Available > 0 && socket.Available == lastSample)
                                    {
                                        reset();
                                        Logger.Log("Socket appears broken: resetting");
                                        Statistics.Increment("broken-sockets");
                                    }
                                    else
                                    {
                                        lastSample = socket.Available;
                                    }
                                }
                            }
                            catch (SocketException e)
                            {
                                Logger.Log("NotificationThread.Process socket exception ", e);
                                this.reset();
                            }
                            catch (Exception e)
                            {
                                Logger.Log("NotificationThread.process exception", e);
                                this.reset();
                            }
                        }

                        try
                        {
                            if (resetSocket == true && socket!=null)
                            {
                                Logger.Log("NotificationThread.Process:  about to close socket");
                                this.disconnect();
                                Logger.Log("NotificationThread.Process:  closed socket.");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log("NotificationThread.process exception while trying to reset socket", e);
                        }
                        if (StayConnected)
                        {
                            if (socket == null || !socket.Connected)
                            {
                                TimeSpan diff = DateTime.UtcNow - lastConnectionAttempt;
                                // Waits only the rest of the delay since the last attempt: with
                                // retry.current at 20 and 8 seconds gone, it sleeps 12 seconds.
                                // Waits of over 10 seconds mark the push server as disconnected
                                // first.
                                if (diff.TotalSeconds < retry.current)
                                {
                                    int dsleep = retry.current - (int)(diff.TotalSeconds);
                                    if (dsleep > 0)
                                    {
                                        if (dsleep > 10)
                                        {
                                            AlvoVik.State.PushServerConnected = false;
                                        }
                                        Logger.Log("NotificationThread sleeping " + dsleep.ToString() + "seconds before reconnection attempt");
                                        Thread.Sleep(dsleep*1000);
                                    }
                                }
                                lastConnectionAttempt = DateTime.UtcNow;
                                if (connect())
                                {
                                    this.resetSocket = false;
                                    // Clears any pending wake-up, so the loop waits a full
                                    // interval before its first heartbeat unless something signals
                                    // again.
                                    Signal.signalSocketAwake.Reset();
                                    retry.Succeeded();
                                }
                                else
                                {
                                    // Keeps the reset pending and sets the event, so the next
                                    // WaitOne returns at once and the loop comes straight back to
                                    // the delay sleep. Each failed attempt grows the delay.
                                    resetSocket = true;
                                    Signal.signalSocketAwake.Set();
                                    retry.Failed();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log("NotificationThread.process loop exception", e);
                    }
                    if (StayConnected)
                    {
                        // Jitter of 0 to just under 10 seconds spreads out the heartbeats. When
                        // StayConnected is off, the loop blocks until signaled, for example by the
                        // setter or by stop.
                        Random r = new Random();

                        int jitter = r.Next(0, WaitForAckTimeout);

                        Signal.signalSocketAwake.WaitOne(this.HeartbeatInterval + jitter, false);
                    }
                    else
                        Signal.signalSocketAwake.WaitOne();
                }
                // Once the application exits or done is set, stop closes the socket.
                this.stop();
            }
            catch (Exception e)
            {
                Logger.Log("NotificationThread.process general exception", e);
            }
        }

        /// <summary>
        /// Carries the buffer and the socket through the read chain, so each callback uses the
        /// socket its read was started on.
        /// </summary>
        private class State
        {
            internal byte[] data;
            internal Socket socket;
        }
    }
}
