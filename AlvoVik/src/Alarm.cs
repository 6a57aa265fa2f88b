/*
 * Reads and writes the device alarm through WAP provisioning documents passed to
 * Utility.Provision, and reports the alarm state to the server as a "create" action. created
 * merges the incoming item over the state that get reads, then provisions AlarmOn and AlarmTime as
 * two separate documents. The applying flag is set only around that inner get call, and get checks
 * it so that reading during an apply sends nothing to the server. Initialize wires three
 * RegistryState watchers on the clock key to one handler, and runs once per instance. updated goes
 * straight to created.
 */
using System;
using System.Collections;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.Status;
using Action = AlvoVik.Action;

namespace AlvoVik
{
    public class Alarm : Module
    {
        /// <summary>
        /// Declared with new, so it hides the base class member of the same name; moduleName and
        /// the action built in get both use this value.
        /// </summary>
        public new const string name = "alarm";
        /// <summary>
        /// Watch AlarmDays, AlarmFlags and AlarmTime under the same clock registry key; they are
        /// created and subscribed in Initialize.
        /// </summary>
        private RegistryState stateDays, stateFlags, stateTime;
        /// <summary>
        /// True only while created calls get, so get builds its result but skips OnAction.
        /// </summary>
        private bool applying = false;

        public override string moduleName { get { return Alarm.name; } }

        public void Reconcile()
        {
            if (!enabled)
            {
                return;
            }
            
        }

        /// <summary>
        /// An update takes the same merge-and-provision path as a create.
        /// </summary>
        public void updated(Hashtable item)
        {
            created(item);
        }

        public void destroyed(Hashtable item)
        {
        }

        public override bool Initialize()
        {
            try
            {
                // A repeated call returns false, the same value a failed initialization returns.
                if (initialized) { return false; }
                Logger.Log("Alarm.Initialize", Logger.DebugLevel.Info);
                stateDays = new RegistryState(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Clock\0", "AlarmDays");
                stateFlags = new RegistryState(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Clock\0", "AlarmFlags");
                stateTime = new RegistryState(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Clock\0", "AlarmTime");
                // All three registry values share one handler, so a change to any of them reaches
                // the same code.
                stateDays.Changed += AlarmChangedEventHandler;
                stateFlags.Changed += AlarmChangedEventHandler;
                stateTime.Changed += AlarmChangedEventHandler;
                // Set only after every watcher is wired; if any step above throws, the flag stays
                // false and the catch returns false.
                initialized = true;
                return true;
            }
            catch (Exception e) { Logger.Log("Alarm.Initialize", e); }
            return false;
        }

        private void AlarmChangedEventHandler(object sender, ChangeEventArgs args)
        {
        }

        public void created(Hashtable item)
        {
            // We have to handle the case that the user only changed one of alarmDays / flags / time.
            // The device state read for that is not sent back to the server.
            applying = true;
            // get catches its own provisioning and parse errors and returns null rather than
            // throwing, so those failures do not leave applying set to true.
            item = Utility.Overlay(item, get(item));
            applying = false;
            string enabled = "0";
            // Only an exact string match with valueTrue gives "1"; a missing key casts to null and
            // gives "0". This local hides the module's enabled field inside the method.
            if ((string)item["enabled"] == AlvoVik.Module.valueTrue) { enabled = "1"; }
            // This document goes out before the time is parsed, so a time that DateTime.Parse
            // rejects throws after AlarmOn has already been applied.
            Utility.Provision("<wap-provisioningdoc><characteristic type=\"clock\"><parm name=\"AlarmOn\" value=\"" + enabled + "\"/></characteristic></wap-provisioningdoc>");
            // No catch here: a missing or unparseable time propagates to the caller. For example,
            // "07:30:00" parses as today's date at 07:30.
            DateTime alarm = DateTime.Parse((string)item["time"]);
            string tx = "<wap-provisioningdoc><characteristic type=\"clock\"><parm name=\"AlarmTime\" value=\"";
            // Only the time of day is sent, in 24-hour form with a literal Z appended and no
            // conversion; 19:05 gives "19:05:00Z".
            tx += alarm.ToString("HH:mm:ssZ") + "\"/></characteristic></wap-provisioningdoc>";
            Utility.Provision(tx);
        }

        /// <summary>
        /// Queries the current alarm, sends it to the server as a "create" action, and returns it.
        /// Any provisioning or parse failure gives null, and nothing is sent; nothing is sent either
        /// while created reads the state it is about to change.
        /// </summary>
        public Result get(Hashtable itemIn)
        {
            Hashtable result = null;
            try
            {
                // If a query below returns null, its key is simply absent from the result.
                result = new Hashtable();
                string tx = Utility.Provision("<wap-provisioningdoc><characteristic type=\"Clock\"><parm-query name=\"AlarmOn\"/></characteristic></wap-provisioningdoc>");
                if (tx != null)
                {
                    // Any occurrence of value="1" in the reply counts as enabled; everything else,
                    // including value="0", gives valueFalse.
                    int index = tx.IndexOf("value=\"1\"");
                    if (index != -1) { result["enabled"] = AlvoVik.Module.valueTrue; }
                    else { result["enabled"] = AlvoVik.Module.valueFalse; }
                }

                string provisioning = "<wap-provisioningdoc><characteristic type=\"clock\"><parm-query name=\"AlarmTime\"/></characteristic></wap-provisioningdoc>";
                tx = Utility.Provision(provisioning);
                if (tx != null)
                {
                    // Keeps the text after the first value=" and before the next quote; a reply
                    // containing value="07:30:00" yields "07:30:00".
                    int index = tx.IndexOf("value=\"") + ("value=\"".Length);
                    tx = tx.Substring(index);
                    int end = tx.IndexOf("\"");
                    // With no closing quote, the whole remainder of the reply is passed to the
                    // parser.
                    if (end != -1) { tx = tx.Substring(0, end); }
                    DateTime dt = DateTime.Parse(tx);
                    // The long time pattern follows the current culture, so the stored string
                    // depends on locale; en-US gives "7:30:00 AM".
                    result["time"] = dt.ToLongTimeString();
                }
            }
            catch (Exception) { return null; }

            // Reached only when both queries finished without throwing.
            Hashtable hashedAction = Action.BuildAction(Alarm.name, "create", result);
            // Now update the server
            Action.ActionEventArgs args = new Action.ActionEventArgs(hashedAction);
            if (!applying) OnAction(args);
            // The same table is returned whether or not the action was raised.
            return new Result(result);
        }

    }
}
