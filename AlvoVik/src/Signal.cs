/*
 * Holds static events that let threads wake each other. Initialize creates them, and Close sets
 * each one to release any waiting thread, then closes it and sets it to null. Each step of Close
 * has its own try block, so a null or already closed event does not stop the others from being
 * released.
 */
using System;

using System.Threading;

using OpenNETCF.Threading;

namespace AlvoVik
{
    public class Signal
    {
        // signaled when new incoming message is received
        public static AutoResetEvent newAlert;

        /// signaled when new message goes out that requires updated notification
        public static AutoResetEvent eventCheckConnection;

        /// signaled when new REST interaction should be dispatched
        public static AutoResetEvent restDispatcher;

        // signaled when second instance notices new sms event
        public static OpenNETCF.Threading.EventWaitHandle newSMSArrived;

        // signaled when socket is able to accept new data.
        public static OpenNETCF.Threading.EventWaitHandle signalSocketAwake;

        /// <summary>
        /// Returns false if creating any event throws. Events created before the failure stay
        /// assigned.
        /// </summary>
        public static bool Initialize()
        {
            try
            {
                Logger.Log("Signal.Initialize");
                newAlert = new AutoResetEvent(false);
                eventCheckConnection = new AutoResetEvent(false);
                restDispatcher = new AutoResetEvent(false);
                // Starts signaled and resets itself, so the first wait returns at once and each
                // Set releases one waiter.
                signalSocketAwake = new OpenNETCF.Threading.EventWaitHandle(true, OpenNETCF.Threading.EventResetMode.AutoReset);
                // The only named event here, so another process can open and set the same event.
                // The other four are unnamed and belong to this process alone.
                newSMSArrived = new OpenNETCF.Threading.EventWaitHandle(false, OpenNETCF.Threading.EventResetMode.AutoReset, "PrilevioNewSMS");
            }
            catch (Exception e)
            {
                Logger.Log("Signal.Initialize failure", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each event is set before it is closed, so threads blocked on it wake up instead of
        /// waiting on a handle that is being closed.
        /// </summary>
        public static void Close()
        {
            try
            {
                newAlert.Set();
            }
            catch (Exception) { }

            try
            {
                newAlert.Close();
                newAlert = null;
            }
            catch (Exception) { }
            
            try
            {
                eventCheckConnection.Set();
            }
            catch (Exception) { }

            try
            {
                eventCheckConnection.Close();
                eventCheckConnection = null;
            }
            catch (Exception) { }

            try
            {
                restDispatcher.Set();
            }
            catch (Exception) { }

            try
            {
                restDispatcher.Close();
                restDispatcher = null;
            }
            catch (Exception) { }

            try
            {
                signalSocketAwake.Set();
            }
            catch (Exception) { }
            try
            {
                signalSocketAwake.Close();
                signalSocketAwake = null;
            }
            catch (Exception) { }

            try
            {
                newSMSArrived.Set();
            }
            catch (Exception) { }
            try
            {
                newSMSArrived.Close();
                newSMSArrived = null;
            }
            catch (Exception) { }
        }
    }
}
