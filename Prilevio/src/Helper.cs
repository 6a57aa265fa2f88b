using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using AlvoVik;

namespace Prilevio
{
	/// <summary>
	/// Window and image helpers for the forms, and the user's state read from the server.
	/// </summary>
	public static class Helper
	{
		public enum SHFS { SHOWSTARTICON = 0x10, HIDESTARTICON = 0x20 }

		[DllImport("aygshell")]
		public static extern bool SHFullScreen(IntPtr hwnd, SHFS state);

		[DllImport("aygshell")]
		private static extern IntPtr SHFindMenuBar(IntPtr hwnd);

		private const int SHCMBM_OVERRIDEKEY = 0x0593;
		private const int VK_TBACK = 0x1B;
		private const int SHMBOF_NODEFAULT_NOTIFY = 0x3;

		/// <summary>
		/// The handle of the program's window that has the mouse capture.
		/// </summary>
		public static IntPtr GetCapture()
		{
			foreach (Form form in Application.OpenForms)
				if (form.Capture)
					return form.Handle;
			return IntPtr.Zero;
		}

		public static IntPtr GetForegroundWindow()
		{
			Form form = Form.ActiveForm;
			return form == null ? IntPtr.Zero : form.Handle;
		}

		public static void MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint)
		{
			Control control = Control.FromHandle(hwnd);
			if (control == null)
				return;
			control.Bounds = new Rectangle(x, y, width, height);
			if (repaint)
				control.Refresh();
		}

		/// <summary>
		/// Lets the form have the Back key (as Escape) instead of the system's menu bar.
		/// </summary>
		public static void EnableBackKey(Form form)
		{
			IntPtr menuBar = SHFindMenuBar(form.Handle);
			if (menuBar != IntPtr.Zero)
				OpenNETCF.Win32.Win32Window.SendMessage(menuBar, SHCMBM_OVERRIDEKEY, VK_TBACK, SHMBOF_NODEFAULT_NOTIFY << 16 | SHMBOF_NODEFAULT_NOTIFY);
		}

		/// <summary>
		/// Fills the screen's working area, as Home does, and doubles each control's font on
		/// big-font screens and its height on high-resolution ones.
		/// </summary>
		public static void ScaleControls(Form form)
		{
			form.Bounds = Screen.PrimaryScreen.WorkingArea;
			foreach (Control ctrl in form.Controls)
			{
				ctrl.Font = new Font(ctrl.Font.Name, Client.BigFonts ? ctrl.Font.Size * 2 : ctrl.Font.Size, ctrl.Font.Style);
				ctrl.Height = Client.Hires ? ctrl.Height * 2 : ctrl.Height;
			}
		}

		/// <summary>
		/// Stacks the form's controls top to bottom across its full width.
		/// </summary>
		public static void StackControls(Form form)
		{
			int top = 2;
			foreach (Control ctrl in form.Controls)
			{
				ctrl.Left = 2;
				ctrl.Width = form.ClientSize.Width - 4;
				ctrl.Top = top;
				top += ctrl.Height;
			}
		}

		/// <summary>
		/// A copy of the image scaled by factor.
		/// </summary>
		public static Image ResizeImage(Image image, float factor)
		{
			Bitmap resized = new Bitmap((int)(image.Width * factor), (int)(image.Height * factor));
			using (Graphics g = Graphics.FromImage(resized))
				g.DrawImage(image, new Rectangle(0, 0, resized.Width, resized.Height), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
			return resized;
		}

		/// <summary>
		/// Thread pool callback: reads the user's newest status post from the server into the Home
		/// form given, then refreshes it.
		/// </summary>
		public static void GetUserState(object home)
		{
			try
			{
				Rest posts = new Rest("post", "read", new Hashtable(), false);
				if (posts.DoHttpRequest() && posts.serverResponse != null)
				{
					ArrayList list = Hash.GetParameters(Hash.FromXml(posts.serverResponse));
					Hashtable newest = (Hashtable)list[list.Count - 1];
					if (newest.ContainsKey("body"))
						((Home)home).MessageFromServer = newest["body"].ToString();
				}
				((Home)home).UpdateUISafe();
			}
			catch (Exception e)
			{
				Logger.Log("Helper.GetUserState", e);
			}
		}
	}
}
