/*
 * Runs a single-instance mobile client whose hidden form drives synchronisation with the server,
 * while a separate Home form is the visible window. Main enforces one instance with a named mutex.
 * It may wait in the background for a second launch to bring the app forward, and then runs this
 * form. On load the form subscribes to AlvoVik State events, and its handlers marshal through
 * Invoke into SyncConnectionLogic, which decides whether to wait for the server, resolve a resync
 * conflict or start a reconcile. SetSyncStatus then reduces State to a status, a percentage and a
 * detail message, and raises SyncStatusChanged only when one of them changes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.Threading;

using AlvoVik;

using OpenNETCF.Threading;
using OpenNETCF;
using Action = AlvoVik.Action;
using EventWaitHandle = OpenNETCF.Threading.EventWaitHandle;

namespace Prilevio
{
	/// <summary>
	/// Summary description for Panels.
	/// </summary>
	public class Panels : System.Windows.Forms.Form
	{
        [DllImport("coredll")]
        private static extern short GetAsyncKeyState(int key);
        public bool deviceStartup = false;
		private const int autoSyncMaxRetries = 2;//after the initial attempt
        /// <summary>
        /// Milliseconds that ServerRetryTimer waits after State.ServerUnavailable is seen. The
        /// value is read only when the timer is armed, so a change takes effect at the next outage.
        /// </summary>
        public static int ServerRetryTimeout = 600000;//10 minutes
        private System.Windows.Forms.PictureBox pictureSplash;
        private System.Windows.Forms.MenuItem menuMenu;
        private System.Windows.Forms.MenuItem miExit;

        private System.Windows.Forms.Timer SyncTimer;
        /// <summary>
        /// Hour of day (0 to 23) that SetSyncTimer uses for the daily automatic sync. A value
        /// outside that range makes the DateTime constructor throw, which SetSyncTimer logs.
        /// </summary>
        public static int AutoSyncHour = 3;//default

        private System.Windows.Forms.Label statusMessage;
        /// <summary>
        /// Last status published through SyncStatusChanged. SetSyncStatus compares against it so
        /// that unchanged states raise no event.
        /// </summary>
        public SyncStatus SyncStatus = SyncStatus.Unknown;
        private System.Windows.Forms.MenuItem miUpdateNow;
        private System.Windows.Forms.MenuItem miLogin;
        private System.Windows.Forms.MenuItem miAbout;
        private System.Windows.Forms.MenuItem miDone;
        private System.Windows.Forms.MenuItem miOptions;
        /// <summary>
        /// Static flag that stops SyncConnectionLogic from starting automatic reconciles. It is set
        /// by StopSync and by an exhausted retry budget. It is cleared by StartSync, the daily
        /// timer, a switch to Automatic in options and an accepted resync.
        /// </summary>
        private static bool userCancelled = false;
        private System.Windows.Forms.ProgressBar controlSyncProgress;
        private string libraryMessage = "";
        private System.Windows.Forms.Timer ServerRetryTimer;
        private System.Windows.Forms.MainMenu mainMenu1;
        /// <summary>
        /// Makes the next due reconcile in SyncConnectionLogic run even in Manual mode, with the
        /// second Reconcile argument true. It is cleared after one use.
        /// </summary>
        private bool ForceReconcileAfterAuthenticate = false;
        /// <summary>
        /// Remaining queue size, in the units of State.action.QueueSize, that drives the countdown
        /// mode of SetProgressBar. A value of 0 means no queued work.
        /// </summary>
        public int syncProgress = 0;
        /// <summary>
        /// True while the data queue, rather than the media queue, is being drained. It lets
        /// OnDeviceStateChanged reset the bar maximum once when that queue empties.
        /// </summary>
        public bool finishProgress = false;
        /// <summary>
        /// Reconcile attempts left for SyncConnectionLogic. Starting at 2, two attempts leave 1 and
        /// then 0, and at 0 the fallback path runs instead.
        /// </summary>
        private int autoSyncRetryCount = autoSyncMaxRetries;
        private Thread alertThread = null;

        /// <summary>
        /// When the app is started in the background, the form is hidden and disabled before it is
        /// built, so it starts out invisible.
        /// </summary>
        public Panels()
        {
            if (Client.LaunchInBackground)
            {
                this.Visible = false;
                this.Enabled = false;
            }
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose (disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Panels));
            this.controlSyncProgress = new System.Windows.Forms.ProgressBar();
            this.SyncTimer = new System.Windows.Forms.Timer();
            this.ServerRetryTimer = new System.Windows.Forms.Timer();
            this.ServerRetryTimer.Tick += new System.EventHandler(this.ServerRetryTimer_Tick);
            this.BackColor = System.Drawing.Color.FromArgb(236, 236, 236);
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Closed += new System.EventHandler(this.Panels_Closed);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Panels_Closing);
            this.Load += new System.EventHandler(this.Panels_Load);
            this.Activated += new System.EventHandler(this.Panels_Activated);
        }
        #endregion
        /// <summary>
        /// Once Panels_Load has created Home, activating this hidden form redirects to Home through
        /// SetMainForm. Before that, HomeForm is null and nothing happens. Errors are ignored.
        /// </summary>
        private void Panels_Activated(object sender, System.EventArgs e)
        {
            try
            {
                if (Home.HomeForm != null)
                {
                    Home.SetMainForm(Home.HomeForm);
                }
            }
            catch { }
        }

		/// <summary>
		/// Sets the status messages that appear on the top of your lists.
		/// </summary>
        public event SyncEventHandler SyncStatusChanged;

		/// <summary>
		/// Entry point. A duplicate launch signals the named PrilevioStart event and returns. The
		/// first instance, when launched with the devicestartup argument, waits up to 30 seconds on
		/// that event at below-normal priority. Any failure is logged and reported to the user.
		/// </summary>
		private static void Main( string[] arguments ) 
		{
            try
            {
                bool single;
                // If creating the mutex or the event throws, the error is dropped and startup
                // continues without the single-instance check.
                try
                {
                    #region Singleton
                    single = false;
                    // Creating the named mutex with initial ownership sets single to false when
                    // another process already holds that name, which marks this launch as a
                    // duplicate.
                    singleton = new OpenNETCF.Threading.MutexEx(true, "PrilevioSingleton", out single);
                    if (!single)
                    {
                        // Wakes a first instance that may be waiting in its background startup, so
                        // that it comes to the foreground.
                        EventWaitHandle start = new EventWaitHandle(false, OpenNETCF.Threading.EventResetMode.AutoReset, "PrilevioStart");
                        start.Set();
                        Logger.Log("SINGLETON FAILURE.  ABORTING", Logger.DebugLevel.NOTICEABLE);
                        return;
                    }

                    Logger.Log("** begin **");
                    #endregion
                }
                catch (Exception e) { }

                // Writes the startup shortcut when there is none yet; after the welcome flow it is
                // written afresh.
                Client.SetStartupShortcut(false);
                Panels panels;
                if (arguments.Length > 0 && arguments[0] == "devicestartup")
                {
                    #region startup in backround
                    // This is the same named event that a duplicate launch sets, so a user who
                    // starts the app during this wait ends the wait early.
                    EventWaitHandle start = new EventWaitHandle(false, OpenNETCF.Threading.EventResetMode.ManualReset, "PrilevioStart");
                    Logger.Log("LaunchInBackground");
                    Client.LaunchInBackground = true;
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

                    // The result of WaitOne is not used, so elapsed ticks tell a timeout from a
                    // signal. For example, a wake after 12000 ms (less than 30000) means another
                    // launch set the event, and the app starts in the foreground.
                    int tickCountStart = EnvironmentEx.TickCount;
                    if (Utility.IsPocketPC())
                        start.WaitOne(30000, false);//30 second timeout unless override is set
                    else
                        start.WaitOne(30000, false);//30 second timeout unless override is set
                    if ((EnvironmentEx.TickCount - tickCountStart) < 30000)
                    {
                        Logger.Log("LaunchInBackground override");
                        Client.LaunchInBackground = false;
                    }
                    panels = new Panels();
                    #endregion
                }
                else
                {
                    Client.LaunchInBackground = false;
                    panels = new Panels();
                }

                // Blocks and pumps messages until the form closes.
                OpenNETCF.Windows.Forms.ApplicationEx.Run(panels);

                // If the form closed without the exit flag set, the exit is forced and both flags
                // are set, so loops such as WatchForNewAlert that test Client.ExitApplication
                // stop. The sleep gives them time before Main returns.
                if (!State.exitApplication)
                {//Kill UI if main is not expected to exit.
                    Client.Exit();
                    Client.ExitApplication = true;
                    State.exitApplication = true;
                    Logger.Log("** end...force closed **");
                    Thread.Sleep(5000);//5 seconds max
                }

                Logger.Log("** end **");
            }
            catch(Exception e)
            {
                Logger.Log("Main!", e);
                MessageBox.Show("Prilevio has encountered an unexpected error and cannot continue.");
            }
		}

        /// <summary>
        /// Static, so the mutex object stays referenced for as long as the app runs.
        /// </summary>
        private static OpenNETCF.Threading.MutexEx singleton;

        /// <summary>
        /// The visible form, created in Panels_Load. This form stays hidden behind it.
        /// </summary>
        Home Home;

        private void Panels_Load(object sender, System.EventArgs e)
        {
            // This form is never shown on load, because Home is the visible window. In background
            // mode the form is also disabled; otherwise the wait cursor shows until initialisation
            // finishes.
            this.Visible = false;
            if (Client.LaunchInBackground)
            {
                this.Visible = false;
                this.Enabled = false;
            }
            else
            {
                Cursor.Current = Cursors.WaitCursor;
            }

            try
            {
                if (Client.DevMode)
                {
                    Logger.forceFileLogging = true;
                }

                Action.SetDevServer(Client.DevServer);

                // The authenticated handler is attached before Client.Initialize and the login
                // flow, so an authentication during either of them still reaches
                // SyncConnectionLogic.
                State.AuthenticatedEvent.changed += new AlvoVik.StateChangeEventHandler(AuthenticatedEvent_changed);
                // Photos are queued from the first sign-in on; Home shows them once it has read its list.
                State.MediaCreatedEvent.changed += new AlvoVik.StateChangeEventHandler(Home.MediaCreatedEvent_changed);
                State.RemoteMediaCreatedEvent.changed += new AlvoVik.StateChangeEventHandler(Home.MediaCreatedEvent_changed);
                Client.Initialize(this);

                // With Dashcasts on, a background thread forwards alert signals to Home for the
                // life of the app.
                if (Home.Dashcasts)
                {
                    alertThread = new Thread(new ThreadStart(WatchForNewAlert));
                    alertThread.Start();
                }

                Cursor.Current = Cursors.Default;

                //get credentials if they don't exist
                if (Client.password == null)
                {
                    // No stored password means a first run. This form is titled and shown for the
                    // welcome dialog. Cancelling exits and returns before any later handler or
                    // Home is set up. Otherwise login runs, the startup shortcut is written again,
                    // and the form is hidden and left untitled.
                    Home.NewUser = true;
                    this.Text = "Prilevio";
                    Show();
                    BringToFront();

                    WelcomeForm welcome = new WelcomeForm();
                    if (welcome.ShowDialog() == DialogResult.Cancel)
                    {
                        Client.Exit();
                        return;
                    }
                    miLogin_Click(null, null);
                    Client.SetStartupShortcut();
                    this.Text = null;
                    Hide();
                }

                // The progress and connection handlers are attached only after credentials exist.
                // Each of them routes back into this form through Invoke.
                State.AuthenticatingEvent.changed +=new AlvoVik.StateChangeEventHandler(DeviceStateChangedEventHandler);
                State.QueueLengthEvent.changed +=new AlvoVik.StateChangeEventHandler(DeviceStateChangedEventHandler);
                State.SyncProgressEvent.changed +=new AlvoVik.StateChangeEventHandler(StateMessageEvent_changed);
                State.PushServerConnectedEvent.changed += new AlvoVik.StateChangeEventHandler(DeviceStateChangedEventHandler);
                State.ReconciledEvent.changed +=new AlvoVik.StateChangeEventHandler(ReconciledEvent_changed);
                State.SyncFailedEvent.changed += new AlvoVik.StateChangeEventHandler(SyncFailedEvent_changed);
                SyncTimer.Tick += new System.EventHandler(SyncTimer_Tick);

                Home = new Home();
                // Setting HomeForm enables the redirect in Panels_Activated.
                Home.HomeForm = Home;
                Home.SyncForm = this;
                // A background launch pushes this form back and shows nothing. Otherwise the
                // splash shows and Home becomes the main form.
                if (Client.LaunchInBackground)
                {
                    base.SendToBack();
                }
                else
                {
                    Home.ShowSplash();
                    Home.SetMainForm(Home);
                }

                // Publishes the initial status. SyncMessage starts as null while statusDetail is
                // at least an empty string, so this first call always raises SyncStatusChanged.
                SetSyncStatus(null, null);
            }
            catch (Exception error)
            {
                // Any startup error shows the message with the exception text appended, and then
                // exits.
                MessageBox.Show("Sorry, Prilevio could not start.  Try again or reinstall the program."+error);
                Client.Exit();
            }
        }

        /// <summary>
        /// Authentication starts only when GetCredentials returns true.
        /// </summary>
        private void miLogin_Click(object sender, System.EventArgs e)
        {
            if (Client.GetCredentials())
            {
                Client.Authenticate(true);
            }
        }

        /// <summary>
        /// Re-enables automatic sync when the settings dialog is accepted with Automatic chosen.
        /// Coming from Manual, it also clears reconciled so that the next SyncConnectionLogic run
        /// starts a reconcile. Errors are ignored.
        /// </summary>
        private void miOptions_Click(object sender, System.EventArgs e)
        {
            try
            {
                Configuration.DataTransferSetting previousdt = Configuration.DataTransfer;
                using (SettingsMainForm settings = new SettingsMainForm())
                {
                    if (settings.ShowDialog() == DialogResult.OK && Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
                    {
                        userCancelled = false;
                        if (previousdt == Configuration.DataTransferSetting.Manual)
                        {//set it to re-sync so the user can immediately see results...?
                            State.reconciled = false;
                        }
                    }
                }
            }
            catch (Exception error)
            {
            }
        }

        /// <summary>
        /// Invoke runs SyncConnectionLogic on the form's thread and blocks until it returns.
        /// Failures, such as a form without a window handle, are ignored.
        /// </summary>
        private void SyncFailedEvent_changed(object sender, AlvoVik.StateChangeEventArgs args)
        {
            try
            {
                Logger.Log("SyncFailedEvent invoking scl");
                base.Invoke(new EventHandler(SyncConnectionLogic));
            }
            catch { }
        }

        /// <summary>
        /// On success, refills the retry budget and sets both the one-time-modules flag and the
        /// once option. Client.Options is read, changed and assigned back, so its setter receives
        /// the change. On failure, SyncConnectionLogic decides whether to retry. The status is
        /// refreshed in either case.
        /// </summary>
        private void ReconciledEvent_changed(object sender, AlvoVik.StateChangeEventArgs args)
        {
            try
            {
                if (State.reconciled)
                {
                    autoSyncRetryCount = autoSyncMaxRetries;
                    try
                    {
                        State.DoNotSyncOneTimeModules = true;
                        Hashtable opt = Client.Options;
                        opt["once"] = "on";
                        Client.Options = opt;
                    }
                    catch (Exception e)
                    {
                        Logger.Log("Panels.Reconciled options thing", e);
                    }
                }
                else
                {
                    Logger.Log("ReconciledEvent invoking scl");
                    base.Invoke(new EventHandler(SyncConnectionLogic));
                }
            }
            catch (Exception error)
            {
            }
            try
            {
                base.Invoke(new EventHandler(SetSyncStatus));
            }
            catch { }
        }

		/// <summary>
		/// Runs SyncConnectionLogic first, then arms the daily timer only when authenticated, and
		/// refreshes the status afterwards in every case.
		/// </summary>
		private void AuthenticatedEvent_changed(object sender, AlvoVik.StateChangeEventArgs args)
		{
			try
			{
                Logger.Log("AuthenticatedEvent invoking scl");
                base.Invoke(new EventHandler(SyncConnectionLogic));
                if (State.Authenticated)
                {
                    SetSyncTimer();
                }
                else
                {
                    Logger.Log("Not authenticated");
                }
			}
			catch(Exception error)
			{
			}
            try
            {
                base.Invoke(new EventHandler(SetSyncStatus));
            }
            catch { }
		}

        /// <summary>
        /// A change in progress only needs the status recomputed.
        /// </summary>
        private void StateMessageEvent_changed(object sender, AlvoVik.StateChangeEventArgs args)
        {
            try
            {
                base.Invoke(new EventHandler(SetSyncStatus));
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Marshals changes in authentication, queue length and push-server connection onto the
        /// form's thread.
        /// </summary>
        private void DeviceStateChangedEventHandler(object sender, AlvoVik.StateChangeEventArgs args)
        {
            try
            {
                base.Invoke(new EventHandler(OnDeviceStateChanged));
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Sets syncProgress from the queues. While the data queue has items, syncProgress holds
        /// that queue's size. When the queue drains, the bar maximum is reset to 0 once, and then
        /// the media queue size, or 0, is used. With the server unavailable, SyncConnectionLogic
        /// runs first so that it arms the retry timer.
        /// </summary>
        private void OnDeviceStateChanged(object sender, System.EventArgs args)
        {
            try
            {
                try
                {
                    if (State.ServerUnavailable)
                    {
                        Logger.Log("Device statechanged SyncTimer invoking scl");
                        base.Invoke(new EventHandler(SyncConnectionLogic));
                    }
                    if (State.action.QueueCount() > 0 )
                    {
                        syncProgress = State.action.QueueSize(false);
                        finishProgress = true;
                    }
                    else
                    {
                        if (finishProgress == true)
                        {
                            syncProgress = 0;
                            finishProgress = false;
                            controlSyncProgress.Maximum = 0;
                        }
                        // For example, a media size of 40 after a data phase raises the reset
                        // Maximum of 0 to 40 in SetProgressBar, and the countdown starts from
                        // there.
                        if (State.action.MediaQueueCount() > 0)
                        {
                            syncProgress = State.action.QueueSize(true);
                        }
                        else
                        {
                            syncProgress = 0;
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.Log("Panels.OnDeviceStateChange", error);
                }
            }
            finally
            {
                try
                {
                    base.Invoke(new EventHandler(SetSyncStatus));
                }
                catch { }
            }
        }

        /// <summary>
        /// Background loop that runs until exit. It blocks on the newAlert signal and forwards each
        /// wake to Home.NewAlert on Home's thread. It rechecks the exit flag after waking so that
        /// nothing is forwarded once exit has begun. Errors are logged and the loop continues.
        /// </summary>
        private void WatchForNewAlert()
        {
            while (!Client.ExitApplication)
            {
                try
                {
                    if (Signal.newAlert == null)
                    {//don't know why this is null sometimes but sleeping the thread here fixes the issue.
                        Thread.Sleep(10000);
                        continue;
                    }

                    Signal.newAlert.WaitOne();

                    if (!Client.ExitApplication)
                    {
                        this.Home.Invoke(new EventHandler(Home.NewAlert));
                    }
                }
                catch (Exception error)
                {
                    Logger.Log("Client.WatchForNewAlert exception", error);
                }
            }
        }

        private void ResetAutoRetryCount()
        {
            autoSyncRetryCount = autoSyncMaxRetries;
        }

        /// <summary>
        /// Re-entry guard for SyncConnectionLogic: a run that starts while an earlier run has not
        /// finished returns at once. The early returns for a ban, an app exit or a rejected resync
        /// leave the flag set, so no later run proceeds.
        /// </summary>
        private bool syncLogicBlock = false;
        /// <summary>
        /// Decides the next sync step in this order: exit if banned or exiting, wait on the server
        /// retry timer, do nothing while authenticating or after failed authentication, resolve a
        /// resync conflict, then start an automatic reconcile if one is due. Every path refreshes
        /// the status in the finally block.
        /// </summary>
        private void SyncConnectionLogic(object sender, System.EventArgs e)
        {            
            try
            {
                try
                {
                    if (syncLogicBlock)
                    {
                        Logger.Log("Panels.SyncConnectionLogic blocked");
                        return;
                    }

                    syncLogicBlock = true;

                    if (Action.banned || State.exitApplication)
                    {
                        if(!Client.ExitApplication)
                            Client.Exit();
                        return;
                    }
                    if (State.ServerUnavailable)
                    {
                        // The retry timer is armed only while idle, so repeated runs during an
                        // outage do not push the retry further away.
                        if (!ServerRetryTimer.Enabled)
                        {
                            ServerRetryTimer.Interval = ServerRetryTimeout;
                            ServerRetryTimer.Enabled = true;
                        }
                        syncLogicBlock = false;
                        return;
                    }
                    if (State.Authenticating)
                    {
                        syncLogicBlock = false;
                        return;
                    }
                    else if (State.AuthenticationFailed)
                    {
                        syncLogicBlock = false;
                        return;
                    }
                    else if (State.ResyncStatus == AlvoVik.State.ResyncState.Conflicted)
                    {
                        // While the resolver runs, this form is titled, shown and made the main
                        // form. Home is restored only if the resync was accepted.
                        this.Text = "Prilevio";
                        Show();
                        BringToFront();
                        Home.SetMainForm(this);
                        Logger.Log("Resync.Conflicted begin");
                        Cursor.Current = Cursors.Default;
                        Resync resync = new Resync();
                        resync.Resolve();
                        // Any state other than Completed after resolving means the user did not
                        // accept the resync, so the app closes.
                        if (State.ResyncStatus != AlvoVik.State.ResyncState.Completed)
                        {
                            Logger.Log("Resync.Conflicted terminated");
                            Client.Exit();
                            base.Close();
                            return;
                        }
                        else
                        {
                            this.Text = null;
                            Home.SetMainForm(this.Home);
                            // After an accepted resync, clearing userCancelled and reconciled lets
                            // the check below start a reconcile in this same run.
                            Client.Resync();
                            Logger.Log("Resync.Conflicted resolved");
                            userCancelled = false;
                            State.reconciled = false;
                        }
                    }

                    // A reconcile is due only when the client is authenticated, idle, not
                    // reconciled and not cancelled. It also needs Automatic mode, unless StartSync
                    // or the server retry forced it.
                    if (State.Authenticated && !State.syncing && !State.reconciled && !userCancelled)
                    {
                        if (ForceReconcileAfterAuthenticate
                            || Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
                        {
                            // Trace with a budget of 2: the first due run reconciles and leaves 1,
                            // a second leaves 0, and a third takes the fallback. The fallback
                            // marks the data reconciled and clears errors when fewer than 10
                            // errors were counted (StopSync adds 10 during a running sync). In
                            // every case it sets userCancelled, so no further automatic attempt
                            // starts until something resets it.
                            if (autoSyncRetryCount > 0)
                            {
                                Logger.Log("Panel autoSyncRetryCount " + autoSyncRetryCount);
                                autoSyncRetryCount--;
                                if (ForceReconcileAfterAuthenticate)
                                {
                                    State.Reconcile(true, true);
                                }
                                else
                                {
                                    State.Reconcile(true, false);
                                }
                                ForceReconcileAfterAuthenticate = false;
                            }
                            else
                            {
                                if (State.SyncErrorCount < 10 && !userCancelled)
                                {
                                    Logger.Log("Sync special number is " + State.SyncErrorCount);
                                    State.reconciled = true;
                                    State.SyncErrorCount = 0;
                                }
                                userCancelled = true;
                            }                            
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.Log("Client.SyncConnectionLogic", error);
                }
            }
            finally
            {
                try
                {
                    base.Invoke(new EventHandler(SetSyncStatus));
                }
                catch { }
            }
            // Runs that reach the end clear the flag here. Early returns either clear it
            // themselves or leave it set, as described at the field.
            syncLogicBlock = false;
        }

        /// <summary>
        /// Builds the detail line, with later checks overriding earlier ones: a running sync beats
        /// the data queue, which beats the media queue.
        /// </summary>
        private string SyncDetailMessage()
        {
            string message = "";
            int numUploading = State.action.MediaQueueCount();
            if (numUploading > 0)
            {
                message = "uploading photos and videos";
                // With many queued media items, for example 12 (even and above 9), a battery below
                // 12 × 5 = 60 percent swaps in the charge prompt.
                if ((numUploading > 9) && ((numUploading & 1) == 0) && Utility.BatteryPercentage < numUploading * 5)
                {
                    message = "please charge your phone";
                }
            }
            if (State.action.QueueCount() > 0)
            {
                message = "updating your data";
            }
            if (State.syncing)
            {
                message = "looking for changes";
                if (State.SyncProgress != -1)
                {
                    if (State.ResyncProgressMax == -1)
                    {
                        // The retry budget tells the attempts apart. After the first reconcile the
                        // count is 1, so 1 + 1 >= 2 keeps the first wording. After the second
                        // attempt the count is 0 and the wording changes.
                        if ((autoSyncRetryCount+1) >= autoSyncMaxRetries)
                        {
                            message = "looking for changes";
                        }
                        else
                        {
                            message = "verifying your data";
                        }
                    }
                    else
                    {
                        message = "downloading contacts";
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// Percentage and detail that were last published with SyncStatus. SetSyncStatus raises an
        /// event only when one of the three changes.
        /// </summary>
        public int SyncPercentage;
        public string SyncMessage;
        /// <summary>
        /// Later checks win: authentication failure overrides authenticating, stopping overrides
        /// both, and an idle state with sync errors gives NotSynced. Only when none of these
        /// applies is the bar updated and the status read from syncing, queue length and
        /// reconciled. The percentage stays 100 unless the bar has a range; for example, Value 30
        /// on a range of 0 to 120 gives 25.
        /// </summary>
        public void SetSyncStatus(object sender, System.EventArgs e)
        {
            try
            {
                SyncStatus status = SyncStatus.Unknown;
                string statusDetail = "";
                if (State.Authenticating)
                {
                    status = SyncStatus.Authenticating;
                }
                if (State.AuthenticationFailed)
                {
                    status = SyncStatus.AuthenticationFailed;
                }
                if (State.stopSyncing && State.syncing)
                {
                    status = SyncStatus.Stopping;
                }
                if (!State.syncing && State.SyncErrorCount > 0)
                {
                    status = SyncStatus.NotSynced;
                }
                int progressPercent = 100;
                if (status == SyncStatus.Unknown)
                {
                    SetProgressBar();
                    int maxbarRange = controlSyncProgress.Maximum - controlSyncProgress.Minimum;
                                            if (maxbarRange != 0)
                    {
                        progressPercent = (controlSyncProgress.Value * 100) / maxbarRange;
                    }
                    if (State.syncing || State.QueueLength > 0)
                    {
                        status = SyncStatus.Syncing;
                        statusDetail = SyncDetailMessage();
                    }
                    else if (State.reconciled)
                    {
                        status = SyncStatus.Synced;
                    }
                    else
                    {
                        status = SyncStatus.NotSynced;
                    }
                }
                if(status != SyncStatus || progressPercent != SyncPercentage || statusDetail != SyncMessage)
                {
                    SyncStatus = status;
                    SyncPercentage = progressPercent;
                    SyncMessage = statusDetail;
                    OnSyncChange(SyncStatus, SyncPercentage, SyncMessage);
                }
            }
            catch (Exception error)
            {
                Logger.Log("SetSyncStatus", error);
            }
        }

        /// <summary>
        /// Works in two modes or hides the bar. With reconcile progress (SyncProgress not -1), the
        /// maximum is ResyncProgressMax when set, otherwise the module object count, raised to
        /// SyncProgress + 1 if progress overshoots so that Value stays in range. With only
        /// syncProgress, the bar counts down over the queue size. When not authenticated, or with
        /// neither source active, the bar is hidden and reset to full.
        /// </summary>
        public void SetProgressBar()
        {
            try
            {
                if ((State.SyncProgress!=-1) 
                    || (syncProgress!=0))
                {
                    if(State.Authenticated)
                    {
                        if (!controlSyncProgress.Visible)
                        {
                            controlSyncProgress.Visible = true;
                        }
                        if (State.SyncProgress != -1)
                        {
                            controlSyncProgress.Minimum = 0;
                            if (State.ResyncProgressMax != -1)
                            {
                                controlSyncProgress.Maximum = State.ResyncProgressMax;
                            }
                            else
                            {
                                controlSyncProgress.Maximum = State.GetModuleObjectCount();
                            }
                            if (State.SyncProgress > controlSyncProgress.Maximum)
                            {
                                controlSyncProgress.Maximum = State.SyncProgress+1;
                            }
                            controlSyncProgress.Value = State.SyncProgress;
                        }
                        else
                        {
                            // Maximum only grows, up to the largest remaining size seen, for
                            // example 150. Value therefore rises as the queue shrinks: 60 left
                            // gives 90.
                            if (syncProgress > controlSyncProgress.Maximum)
                            {
                                controlSyncProgress.Maximum = syncProgress;
                            }
                            // Countdown mode: Value is the amount done, and at least 1/15 of the
                            // maximum keeps a small sliver showing at the start, e.g. max 150
                            // gives 10 (the bar takes no negative minimum).
                            controlSyncProgress.Minimum = 0;
                            controlSyncProgress.Value = Math.Max(controlSyncProgress.Maximum / 15, controlSyncProgress.Maximum - syncProgress);
                        }
                    }
                    else//not authenticated
                    {
                        if (controlSyncProgress.Visible)
                        {
                            controlSyncProgress.Maximum = 1;
                            controlSyncProgress.Value = controlSyncProgress.Maximum;
                            controlSyncProgress.Visible = false;
                        }
                    }
                }
                else
                {
                    if (controlSyncProgress.Visible)
                    {
                        controlSyncProgress.Maximum = 1;
                        controlSyncProgress.Value = controlSyncProgress.Maximum;
                        controlSyncProgress.Visible = false;
                    }
                } 
            }
            catch (Exception e)
            {
                Logger.Log("Panel.SetProgessBar", e);
            }
        }

        /// <summary>
        /// User stop. userCancelled keeps SyncConnectionLogic from restarting a reconcile. A
        /// running sync is flagged to stop and its error count is raised by 10, so SetSyncStatus
        /// reports NotSynced once it ends, and the fallback in SyncConnectionLogic does not mark it
        /// reconciled.
        /// </summary>
        public void StopSync()
        {
            try
            {
                Logger.Log("User initiated stop update");
                userCancelled = true;
                State.forceSync = false;

                if (State.syncing)
                {
                    State.stopSyncing = true;
                    State.SyncErrorCount += 10;
                }

                State.StopSyncing();
                State.reconciled = false;
            }
            catch { }
        }

        /// <summary>
        /// User start. Clears the cancel and stop flags and refills the retry budget. When not
        /// authenticated, it authenticates and lets SyncConnectionLogic force a reconcile
        /// afterwards, even in Manual mode. When authenticated, it reconciles directly.
        /// </summary>
        public void StartSync()
        {
            try
            {
                userCancelled = false;
                State.forceSync = true;
                autoSyncRetryCount = autoSyncMaxRetries;

                State.stopSyncing = false;
                Logger.Log("Panels.updatenow stopsyncing set to false");

                if (!State.Authenticated)
                {
                    ForceReconcileAfterAuthenticate = true;
                    Client.Authenticate(true);
                }
                else
                {
                    State.reconciled = false;
                    State.Reconcile(true, true);
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Closing this form exits the client.
        /// </summary>
        private void Panels_Closed(object sender, System.EventArgs e)
		{
			Logger.Log("Client.Panels.Closed");
			Client.Exit();
		}

        /// <summary>
        /// In Automatic mode the form refuses to close unless the client is already exiting, which
        /// keeps automatic syncing running. In Manual mode it closes.
        /// </summary>
        private void Panels_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (!Client.ExitApplication && Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
                {
                    Logger.Log("Client.Panels_Closing blocking application exit - not user initiated.");
                    e.Cancel = true;
                    return;
                }
                Logger.Log("Client.Panels.Closing");
            }
            catch { }
        }

        /// <summary>
        /// Schedules the next automatic sync at AutoSyncHour on the next calendar day, keeping the
        /// current minute and second. At 14:20:05 with hour 3, the target is 03:20:05 tomorrow, 13
        /// hours away (46,800,000 ms); at 01:10 it is 26 hours away. The longest wait, about 47
        /// hours, fits in an int. Manual mode leaves the timer unchanged.
        /// </summary>
        private void SetSyncTimer()   
        {
            try
            {
                if (Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
                {
                    DateTime now = DateTime.Now;
                    DateTime syncTime = new DateTime(now.Year, now.Month, now.Day, AutoSyncHour, now.Minute, now.Second);
                    syncTime = syncTime.AddDays(1);
                    TimeSpan difference = syncTime - now;
                    SyncTimer.Interval = (int)difference.TotalMilliseconds;
                    Logger.Log("Panels.SetSyncTimer to " + SyncTimer.Interval);
                    SyncTimer.Enabled = true;
                }
            }
            catch (Exception error)
            {
                Logger.Log("Panels.SetSyncTimer", error);
            }
        }

        /// <summary>
        /// The timer is rescheduled on every tick. A sync starts only in Automatic mode, while
        /// idle, and when data is unreconciled or had errors. The retry budget and the cancel flag
        /// are reset first, so a stopped or exhausted automatic sync gets another chance each day.
        /// </summary>
        private void SyncTimer_Tick(object sender, System.EventArgs e)
        {
            try
            {
                Logger.Log("SyncTimer tick");

                if (Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic
                    && !State.syncing)
                {
                    if (!State.reconciled || State.SyncErrorCount > 0)
                    {
                        ResetAutoRetryCount();
                        userCancelled = false;
                        Logger.Log("SyncTimer invoking scl");
                        base.Invoke(new EventHandler(SyncConnectionLogic));
                    }
                }
                SetSyncTimer();
            }
            catch (Exception error)
            {
                Logger.Log("Panels.SyncTimer_Tick", error);
            }
        }

        /// <summary>
        /// Runs once per outage: it disables itself, clears the unavailable flag and
        /// re-authenticates. In Automatic mode it also refills the retry budget and forces a
        /// reconcile after authentication. Errors are ignored.
        /// </summary>
        private void ServerRetryTimer_Tick(object sender, System.EventArgs e)
        {
            try
            {
                State.ServerUnavailable = false;
                ServerRetryTimer.Enabled = false;

                if (Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
                {
                    ResetAutoRetryCount();
                    ForceReconcileAfterAuthenticate = true;
                }

                Client.Authenticate(true);
            }
            catch (Exception error)
            {
            }
        }

        /// <summary>
        /// Raises SyncStatusChanged with the given values. Exceptions from handlers are swallowed.
        /// </summary>
        protected void OnSyncChange( SyncStatus theEvent, int percent, string message )
        {
            try
            {
                if (SyncStatusChanged != null) 
                {
                    SyncEventArgs args = new SyncEventArgs( theEvent, percent, message );
                    SyncStatusChanged( this, args );
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Read-only carrier for a status, a percentage (0 to 100 as SetSyncStatus computes it) and a
    /// detail message.
    /// </summary>
    public class SyncEventArgs : EventArgs
    {
        public readonly SyncStatus Event;
        public readonly int Percent;
        public readonly string Message;

        public SyncEventArgs( SyncStatus eventIn, int percentIn, string messageIn )
        {
            Event = eventIn;
            Percent = percentIn;
            Message = messageIn;
        }
    }
}
