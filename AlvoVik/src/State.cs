/*
 * Holds the library's process-wide static state and drives its lifecycle. Initialize builds
 * logging, statistics, signals, the action queue and an Outlook session. ConfigureModules then
 * starts or closes each sync module from an options table of "on" values and the Decider's checks,
 * and keeps live modules in a table keyed by lowercase name; started modules mostly forward their
 * events to Action.Submit. Reconcile runs one sync pass at a time over the stored modules in a
 * fixed order and publishes progress and results through DeviceState events. StopSyncing and Close
 * set flags that the pass checks between modules.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using Microsoft.WindowsMobile.Configuration;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.Status;
using OpenNETCF.Threading;

using AlvoVik.Communications;

namespace AlvoVik
{
    public class State
    {
        /// <summary>
        /// Each key constant is both the options-table entry a Configure method reads and the
        /// moduleObjects key its module is stored under. The keys are already lowercase, which
        /// matches the lowercasing done by SetModuleObject and GetModuleObject.
        /// </summary>
        public const string keyAlarm = "alarm";
        public const string keyAlert = "alert";
        public const string keyBookmark = "bookmark";
        public const string keyCall = "call";
        public const string keyContact = "contact";
        public const string keyEmail = "email";
        public const string keyMedia = "media";
        public const string keyMessage = "message";
        public const string keySound = "sound";
        public const string keySpeedDial = "speeddial";
        public const string keyTheme = "theme";

        /// <summary>
        /// Appears in the start-up log banner and at the end of userAgent.
        /// </summary>
        public const int BuildNumber = 354;

        /// <summary>
        /// Created in Initialize, so SetModuleObject, GetModuleObjectCount and Close depend on
        /// Initialize having run. A module that is switched off keeps its key, with a null value.
        /// </summary>
        private static Hashtable moduleObjects;
        public static Logger logger;
        public static Action action;
        private static MutexEx singleton;

		public static string userAgent = "";

        /// <summary>
        /// Set by Close. DoReconcile tests it before each module, so a pass under way stops at the
        /// next module boundary.
        /// </summary>
        public static bool exitApplication = false;
        public static bool initialized = false;
        public static int maxUploadedFileSize = 9 * 1000 * 1000; // 9 MB in base10
		public static int SyncErrorCount = 0;
		public static int ResyncProgressMax = -1;
        /// <summary>
        /// Set by Initialize when the "once" option is "on". DoReconcile then skips alarms, sounds,
        /// ringtones, themes, layouts, colors and wallpapers.
        /// </summary>
        public static bool DoNotSyncOneTimeModules = false;
        public static bool PrivacyMode = true;

        // state
		public enum ResyncState { Ok, Conflicted, UseServer, UseDevice, Cancelled, Completed };
        public static ResyncState ResyncStatus = ResyncState.Ok;

		public static int CountContactsServer = 0;
        
        public const string keyOnce = "once";
		public const string valueOn = "on";
		public const string valueOff = "off";

        /// <summary>
        /// Written by SetLogin, which calls ClearAssociation first whenever the value changes.
        /// </summary>
        public static string login;
        private static bool authenticated = false;
        /// <summary>
        /// Setting false marks the Action session as invalid and runs StopSyncing before
        /// AuthenticatedEvent is raised, so listeners hear of it only after the queue and downloads
        /// are cleared. Setting true just stores the value and raises the event.
        /// </summary>
        public static bool Authenticated 
        { 
			get 
			{
				return authenticated;
			}
			set
			{
				authenticated = value;
				if (!value)
				{
					Action.sessionId = "invalid";
					StopSyncing();
				}

				AuthenticatedEvent.Value = value;
			}
        }

		public static DeviceState PushServerConnectedEvent = new DeviceState(StateType.PushServerConnected);
		/// <summary>
		/// The getter asks Command.Connected() on every read and does not read the event's stored
		/// value. The setter only raises PushServerConnectedEvent, so a value that is set is not
		/// what the getter returns.
		/// </summary>
		public static bool PushServerConnected
		{
			get 
			{
				return Command.Connected();
			}
			set
			{
				PushServerConnectedEvent.Value = value;
			}
		}

		public static DeviceState MediaLocatedEvent = new DeviceState(StateType.MediaLocated);
		public static DeviceState MediaCreatedEvent = new DeviceState(StateType.MediaCreated);

		public static DeviceState RemoteMediaUpdatedEvent = new DeviceState(StateType.RemoteMediaUpdated);
		public static DeviceState RemoteMediaCreatedEvent = new DeviceState(StateType.RemoteMediaCreated);

		public static Microsoft.WindowsMobile.Status.SystemState Roaming;

		public static bool ServerUnavailable = false;

		public static bool AuthenticationFailed = false;

        public static DeviceState RemoteUserUpdated = new DeviceState(StateType.RemoteUserUpdated);

        /// <summary>
        /// Uses the IV that Utility.GetIV returns for the same label GetPassword uses, so the bytes
        /// round-trip. Any exception is logged and null is returned; passing that straight to
        /// SetEncryptedPassword stores null.
        /// </summary>
        public static byte[] EncryptPassword(string passwordIn)
        {
            try
            { 
				byte[] ivBytes = Utility.GetIV("long");

				return Utility.Encrypt(passwordIn, ivBytes);
			}
            catch (Exception exception)
            {
                Logger.Log("State.MakeEncryptedPassword", exception);
            }

            return null;
        }

        public static void SetEncryptedPassword(byte[] passwordIn)
        {
            password = passwordIn;
        }

        /// <summary>
        /// Decrypts the bytes held in password with the same IV as EncryptPassword. There is no
        /// catch here, so a decryption failure reaches the caller.
        /// </summary>
        public static string GetPassword()
        {
			byte[] ivBytes = Utility.GetIV("long");

			return Utility.Decrypt(password, ivBytes);
        }

        /// <summary>
        /// Holds the encrypted bytes, not clear text.
        /// </summary>
        public static byte[] password;

        public static DeviceState AuthenticatedEvent = new DeviceState(StateType.Authenticated);

        public static DeviceState AuthenticatingEvent = new DeviceState(StateType.Authenticating);
		static bool m_authenticating = false;
		/// <summary>
		/// Every set raises AuthenticatingEvent, even when the value is unchanged.
		/// </summary>
		public static bool Authenticating 
		{
			get 
			{
				return m_authenticating;
			}
			set
			{
				m_authenticating = value;
				AuthenticatingEvent.Value = value;
			}
		}

        /// <summary>
        /// The comparison is by string value, so both the first call (login still null) and any
        /// change of account call ClearAssociation. Repeating the same login only reassigns it.
        /// </summary>
        public static void SetLogin(string loginIn)
        {
            if (login != loginIn)
            {
                ClearAssociation();
            }

            login = loginIn;
        }


        /// <summary>
        /// stopSyncing is raised only while a pass is running, because Reconcile clears it when a
        /// pass starts anyway. The action queue and both download managers are cleared on every
        /// call, whether or not a pass is running.
        /// </summary>
        public static void StopSyncing()
        {
            Logger.Log("State.StopSyncing");
            if (syncing)
            {
                stopSyncing = true;
            }

            Action.ClearQueue();
			DownloadManager.Clear();
			DownloadManager2.Clear();
        }

		public static DeviceState QueueLengthEvent = new DeviceState(StateType.QueueLength);

		/// <summary>
		/// Returns 0 when Initialize has not created action or when TotalQueueCount throws. An
		/// error reading the queue therefore counts as an empty queue in the reconciled check at
		/// the end of DoReconcile.
		/// </summary>
		public static int QueueLength
		{
			get
			{
				if (action != null)
				{
					try
					{
						return action.TotalQueueCount();
					}
					catch (Exception)
					{
					}
				}

				return 0;
			}
		}

        public static DeviceState SyncFailedEvent = new DeviceState(StateType.SyncFailed);

		static bool m_reconciled = false;
		public static DeviceState ReconciledEvent = new DeviceState(StateType.Reconciled);
		/// <summary>
		/// Each Configure method that starts a module sets this false, marking the data as needing
		/// a pass. DoReconcile sets it true after a pass that was not stopped, left the queue empty
		/// and counted no errors. Every set raises ReconciledEvent.
		/// </summary>
		public static bool reconciled
		{
			get
			{
				return m_reconciled;
			}
			set
			{
				m_reconciled = value;
				ReconciledEvent.Value = value;
			}
		}

		/// <summary>
		/// -1 means no pass is running. DoReconcile starts at 1, adds one per module reconciled,
		/// then restores -1.
		/// </summary>
		static int m_syncProgress = -1;
		public static DeviceState SyncProgressEvent = new DeviceState(StateType.SyncProgress);
		public static int SyncProgress
		{
			get
			{
				return m_syncProgress;
			}
			set
			{
				m_syncProgress = value;
				SyncProgressEvent.Value = value;
			}
		}

		/// <summary>
		/// Created in Initialize and disposed in Close. ConfigureContacts returns false at once
		/// while it is null.
		/// </summary>
		public static Microsoft.WindowsMobile.PocketOutlook.OutlookSession outlook = null; 

        /// <summary>
        /// Runs in two guarded stages. The first sets the registry path, replaces null options with
        /// an empty table and creates moduleObjects; an exception there is only logged. The second
        /// builds the services in order and returns false on the first exception, leaving
        /// initialized false so ConfigureModules does nothing. Each Thread.Sleep(1) gives up the
        /// rest of the thread's time slice between steps.
        /// </summary>
        public static bool Initialize(Hashtable options)
        {
            try
            {
                // Registry.CallLog is built from this path.
                State.Registry.Path = "Software\\Prilevio";

				if (options == null)
				{
					// Replacing null lets the "once" lookup below run without a null check. The
					// caller's own table is not changed.
					options = new Hashtable();
				}

                moduleObjects = new Hashtable();
            }
            catch (Exception exception)
            {
                Logger.Log("Initialize", exception);
            }

            try
            {
                logger = new Logger();

                Logger.Log("============ PRILEVIO LIBRARY STARTED ==== BUILD "+BuildNumber.ToString()+" =============================");
                Logger.Log("State.Initialize", Logger.DebugLevel.Info);
				Utility.CleanDevice();
				Thread.Sleep(1);

				// A false result is turned into an exception so it takes the same return-false
				// path as any other failure in this stage.
				if (!Statistics.Initialize())
				{
					throw new Exception("Unable to initialize statistics");
				}
				Thread.Sleep(1);

				// Joins the OS version reported by Statistics with BuildNumber, which is why
				// Statistics has to be initialized first.
				userAgent = "DW WM" + Statistics.Get("operating-system-version") + " v2.0.0." + BuildNumber.ToString();

				Logger.Log("User agent for this instance: " + userAgent);

				Signal.Initialize();
				Thread.Sleep(1);

                // QueueLength reads this instance. A false from Initialize ends the stage with a
                // false return.
                action = new Action();

                if (!action.Initialize())
                {
                    throw new Exception("Unable to start action module");
                }
				Thread.Sleep(1);

				outlook = new OutlookSession();

				if (outlook == null)
				{
					Logger.Log("State.Initialize unable to create outlook session");
				}

                // Only the exact string "on" sets the flag. Any other value, or a missing key,
                // leaves it as it was.
                if (options.ContainsKey(keyOnce) && options[keyOnce].ToString() == valueOn)
                {
                    DoNotSyncOneTimeModules = true;
                }
				Thread.Sleep(1);

				// A File.Initialize failure is logged but does not fail Initialize, unlike the
				// Statistics and Action failures above.
				try
				{
					File.Initialize();
				}
				catch (Exception exception)
				{
					Logger.Log("State.Initialize File", exception);
				}

				// RoamingChanged is subscribed before initialized is set, so roaming changes are
				// handled from here on.
				Roaming = new SystemState(SystemProperty.PhoneRoaming);
				Roaming.Changed += new ChangeEventHandler(RoamingChanged);
				Thread.Sleep(1);
                // Reached only when every step above ran without an exception.
                initialized = true;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


		static public ArrayList GiantPileOfShit = null;

        /// <summary>
        /// When no media module is stored, the cast yields null. The itemsClient read then throws,
        /// and the catch logs it and returns null.
        /// </summary>
        static public ArrayList GetClientMediaList()
        {
            try
            {
                Media media = (Media)GetModuleObject(keyMedia);

                return media.itemsClient;
            }
            catch (Exception)
            {
                Logger.Log("State.GetClientMediaList");
            }

            return null;
        }

		public static string ResyncGuid = null;

        /// <summary>
        /// Runs on each change of the phone's roaming state. It logs the new value, reapplies
        /// Configuration.Configure and then calls Decider.OkToConnect.
        /// </summary>
        static void RoamingChanged(object sender, ChangeEventArgs args)
        {
            Logger.Log("Roaming changed " + args.NewValue.ToString());
            Configuration.Configure();
            Decider.OkToConnect();
        }

        /// <summary>
        /// Unlike most Configure methods, this one does not consult Decider, so alarms follow the
        /// option alone. It returns true only when this call started or closed the module; an
        /// already initialized alarm, a failed Initialize, or "off" with nothing stored all return
        /// false. A second "on" call finds the module initialized, so the Action.Submit handler is
        /// wired only once.
        /// </summary>
        public static bool ConfigureAlarms(Hashtable options)
        {
            bool returnValue = false;

            try
            {
                Alarm alarm = (Alarm)GetModuleObject(keyAlarm);

                // Anything but the exact string "on", including a missing key, counts as off. A
                // null options table throws here and is logged, and the method returns false.
                if (options.ContainsKey(keyAlarm) && options[keyAlarm].ToString() == valueOn)
                {
                    if (alarm == null)
                    {
                        alarm = new Alarm();
                    }

                    if (!alarm.initialized)
                    {
                        if (alarm.Initialize())
                        {
                            alarm.handler += new Action.ActionEventHandler(Action.Submit);
                            SetModuleObject(keyAlarm, alarm);
                            alarm.enabled = true;
                            returnValue = true;
                            reconciled = false;
                        }
                        else
                        {
                            Logger.Log("Failed to initialize Alarm");
                        }
                    }
                }
                else
                {
                    if (alarm != null)
                    {
                        alarm.Close();
                        alarm = null;
                        SetModuleObject(keyAlarm, null);
                        returnValue = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeAlarm", exception);
            }
            return returnValue;
        }

        /// <summary>
        /// Reads nothing from options. The alert module is started whenever it is not yet
        /// initialized and is never closed here. It is stored straight into moduleObjects without
        /// SetModuleObject's lock, and no Action.Submit handler is attached.
        /// </summary>
        public static void ConfigureAlerts(Hashtable options)
        {
            try
            {
                Alert alert = (Alert)GetModuleObject(keyAlert);

                if (alert == null)
                {
                    alert = new Alert();
                }

                if (!alert.initialized)
                {
                    if (alert.Initialize())
                    {
                        moduleObjects[keyAlert] = alert;
                        alert.enabled = true;
                        reconciled = false;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - alerts", exception);
            }
        }

        /// <summary>
        /// The module runs only while the option is "on" and Decider.OkForStandardChangeEvents
        /// allows it. If either check fails, a stored bookmark module is closed and its key set to
        /// null, so a later Decider refusal stops bookmarks even with the option still "on".
        /// </summary>
        public static void ConfigureBookmarks(Hashtable options)
        {
            try
            {
                Bookmark bookmark = (Bookmark)GetModuleObject(keyBookmark);

                if (options.ContainsKey(keyBookmark) && options[keyBookmark].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (bookmark == null)
                    {
                        bookmark = new Bookmark();
                    }

                    if (!bookmark.initialized)
                    {
                        if (bookmark.Initialize())
                        {
                            bookmark.handler += new Action.ActionEventHandler(Action.Submit);
                            moduleObjects[keyBookmark] = bookmark;
                            bookmark.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (bookmark != null)
                    {
                        bookmark.Close();
                        bookmark = null;
                        moduleObjects[keyBookmark] = null;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - bookmarks", exception);
            }
        }

        /// <summary>
        /// Same on/off rule as ConfigureBookmarks. Any exception, including one from a null options
        /// table, is logged, and the call module stays as it was.
        /// </summary>
        public static void ConfigureCalls(Hashtable options)
        {
            try
            {
                Call call = (Call)GetModuleObject(keyCall);

                if (options.ContainsKey(keyCall) && options[keyCall].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (call == null)
                    {
                        call = new Call();
                    }

                    if (!call.initialized)
                    {
                        if (call.Initialize())
                        {
                            call.handler += new Action.ActionEventHandler(Action.Submit);
                            moduleObjects[keyCall] = call;
                            call.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (call != null)
                    {
                        call.Close();
                        call = null;
                        moduleObjects[keyCall] = null;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("State.Initialize - calls", exception);
            }
        }

        public const string valueContactYes = "sync-contacts-yes";
        public const string valueContactNo = "sync-contacts-no";


		public static bool syncing = false;
        public static bool stopSyncing = false;

		/// <summary>
		/// ConfigureContacts -> Attempts to import PIM information.  Returns whether or not it was successful.
		/// </summary>
        public static bool ConfigureContacts(Hashtable options)
        {
            // Returns true when contacts are running after the call, whether newly started or
            // already initialized, and also when a running module was closed. It returns false
            // when outlook is null, when Initialize fails, or when the option is off and nothing
            // was running.
            bool returnValue = false;

            if (outlook == null)
            {
                return false;
            }

            try
            {
                Contact contact = (Contact)GetModuleObject(keyContact);

                if (options.ContainsKey(keyContact) && options[keyContact].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (contact == null)
                    {
                        contact = new Contact();
                    }

                    if (!contact.initialized)
                    {
                        // The optional "form" entry is passed to Contact.Initialize only when it
                        // really is a Form; otherwise null is passed.
                        System.Windows.Forms.Form form = null;

                        if (options.ContainsKey("form") && options["form"] is System.Windows.Forms.Form)
                        {
                            form = (System.Windows.Forms.Form)options["form"];
                        }

                        if (contact.Initialize(form))
                        {
                            contact.handler += new Action.ActionEventHandler(Action.Submit);
                            moduleObjects[keyContact] = contact;
                            contact.enabled = true;
                            returnValue = true;
                            reconciled = false;
                        }
                    }
                    else
                    {
                        returnValue = true;
                    }
                }
                else if (contact != null)
				{
					contact.Close();
					contact = null;
					SetModuleObject(keyContact, null);
					returnValue = true;
				}
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - contacts", exception);
            }
            return returnValue;
        }

        /// <summary>
        /// Gated by Decider.OkForMediaChangeEvents rather than the standard check used for
        /// bookmarks, calls and the rest. Media can therefore run or stop independently of those
        /// modules.
        /// </summary>
        public static void ConfigureMedia(Hashtable options)
        {
            try
            {
                Media media = (Media)GetModuleObject(keyMedia);

                if (options.ContainsKey(keyMedia) && options[keyMedia].ToString() == valueOn && Decider.OkForMediaChangeEvents())
                {
                    if (media == null)
                    {
                        media = new Media();
                    }

                    if (!media.initialized)
                    {
                        if (media.Initialize())
                        {
                            media.handler += new Action.ActionEventHandler(Action.Submit);
                            SetModuleObject(keyMedia, media);
                            media.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (media != null)
                    {
                        media.Close();
                        media = null;
                        SetModuleObject(keyMedia, null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - media", exception);
            }
        }

        /// <summary>
        /// Follows the option alone, with no Decider check. No Action.Submit handler is attached to
        /// the email module.
        /// </summary>
        public static void ConfigureEmail(Hashtable options)
        {
            try
            {
                Email email = (Email)GetModuleObject(keyEmail);

                if (options.ContainsKey(keyEmail) && options[keyEmail].ToString() == valueOn)
                {
                    if (email == null)
                    {
                        email = new Email();
                    }

                    if (!email.initialized)
                    {
                        if (email.Initialize())
                        {
                            SetModuleObject(keyEmail, email);
                            email.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (email != null)
                    {
                        email.Close();
                        email = null;
                        SetModuleObject(keyEmail, null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - email", exception);
            }
        }

        /// <summary>
        /// Same on/off rule as ConfigureBookmarks, applied to the message module.
        /// </summary>
        public static void ConfigureMessages(Hashtable options)
        {
            try
            {
                Message message = (Message)GetModuleObject(keyMessage);

                if (options.ContainsKey(keyMessage) && options[keyMessage].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (message == null)
                    {
                        message = new Message();
                    }

                    if (!message.initialized)
                    {
                        if (message.Initialize())
                        {
                            message.handler += new Action.ActionEventHandler(Action.Submit);
                            SetModuleObject(keyMessage, message);
                            message.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (message != null)
                    {
                        message.Close();
                        message = null;
                        SetModuleObject(keyMessage, null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("State.Initialize - message", exception);
            }
        }

        /// <summary>
        /// Manages two modules together: the sound module and a ringtone set stored under
        /// "ringtone-set". The ringtone set is built in its own try, so a failure there is logged
        /// and sound still starts. With the option off, both are closed.
        /// </summary>
        public static void ConfigureSounds(Hashtable options)
        {
            try
            {
                Sound sound = (Sound)GetModuleObject(keySound);
                RingtoneSet ringtones = (RingtoneSet)GetModuleObject("ringtone-set");

                if (options.ContainsKey(keySound) && options[keySound].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (sound == null)
                    {
                        sound = new Sound();
                    }

                    try
                    {
                        if (ringtones == null)
                        {
                            ringtones = new RingtoneSet();
                        }

                        if (!ringtones.initialized)
                        {
                            if (ringtones.Initialize())
                            {
                                ringtones.handler += new Action.ActionEventHandler(Action.Submit);
                                moduleObjects["ringtone-set"] = ringtones;
                                ringtones.enabled = true;
                                reconciled = false;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Log("InitializeSounds", exception);
                    }

                    if (!sound.initialized)
                    {
                        if (sound.Initialize())
                        {
                            sound.handler += new Action.ActionEventHandler(Action.Submit);
                            SetModuleObject(keySound, sound);
                            sound.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (sound != null)
                    {
                        sound.Close();
                        sound = null;
                        SetModuleObject(keySound, null);
                    }

                    if (ringtones != null)
                    {
                        ringtones.Close();
                        ringtones = null;
                        SetModuleObject("ringtone-set", null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - sound", exception);
            }
        }

        /// <summary>
        /// Same on/off rule as ConfigureBookmarks, applied to the speed-dial module.
        /// </summary>
        public static void ConfigureSpeedDials(Hashtable options)
        {
            try
            {
                Speeddial speeddial = (Speeddial)GetModuleObject(keySpeedDial);

                if (options.ContainsKey(keySpeedDial) && options[keySpeedDial].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (speeddial == null)
                    {
                        speeddial = new Speeddial();
                    }

                    if (!speeddial.initialized)
                    {
                        if (speeddial.Initialize())
                        {
                            speeddial.handler += new Action.ActionEventHandler(Action.Submit);
                            moduleObjects[keySpeedDial] = speeddial;
                            speeddial.enabled = true;
                            reconciled = false;
                        }
                    }
                }
                else
                {
                    if (speeddial != null)
                    {
                        speeddial.Close();
                        speeddial = null;
                        SetModuleObject(keySpeedDial, null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - speeddial", exception);
            }
        }

        /// <summary>
        /// The theme module comes with three companions stored under "layout-set", "color-set" and
        /// "wallpaper-set". They share one inner try, so an exception from the layout set skips the
        /// color and wallpaper sets for this call, yet the theme itself is still initialized. When
        /// themes are switched off, each of the four that is stored is closed and its key set to
        /// null.
        /// </summary>
        public static void ConfigureThemes(Hashtable options)
        {
            try
            {
                Theme theme = (Theme)GetModuleObject(keyTheme);
                LayoutSet layouts = (LayoutSet)GetModuleObject("layout-set");
                ColorSet colors = (ColorSet)GetModuleObject("color-set");
                WallpaperSet wallpapers = (WallpaperSet)GetModuleObject("wallpaper-set");

                if (options.ContainsKey(keyTheme) && options[keyTheme].ToString() == valueOn && Decider.OkForStandardChangeEvents())
                {
                    if (theme == null)
                    {
                        theme = new Theme();
                    }

                    try
                    {
                        if (layouts == null)
                        {
                            layouts = new LayoutSet();
                        }

                        if (!layouts.initialized)
                        {
                            if (layouts.Initialize())
                            {
                                SetModuleObject("layout-set", layouts);
                                layouts.handler += new Action.ActionEventHandler(Action.Submit);
                                layouts.enabled = true;
                                reconciled = false;
                            }
                        }

                        if (colors == null)
                        {
                            colors = new ColorSet();
                        }

                        if (!colors.initialized)
                        {
                            if (colors.Initialize())
                            {
                                moduleObjects["color-set"] = colors;
                                colors.handler += new Action.ActionEventHandler(Action.Submit);
                                colors.enabled = true;
                                reconciled = false;
                            }
                        }

                        if (wallpapers == null)
                        {
                            wallpapers = new WallpaperSet();
                        }

                        if (!wallpapers.initialized)
                        {
                            if (wallpapers.Initialize())
                            {
                                moduleObjects["wallpaper-set"] = wallpapers;
                                wallpapers.handler += new Action.ActionEventHandler(Action.Submit);
                                wallpapers.enabled = true;
                                reconciled = false;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Log("theme component setup", exception);
                    }

                    // Theme.Initialize returns false once the theme is initialized, so a later "on"
                    // call adds no second handler.
                    if (theme.Initialize())
                    {
                        theme.handler += new Action.ActionEventHandler(Action.Submit);
                        moduleObjects[keyTheme] = theme;
                        theme.enabled = true;
                        reconciled = false;
                    }
                }
                else
                {
                    if (theme != null)
                    {
                        theme.Close();
                        SetModuleObject(keyTheme, null);
                    }

                    if (layouts != null)
                    {
                        layouts.Close();
                        SetModuleObject("layout-set", null);
                    }

                    if (colors != null)
                    {
                        colors.Close();
                        SetModuleObject("color-set", null);
                    }

                    if (wallpapers != null)
                    {
                        wallpapers.Close();
                        SetModuleObject("wallpaper-set", null);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules - themes", exception);
            }
        }

        /// <summary>
        /// Returns false without touching any module until Initialize has succeeded. Each Configure
        /// method catches and logs its own exceptions, so one module failing neither stops the ones
        /// after it nor changes the true result.
        /// </summary>
        public static bool ConfigureModules(Hashtable options)
        {
            try
            {
                if (initialized)
                {
                    ConfigureAlarms(options);
					Thread.Sleep(1);
                    ConfigureAlerts(options);
					Thread.Sleep(1);
                    ConfigureBookmarks(options);
					Thread.Sleep(1);
                    ConfigureCalls(options);
					Thread.Sleep(1);
                    ConfigureContacts(options);
					Thread.Sleep(1);
                    ConfigureMessages(options);
					Thread.Sleep(1);
                    ConfigureSounds(options);
					Thread.Sleep(1);
                    ConfigureSpeedDials(options);
					Thread.Sleep(1);
                    ConfigureThemes(options);
					Thread.Sleep(1);
                    ConfigureMedia(options);
					Thread.Sleep(1);
                    ConfigureEmail(options);
					Thread.Sleep(1);

                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger.Log("InitializeModules", exception);
            }

            return false;
        }

        public static void ClearAssociation()
        {
        }

        /// <summary>
        /// Under syncLocker, a call made while syncing is true is dropped without waiting or
        /// logging. A call refused by Decider.OkForStandardChangeEvents is logged and dropped
        /// unless forceSyncIn is set. syncing is set inside the lock before the work is dispatched,
        /// which keeps a second caller from starting a parallel pass. With async false, DoReconcile
        /// runs on the caller's thread while still holding syncLocker, so other Reconcile callers
        /// block until that pass ends.
        /// </summary>
        public static void Reconcile(bool async, bool forceSyncIn)
        {
            lock (syncLocker)
            {
                if (!syncing)
                {
                    if (Decider.OkForStandardChangeEvents() || forceSyncIn)
                    {
                        syncing = true;
                        stopSyncing = false;
                        Logger.Log("Reconcile stopsyncing set to false");

                        // forceSync is shared static state. A forced pass reapplies
                        // Configuration.Configure here, and DoReconcile clears the flag and calls
                        // Configure again when it finishes.
                        forceSync = forceSyncIn;
                        if (forceSync)
                        {
                            Configuration.Configure();
                        }

                        if (async)
                        {
                            ThreadPool.QueueUserWorkItem(new WaitCallback(DoReconcile));
                        }
                        else
                        {
                            DoReconcile(null);
                        }
                    }
                    else
                    {
                        Logger.Log("State.Reconcile conditions BLOCKING SYNC");
                    }
                }
            }
        }

        /// <summary>
        /// Guards only the check-and-set of syncing in Reconcile; DoReconcile changes syncing
        /// without it.
        /// </summary>
        static object syncLocker = new object();

        /// <summary>
        /// The name is lowercased so GetModuleObject finds it whatever case is used. Storing null
        /// keeps the key with a null value rather than removing it. A null name throws, and so does
        /// a call before Initialize, because the table to lock is still null.
        /// </summary>
        public static void SetModuleObject(string name, Module module)
        {
            lock (moduleObjects)
            {
                moduleObjects[name.ToLower()] = module;
            }
        }

        /// <summary>
        /// Counts keys, including those left with null after a module was closed; switching
        /// bookmarks off does not lower the count. Returns 0 when the table does not exist yet.
        /// </summary>
        public static int GetModuleObjectCount()
        {
            try
            {
                return moduleObjects.Count; 
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Returns null both when the name is absent and when its stored value is null. The second
        /// lookup, with "s" appended to the lowercase name, runs only after the first one threw,
        /// for example because the table is not created or the stored value is not a Module. An
        /// absent key alone does not trigger it.
        /// </summary>
        public static Module GetModuleObject(string name)
        {
            try
            {
                if (moduleObjects.ContainsKey(name.ToLower()))
                {
                    return (Module)moduleObjects[name.ToLower()];
                }
            }
            catch (Exception)
            {
                try
                {
                    return (Module)moduleObjects[name.ToLower() + "s"];
                }
                catch (Exception bonusException)
                {
                    Logger.Log("State.GetModuleObject", bonusException);
                }
            }

            return null;
        }


        public static bool forceSync = false;

        /// <summary>
        /// Modules are reconciled in a fixed order: contacts, calls, messages, bookmarks and speed
        /// dials; then, unless DoNotSyncOneTimeModules is set, alarms, sounds, ringtones, themes,
        /// layouts, colors and wallpapers; and media last. Each module is fetched afresh from
        /// moduleObjects and skipped when absent or switched off. The cleanup after the try also
        /// runs when a module throws, so a failed pass does not leave syncing set.
        /// </summary>
        private static void DoReconcile(Object placeholder)
        {
            try
            {
                Logger.Log("DoReconcile begin");
                // Lowers the priority of whichever thread runs the pass: a pool thread for an
                // asynchronous call, the caller's own thread otherwise.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

                syncing = true;

                // With every module stored and one-time modules allowed, progress reads 6 after
                // speed dials, 12 after wallpapers (alarms add nothing) and 13 after media, then
                // is reset to -1.
                SyncProgress = 1;
				// Cleared here so the check after the last module sees only errors counted since
				// the pass began.
				SyncErrorCount = 0;

                Contact contact = (Contact)GetModuleObject(keyContact);

				// Checking both flags before every module lets StopSyncing or Close end the pass
				// between modules. A module's Reconcile call that has already started is not
				// interrupted from here.
				if (!exitApplication && !stopSyncing && contact != null)
				{
					contact.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}

				Call call = (Call)GetModuleObject(keyCall);

				if (!exitApplication && !stopSyncing && call != null)
				{
					call.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}

				Message message = (Message)GetModuleObject(keyMessage);

				if (!exitApplication && !stopSyncing && message != null)
				{
					message.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}
	
				Bookmark bookmark = (Bookmark)GetModuleObject(keyBookmark);

				if (!exitApplication && !stopSyncing && bookmark != null)
				{
					bookmark.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}

				Speeddial speeddial = (Speeddial)GetModuleObject(keySpeedDial);

				if (!exitApplication && !stopSyncing && speeddial != null)
				{
					speeddial.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}

                if (!DoNotSyncOneTimeModules)
                {
					// Alarms are reconciled without advancing SyncProgress, unlike every other
					// module in the pass.
					Alarm alarm = (Alarm)GetModuleObject(keyAlarm);

					if (!exitApplication && !stopSyncing && alarm != null)
					{
						alarm.Reconcile();
						Thread.Sleep(1);
					}

					Sound sound = (Sound)GetModuleObject(keySound);

					if (!exitApplication && !stopSyncing && sound != null)
					{
						sound.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}

					RingtoneSet ringtones = (RingtoneSet)GetModuleObject("ringtone-set");

					if (!exitApplication && !stopSyncing && ringtones != null)
					{
						ringtones.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}

					Theme theme = (Theme)GetModuleObject(keyTheme);

					if (!exitApplication && !stopSyncing && theme != null)
					{
						theme.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}

					LayoutSet layoutSet = (LayoutSet)GetModuleObject("layout-set");

					if (!exitApplication && !stopSyncing && layoutSet != null)
					{
						layoutSet.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}

					ColorSet colorSet = (ColorSet)GetModuleObject("color-set");

					if (!exitApplication && !stopSyncing && colorSet != null)
					{
						colorSet.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}

					WallpaperSet wallpaperSet = (WallpaperSet)GetModuleObject("wallpaper-set");

					if (!exitApplication && !stopSyncing && wallpaperSet != null)
					{
						wallpaperSet.Reconcile();
						SyncProgress++;
						Thread.Sleep(1);
					}
                }

				Media media = (Media)GetModuleObject(keyMedia);

				if (!exitApplication && !stopSyncing && media != null)
				{
					media.Reconcile();
					SyncProgress++;
					Thread.Sleep(1);
				}

				// When any of the three conditions fails, reconciled keeps its previous value and
				// only a log line is written.
				if (!stopSyncing && QueueLength == 0 && SyncErrorCount == 0)
				{
					Logger.Log("State.Reconcile setting reconciled to true");

					reconciled = true;
				}
				else
				{
					Logger.Log("Reconcile would have triggered SyncFailedEvent");
				}


            }
            catch (Exception exception)
            {
                Logger.Log("DoReconcile", exception);
            }

			// A stopped pass drops whatever is still queued and raises SyncFailedEvent. A pass
			// that merely ended with errors or a non-empty queue does not raise it.
			if (stopSyncing)
			{
				Action.ClearQueue();

				stopSyncing = false;

                SyncFailedEvent.Trigger();
			}

			// Cleared on both paths so the flag does not outlive this pass.
			stopSyncing = false;

			Logger.Log("DoReconcile stopsyncing set to false");

			// syncing is cleared before the closing Configure call and before progress returns to
			// -1, so a new Reconcile may start while this thread is still finishing.
			syncing = false;

            if (forceSync)
            {
                forceSync = false;
                Configuration.Configure();
            }

            SyncProgress = -1;

            // Contact notifications are switched on at the end of every pass that gets this far,
            // whatever its outcome.
            Contact.NotificationsOn = true; 

            Logger.Log("DoReconcile end");
        }

        /// <summary>
        /// Resets only the Command side; module and sync state are left as they are.
        /// </summary>
        public static void Reset()
        {
            Command.Reset();
        }

		/// <summary>
		/// Makes Close run once. A second call returns at once, even if the first one failed part
		/// way.
		/// </summary>
		static bool stateClosing = false;

        /// <summary>
        /// Sets exitApplication first so a running DoReconcile stops at its next module. It then
        /// closes Command and Signal, every stored module and finally the Outlook session. A null
        /// module entry is skipped, and one module's exception does not stop the rest. An exception
        /// from Command, Signal or a missing table skips everything after it and is logged.
        /// moduleObjects is not emptied.
        /// </summary>
        public static void Close()
        {
            try
            {
				if (stateClosing)
				{
					return;
				}

				stateClosing = true;

                Logger.Log("State.Close =======");

                exitApplication = true;

				Command.Close();
				Signal.Close();

                foreach(DictionaryEntry dictionaryEntry in moduleObjects)
                {
                    try
                    {
                        Module module = (Module)dictionaryEntry.Value;

                        if (module != null)
                        {
                            module.Close();
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Log("State.Close modules", exception);
                    }
                }

				if (outlook != null)
				{
					outlook.Dispose();
				}

                Logger.Log("State.Close successful ====== PRILEVIO LIBRARY CLOSED");
            }
            catch (Exception exception)
            {
                Logger.Log("State.Close exception ======", exception);
            }
        }

        #region Registry
        /// <summary>
        /// Path stays null until Initialize sets it, so reading CallLog earlier yields just
        /// "\CallLog".
        /// </summary>
        public class Registry
        {
            public const string keySyncTime = "sync_time";

            public static string Path;

            public static string CallLog
            {
                get 
                {
                    return Path + "\\CallLog";
                }
            }
        }
        #endregion
    }
}
