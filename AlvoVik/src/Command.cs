using System;
using System.Collections;
using System.Reflection;

namespace AlvoVik
{
    /// <summary>
    /// Owns the push channel (NotificationThread) and dispatches the packages it receives to the
    /// module methods they name.
    /// </summary>
    public static class Command
    {
        static NotificationThread thread = new NotificationThread(new NotificationHandlerDelegate(Process));
        static bool started = false;

        /// <summary>
        /// Connects the push channel once signed in and allowed to connect, otherwise drops it. The
        /// server finds the session from the session id and a newline sent first.
        /// </summary>
        public static void Update()
        {
            if (State.Authenticated && Decider.OkToConnect())
            {
                if (!thread.StayConnected)
                {
                    thread.SetConnectionParameters(Configuration.PushHost, Configuration.PushPort, Action.sessionId + "\n");
                    thread.StayConnected = true;
                }
                if (!started)
                {
                    started = true;
                    thread.start();
                }
            }
            else if (thread.StayConnected)
            {
                thread.StayConnected = false;
            }
        }

        public static bool Connected()
        {
            return thread.connected();
        }

        public static void Disconnect()
        {
            thread.StayConnected = false;
        }

        public static void Reset()
        {
            thread.reset();
        }

        public static void Close()
        {
            thread.stop();
        }

        public static int HeartbeatInterval
        {
            get { return thread.HeartbeatInterval; }
            set { thread.HeartbeatInterval = value; }
        }

        /// <summary>
        /// Handles what the push server sent: one or more &lt;package&gt; elements (an ack read in the
        /// same chunk is skipped).
        /// </summary>
        public static string Process(string package)
        {
            try
            {
                Hashtable packages = Hash.FromXml("<packages>" + package.Replace("\0", "") + "</packages>");
                Process(Hash.MakeArray((Hashtable)packages["packages"]));
            }
            catch (Exception e)
            {
                Logger.Log("Command.Process " + package, e);
            }
            return null;
        }

        /// <summary>
        /// Each item is {module, method, parameters}; the method of that module object (the Logger
        /// for "logger") is called with each parameter table, or once with none if it takes none.
        /// </summary>
        public static void Process(ArrayList items)
        {
            foreach (Hashtable item in items)
            {
                try
                {
                    string module = item[Action.keyModule].ToString();
                    string method = item[Action.keyMethod].ToString();
                    Logger.Log("Command.Process " + module + "." + method);
                    if (module == "post")
                    {
                        // A status the user posted elsewhere: Home reads the newest post.
                        State.RemoteUserUpdated.Trigger();
                        continue;
                    }
                    object target = module.ToLower() == Logger.name ? State.logger : State.GetModuleObject(module);
                    MethodInfo info = target.GetType().GetMethod(method, new Type[] { typeof(Hashtable) });
                    if (info == null)
                        target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(target, null);
                    else if (item[Action.keyParameters] is Hashtable)
                        foreach (Hashtable parameter in Hash.MakeArray((Hashtable)item[Action.keyParameters]))
                            info.Invoke(target, new object[] { parameter });
                }
                catch (Exception e)
                {
                    Logger.Log("Command.Process", e);
                }
            }
        }
    }
}
