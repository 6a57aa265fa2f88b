// Stand-in for OpenNETCF.Threading (MutexEx, EventWaitHandle, EventResetMode). Unnamed events are
// System.Threading ones. Named objects must be seen by other processes, which Mono's named kernel
// objects are not, so they live as files in the working directory (the device): a mutex is the
// locked file "<name>.mutex", a named event is signalled while the file "<name>.event" exists.
using System;
using System.IO;
using System.Threading;

namespace OpenNETCF.Threading
{
	public enum EventResetMode { AutoReset, ManualReset }

	public class MutexEx
	{
		private FileStream file;

		/// <summary>createdNew is false when another holder (of any process) has the name.</summary>
		public MutexEx(bool initiallyOwned, string name, out bool createdNew)
		{
			createdNew = false;
			try
			{
				// FileShare.None keeps out this process, the lock keeps out the others.
				file = new FileStream(name + ".mutex", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				file.Lock(0, 1);
				createdNew = true;
			}
			catch (IOException)
			{
				if (file != null) file.Dispose();
				file = null;
			}
		}
	}

	public class EventWaitHandle
	{
		private readonly System.Threading.EventWaitHandle local;
		private readonly string file;
		private readonly bool autoReset;

		public EventWaitHandle(bool initialState, EventResetMode mode)
		{
			local = new System.Threading.EventWaitHandle(initialState, mode == EventResetMode.AutoReset ? System.Threading.EventResetMode.AutoReset : System.Threading.EventResetMode.ManualReset);
		}

		public EventWaitHandle(bool initialState, EventResetMode mode, string name)
		{
			file = name + ".event";
			autoReset = mode == EventResetMode.AutoReset;
			if (initialState) Set(); else Reset();
		}

		public bool Set()
		{
			if (local != null) return local.Set();
			System.IO.File.WriteAllText(file, "");
			return true;
		}

		public bool Reset()
		{
			if (local != null) return local.Reset();
			System.IO.File.Delete(file);
			return true;
		}

		public bool WaitOne()
		{
			return WaitOne(Timeout.Infinite, false);
		}

		public bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			if (local != null) return local.WaitOne(millisecondsTimeout, exitContext);
			int start = Environment.TickCount;
			while (!Take())
			{
				if (millisecondsTimeout != Timeout.Infinite && Environment.TickCount - start >= millisecondsTimeout)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		// An auto-reset event is taken by one waiter only: the rename succeeds for one of them.
		private bool Take()
		{
			if (!autoReset) return System.IO.File.Exists(file);
			string taken = file + "." + Guid.NewGuid().ToString("N");
			try { System.IO.File.Move(file, taken); }
			catch (IOException) { return false; }
			System.IO.File.Delete(taken);
			return true;
		}

		public void Close()
		{
			if (local != null) local.Close();
		}
	}
}
