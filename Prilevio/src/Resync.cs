/*
 * Runs a contact resync. Resolve uses dialogs and contact counts to decide whether server or
 * device contacts are kept, and stores that choice under keyKeep. FixData then posts to the
 * matching resync endpoint and either deletes all device contacts or clears their Prilevio ids,
 * then adopts ResyncGuid as the device guid. The outcome is reported only through
 * Device.State.ResyncStatus: it is Cancelled on a cancel or on a request that fails twice, and
 * Completed once the contact step has run. Exceptions are logged rather than rethrown.
 */
using System;
using System.Collections;

using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

using AlvoVik;
using Device = AlvoVik;

namespace Prilevio
{
  public class Resync
    {
        /// <summary>
        /// Key of the parameters table passed from Resolve to FixData; its value is valueServer or
        /// valueDevice.
        /// </summary>
        public const string keyKeep = "keep";
        public const string valueServer = "server";
        public const string valueDevice = "device";

        public Resync()
        {
        }

        private void FixData(Hashtable parameters)
        {
            try
            {
                // A value other than valueServer selects the device endpoint.
                string path = "/device";
                if (parameters[keyKeep].ToString() == valueServer)
                {
                    path = "/server";
                }
                Rest reset = new Rest("sync/resync" + path, "create", new Hashtable(), true);
                // The request is tried at most twice. If both attempts fail, no contact is touched
                // and the guid is kept.
                if (!reset.DoHttpRequest())
                {
                    if (!reset.DoHttpRequest())
                    {
                        Device.Logger.Log("Resync.FixData no rest response", Device.Logger.DebugLevel.Critical);
                        MessageBox.Show("Error connecting to Prilevio.  Please try again later.", "Prilevio Error");
                        Device.State.ResyncStatus = Device.State.ResyncState.Cancelled;
                        return;
                    }
                }

                if (parameters[keyKeep].ToString() == valueServer)
                {
                    Device.Logger.Log("Resync.FixData deleting all contacts");
                    // Progress runs against the server contact count: for 500 server contacts it
                    // reads 0 before the delete and 50 after it.
                    Device.State.ResyncProgressMax = Device.State.CountContactsServer;
                    Device.State.SyncProgress = 0;
                    Device.Contact.DeleteAllContacts(false);
                    Device.State.SyncProgress = Device.State.CountContactsServer / 10;
                }
                else
                {
                    Device.Logger.Log("Resync.FixData clearing PrilevioIds");
                    // Device contacts are kept; only their Prilevio ids are cleared.
                    Device.Contact.ClearPrilevioIds();
                }
                Device.State.ResyncStatus = Device.State.ResyncState.Completed;

                // The guid changes only after the request succeeded and the contact step finished,
                // and it is persisted through Client.Set.
                Device.Configuration.deviceGuid = Device.State.ResyncGuid;
                Client.Set("device_guid", Device.Configuration.deviceGuid);

                Device.Logger.Log("Resync.FixData device_guid set");
             }
            catch (Exception e)
            {
                Device.Logger.Log("Resync.FixData", e);
            }
        }

        public void Resolve()
        {
            try
            {
                ResyncStart resyncStart = new ResyncStart();

                // Cancelling the first dialog ends the resync before anything else is asked.
                if (resyncStart.ShowDialog() == DialogResult.Cancel)
                {
                    resyncStart.Dispose();
                    Device.State.ResyncStatus = Device.State.ResyncState.Cancelled;
                    return;
                }
                resyncStart.Dispose();

                Hashtable parameters = new Hashtable();

                // Contacts are part of the resync only when the "contact" option is exactly "on".
                if (Client.Options.ContainsKey("contact") && Client.Options["contact"].ToString() == "on")
                {
                    // No choice is asked for when either side is empty. If both are empty, the
                    // second test wins and valueServer is used.
                    if (Device.State.CountContactsServer == 0 || (Device.Contact.DeviceCount() == 0))
                    {
                        if (Device.State.CountContactsServer == 0)
                        {
                            parameters[keyKeep] = valueDevice; // no contacts on server
                        }
                        if (Device.Contact.DeviceCount() == 0)
                        {
                            parameters[keyKeep] = valueServer; // no contacts on device
                        }
                    }
                    else
                    {
                        // The form reports the choice through ResyncStatus rather than its
                        // DialogResult. Any status other than UseDevice or UseServer cancels the
                        // resync.
                        ResyncChooseForm resyncChoose = new ResyncChooseForm();
                        resyncChoose.ShowDialog();
                        resyncChoose.Dispose();

                        if (Device.State.ResyncStatus == Device.State.ResyncState.UseDevice)
                        {
                            parameters[keyKeep] = valueDevice;
                        }
                        else if (Device.State.ResyncStatus == Device.State.ResyncState.UseServer)
                        {
                            parameters[keyKeep] = valueServer;
                        }
                        else
                        {
                            Device.State.ResyncStatus = Device.State.ResyncState.Cancelled;
                            return;
                        }
                    }
                }
                else
                {
                    // Contact sync is off; the user is only asked to confirm when the server holds
                    // contacts. Cancelling here marks the resync cancelled, as the other cancels do.
                    if (Device.State.CountContactsServer != 0)
                    {
                        ResyncWithoutContacts resyncWithout = new ResyncWithoutContacts();
                        DialogResult result = resyncWithout.ShowDialog();
                        resyncWithout.Dispose();

                        if (result == DialogResult.Cancel)
                        {
                            Device.State.ResyncStatus = Device.State.ResyncState.Cancelled;
                            return;
                        }
                    }
                    // With contact sync off, the device side is kept.
                    parameters[keyKeep] = valueDevice;
                }

                // FixData catches its own exceptions, so the cursor is reset after it returns.
                if (parameters.ContainsKey(keyKeep))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    FixData(parameters);
                    Cursor.Current = Cursors.Default;
                }


            }
            catch (Exception e)
            {
                Device.Logger.Log("Panels.Resync", e);
            }
        }
    }
}
