using Microsoft.WindowsMobile.Status;
using Microsoft.Win32;

namespace AlvoVik
{
	public class Decider
	{
		public Decider()
		{
		}

        /// <summary>
        /// False only when the phone reports roaming and roaming sync is off; every false answer
        /// from this class also clears State.reconciled.
        /// </summary>
        public static bool OkToConnect()
        {
			if( SystemState.PhoneRoaming // If we are "roaming" and we're not supposed to sync...
				&& !Configuration.SyncWhileRoaming)
			{
				State.reconciled=false;
				return false;
			}
            return true;
        }


		/// <summary>
		/// Forced sync overrides the manual setting, but never the roaming rule checked first.
		/// </summary>
		public static bool OkForStandardChangeEvents()
		{
			// Optimistic Model - wait for data to be explicitly forbiddon before stopping sync
			if( !OkToConnect())
			{
				State.reconciled=false;
				return false;
			}

			if (State.forceSync)
				return true;

			if(Configuration.DataTransfer == Configuration.DataTransferSetting.Automatic)
				return true;

			State.reconciled=false;
			return false;
		}

		public static bool OkForMediaChangeEvents()
		{
			return OkForStandardChangeEvents();
		}

		/// <summary>
		/// A low or critical battery blocks large transfers unless it is charging.
		/// </summary>
		public static bool OkForLargeTransfers()
		{
			BatteryState b = SystemState.PowerBatteryState;	

			if(((b & BatteryState.Low)==BatteryState.Low)||((b & BatteryState.Critical)==BatteryState.Critical)) //battery is low
			{
				if(((b & BatteryState.Charging)==BatteryState.Charging))
				{
					return true; // low but charging, do it anyway
				}
				State.reconciled=false;
				return false;
			}
			return true;
		}

		public static bool OkToSendSMS()
		{return true;
		}
	}
}
