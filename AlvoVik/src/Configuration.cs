using System;
using System.Collections;
using Microsoft.WindowsMobile;
using Microsoft.WindowsMobile.Status;

namespace AlvoVik
{
	//*************************************************
    //*  The Configuration class is responsible for
    //*  application settings, such as how frequently 
	//*  to perform heartbeat
    //*************************************************
	public class Configuration
	{
        //*****************************************************
        //*  Key values
        //*****************************************************
        public const string valueTrue = "true";
        /// <summary>
        /// Setting keys and values compared exactly, with case, by Configure.
        /// </summary>
        public const string valueFalse = "false";
		public const string keyDataTransfer = "data-transfer";
		public const string valueDataTransferManual = "manual";
        public const string valueDataTransferAutomatic = "automatic";
		public const string keyDataTransferMedia = "media-data-transfer";
		public const string keySyncWhileRoaming = "sync-while-roaming";

        //*****************************************************
        //*  Security filtering options
        //*  The following enums are used to determine how
        //*  protective the application should be of 
        //*  various conditions.  Presumably, these settings
        //*  would be controlled by the user in the UI.
        //*  The options allow the user to limit 
        //*  backup in the event one of these values
        //*  is determined to be of potential concern
        //*****************************************************

		// Enumerate Battery level filtering options
		private enum BatteryProtection { Off, Low, Medium, High }

		// Enumerate traffic filtering options
		private enum TrafficProtection { Off, Low, Medium, High, Always }

		// Enumerate SMS Level filtering options
		private enum SmsProtection { Off, Low, Medium, High }

        //*****************************************************
        //*  User Configuration options
        //*****************************************************
        public enum DataTransferSetting { Manual, Automatic }

		public static int HeartbeatInterval
		{
			get 
			{
				return Command.HeartbeatInterval;
			}
			set
			{
				Command.HeartbeatInterval = value;
			}
		}
        public static DataTransferSetting DataTransfer
		{
			get 
			{
				return m_dataTransferSetting;
			}
			set
			{
				m_dataTransferSetting = value;
			}
		}
		private static DataTransferSetting m_dataTransferSetting;

        public static DataTransferSetting MediaTransfer
		{
			get 
			{
				return m_mediaTransferSetting;
			}
			set
			{
				m_mediaTransferSetting = value;
			}
		}
		private static DataTransferSetting m_mediaTransferSetting;

		public static bool SyncWhileRoaming
		{
			get 
			{
				return m_syncWhileRoaming;
			}
			set
			{
				m_syncWhileRoaming = value;
			}
		}
		private static bool m_syncWhileRoaming;

		public static System.Collections.Hashtable serverOptions = new System.Collections.Hashtable();

		public static string PushHost
		{
			set{pushhost=value;}
			get{return pushhost;}
		}
		public static int PushPort
		{
			set{pushport=value;}
			get{return pushport;}
		}
		private static string pushhost;
		private static int pushport;
		public static string UserGuid;
		private static string m_deviceGuid = null;

		public static string deviceGuid
		{
			set{ m_deviceGuid = value; }
			get{ return m_deviceGuid;}
		}
		public static bool deviceLogfile
		{
			get{return m_deviceLogfile;}
			set{m_deviceLogfile=value;}
		}
		private static bool m_deviceLogfile=true;

        private static Hashtable options = null;
        public static bool Configure()
        {
            return Configure(options);
        }

        /// <summary>
        /// Reads the three transfer settings from a copy of optionsIn; any missing or unmatched
        /// value gives Manual or false. A null optionsIn is logged and returns false, as does the
        /// parameterless form before any options were set.
        /// </summary>
        public static bool Configure(Hashtable optionsIn)
        {
            try
            {
                options = (Hashtable)optionsIn.Clone();

                //*****************************************
                //*  Evaluate the data transfer setting
                //*****************************************
                if (Hash.AssertKeyValue(options, keyDataTransfer, valueDataTransferAutomatic))
                    DataTransfer = DataTransferSetting.Automatic;
                else
                    DataTransfer = DataTransferSetting.Manual;

                //*****************************************
                //*  Evaluate the media data transfer setting
                //*****************************************
                if (Hash.AssertKeyValue(options, keyDataTransferMedia, valueDataTransferAutomatic))
                    MediaTransfer = DataTransferSetting.Automatic;
                else
                    MediaTransfer = DataTransferSetting.Manual;

                //*****************************************
                //*  Evaluate the default roaming policy
                //*****************************************
                if (Hash.AssertKeyValue(options, keySyncWhileRoaming, Configuration.valueTrue))
                    SyncWhileRoaming = true;
                else
                    SyncWhileRoaming = false;

                //
                // notify modules of config changes
                if (State.initialized)
                {
                    // Modules are reconfigured only when automatic transfer is on or a sync is
                    // being forced.
                    if (DataTransfer == DataTransferSetting.Automatic || State.forceSync)
                        State.ConfigureModules(options);

                    Command.Update();
                }

                // A sync already running is asked to stop once the new settings forbid standard
                // transfers.
                if (!Decider.OkForStandardChangeEvents() && State.syncing)
                {
                    Logger.Log("Configuration stopSyncing set to true");
                    State.stopSyncing = true;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Log("Configuration.Configure", e);
            }
            return false;
        }
	}
}
