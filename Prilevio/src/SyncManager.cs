/*
 * Declares open, close, start, stop, sync start, sync stop and configure operations, each of which
 * throws NotSupportedException when called; only the constructor returns normally.
 */
using System;

namespace Prilevio
{
	/// <summary>
	/// Summary description for SyncManager.
	/// </summary>
	public class SyncManager
	{
		public SyncManager()
		{
		}

		public void Open()
		{
			throw new NotSupportedException();
		}

		public void Close()
		{
			throw new NotSupportedException();
		}

		public void Start()
		{
			throw new NotSupportedException();
		}

		public void Stop()
		{
			throw new NotSupportedException();
		}

		public void StopSync()
		{
			throw new NotSupportedException();
		}

		public void StartSync()
		{
			throw new NotSupportedException();
		}

		public void Configure()
		{
			throw new NotSupportedException();
		}
		
	}
}
