/*
 * Holds one typed device value and raises changed with the state type and the new value whenever a
 * set actually changes it, or on demand through Trigger.
 */
using System;

namespace AlvoVik
{
	public class StateChangeEventArgs : EventArgs
	{
		public readonly StateType	changedState;
		public readonly object		newValue;

		public StateChangeEventArgs(StateType changedStateIn, object newValueIn)
		{
			changedState	= changedStateIn;
			newValue		= newValueIn;
		}
	}

	public class DeviceState
	{
		public event StateChangeEventHandler	changed;

		private StateType			stateType;
		private object				currentValue;
		
		public DeviceState(StateType stateTypeIn)
		{
			stateType	= stateTypeIn;
		}

		protected virtual void OnChange(StateType state, object value)
		{
			if(changed != null)
				changed(this, new StateChangeEventArgs(state, value));
		}

		//Sometimes we need to trigger a sync without value changes.
		public void Trigger()
		{
			OnChange(stateType, null);
		}

		public object Value
		{
			get
			{
				return currentValue;
			}

			set
			{
				try
				{
					// Null always fires the event, even when the stored value is already null. A
					// non-null value fires only when Equals reports a difference, so setting the
					// same value twice notifies once.
					if(value == null || !value.Equals(currentValue))
					{
						currentValue	= value;
						OnChange(stateType, value);
					}
				}
				catch(Exception)
				{
					Logger.Log("DeviceState.set");
				}
			}
		}
	}
}
