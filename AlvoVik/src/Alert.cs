using System;

using Microsoft.WindowsMobile.Status;
using System.Windows.Forms;
using System.Collections;

namespace AlvoVik
{
    /// <summary>
    /// This module is used to process alerts. 
    /// When the module receives notifications the alert will be presented for the user to see. 
    /// A threaded queue of alerts is kept so that we don't overwhelm the user. 
    /// <p>
    /// Alerts should only be used to present asynchronous alerts to the user. 
    /// </p>
    /// </summary>
    public class Alert : Module
    {
        public const string name = "alert";
        public override string moduleName { get { return name; } }

        public void created(Hashtable item)
        {
            set(item);
        }

        public void updated(Hashtable item)
        {
            set(item);
        }

        public void destroyed(Hashtable item)
        { }

        /// <summary>
        /// Filled by set and emptied by get from different threads, so every access locks SyncRoot.
        /// It stays null until Initialize, and set, get and Count need it to be non-null.
        /// </summary>
        Queue alerts;

        /// <summary>
        /// This hides Module.Initialize instead of overriding it, so a call through a Module
        /// reference runs the base version and leaves the queue null.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // A second call returns false and keeps the existing queue and any alerts already
                // in it.
                if (initialized)
                    return false;
                Logger.Log("Alert.Initialize", Logger.DebugLevel.Info);
                alerts = new Queue();
                initialized = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override void Close()
        {
            // initialized is left true, so Initialize will not make a new queue after Close.
            alerts = null;
        }
        
        /// <summary>
        /// Queue up this alert for processing by the background thread. 
        /// The actual alert will be completed in Alert.Do by the background thread.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public Result set(Hashtable item)
        {
            try
            {
                lock (alerts.SyncRoot)
                {
                    alerts.Enqueue(item);
                }
                // The signal is set outside the lock and after the enqueue, so a woken reader
                // always finds the item.
                Signal.newAlert.Set();
                return new Result(true);
            }
            catch (Exception exception)
            {
                Logger.Log("Alert.set exception", exception);
            }
            return new Result(false);
        }

        public Result get(Hashtable itemIn)
        {
            Hashtable item = null;
            lock (alerts.SyncRoot)
            {
                // An empty queue yields a failed Result instead of an exception.
                if (alerts.Count > 0)
                {
                    item = (Hashtable)alerts.Dequeue();
                }
            }
            if (item == null)
                return new Result(false);

            return new Result(item);
        }

        public int Count()
        {
            int count = -1;
            lock (alerts.SyncRoot)
            {
                count = alerts.Count;
            }
            return count;
        }
    }
}
