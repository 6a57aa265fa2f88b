// Stand-in for OpenNETCF.Win32: Registry/RegistryKey over Microsoft.Win32 (Mono keeps the
// registry in files), and Win32Window over the open Forms of this process (every form counts as
// a window of the device's form class).
using System;
using System.Reflection;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
	public static class Registry
	{
		public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
	}

	public class RegistryKey
	{
		private readonly Microsoft.Win32.RegistryKey key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		/// <summary>Null when the subkey does not exist.</summary>
		public RegistryKey OpenSubKey(string name, bool writable)
		{
			Microsoft.Win32.RegistryKey sub = key.OpenSubKey(name, writable);
			return sub == null ? null : new RegistryKey(sub);
		}

		public void SetValue(string name, object value)
		{
			key.SetValue(name, value);
		}

		public void Close()
		{
			key.Close();
		}
	}

	public static class Win32Window
	{
		/// <summary>The open form titled windowName; any class name matches.</summary>
		public static IntPtr FindWindow(string className, string windowName)
		{
			foreach (Form form in Application.OpenForms)
				if (form.Text == windowName)
					return form.Handle;
			return IntPtr.Zero;
		}

		public static IntPtr GetActiveWindow()
		{
			Form form = Form.ActiveForm;
			return form == null ? IntPtr.Zero : form.Handle;
		}

		public static bool SetForegroundWindow(IntPtr hWnd)
		{
			Form form = Control.FromHandle(hWnd) as Form;
			if (form == null)
				return false;
			form.Activate();
			return true;
		}

		/// <summary>Runs the window procedure of the form hWnd names, or of every form for HWND_BROADCAST.</summary>
		public static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
		{
			MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
			int result = 0;
			foreach (Form form in new System.Collections.ArrayList(Application.OpenForms))
			{
				if (hWnd != (IntPtr)0xffff && form.Handle != hWnd)
					continue;
				object[] args = { System.Windows.Forms.Message.Create(form.Handle, msg, (IntPtr)wParam, (IntPtr)lParam) };
				form.Invoke(new MethodInvoker(delegate { wndProc.Invoke(form, args); }));
				result = ((System.Windows.Forms.Message)args[0]).Result.ToInt32();
			}
			return result;
		}
	}
}
