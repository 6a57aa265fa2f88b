// Stand-in for the device's message loop types: OpenNETCF.Windows.Forms.ApplicationEx and
// IMessageFilter, and Microsoft.WindowsCE.Forms.Message. Run runs the form under Windows Forms and
// passes every window message of its loop through the added filters; Post delivers a message
// (as another program on the device would post one) through the same filters on the UI thread.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	/// <summary>A window message.</summary>
	public struct Message
	{
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
	}
}

namespace OpenNETCF.Windows.Forms
{
	/// <summary>Sees each window message before it is dispatched; true consumes it.</summary>
	public interface IMessageFilter
	{
		bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m);
	}

	public static class ApplicationEx
	{
		private static readonly List<IMessageFilter> filters = new List<IMessageFilter>();
		private static Form mainForm;

		private class Adapter : System.Windows.Forms.IMessageFilter
		{
			public bool PreFilterMessage(ref System.Windows.Forms.Message m)
			{
				return Filter(m.Msg, m.WParam, m.LParam);
			}
		}

		public static void Run(Form form)
		{
			mainForm = form;
			Adapter adapter = new Adapter();
			Application.AddMessageFilter(adapter);
			try { Application.Run(form); }
			finally { Application.RemoveMessageFilter(adapter); }
		}

		public static void AddMessageFilter(IMessageFilter filter)
		{
			lock (filters) filters.Add(filter);
		}

		public static void RemoveMessageFilter(IMessageFilter filter)
		{
			lock (filters) filters.Remove(filter);
		}

		/// <summary>Posts a message to the loop of the main (or first open) form; dropped when there is none.</summary>
		public static void Post(int msg, IntPtr wParam, IntPtr lParam)
		{
			Form form = mainForm;
			if (form == null || form.IsDisposed)
				form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
			if (form != null && form.IsHandleCreated)
				form.BeginInvoke(new MethodInvoker(delegate { Filter(msg, wParam, lParam); }));
		}

		private static bool Filter(int msg, IntPtr wParam, IntPtr lParam)
		{
			IMessageFilter[] current;
			lock (filters) current = filters.ToArray();
			Microsoft.WindowsCE.Forms.Message m = new Microsoft.WindowsCE.Forms.Message { Msg = msg, WParam = wParam, LParam = lParam };
			foreach (IMessageFilter filter in current)
				if (filter.PreFilterMessage(ref m))
					return true;
			return false;
		}
	}
}
