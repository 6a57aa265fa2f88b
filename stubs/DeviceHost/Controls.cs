// Stand-in for the device controls the code uses: OpenNETCF.Windows.Forms.WebBrowser, here a
// read-only text view of the file it navigates to, and Microsoft.WindowsCE.Forms.InputPanel (the
// soft keyboard, which a desktop has none of; the code only tests controls against its type).
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public class WebBrowser : TextBox
	{
		private int zoom;

		public WebBrowser()
		{
			Multiline = true;
			ReadOnly = true;
			ScrollBars = ScrollBars.Both;
		}

		/// <summary>Text size, 0 (smallest) to 4.</summary>
		public int Zoom
		{
			get { return zoom; }
			set { zoom = value; Font = new Font(FontFamily.GenericMonospace, 6 + 2 * value); }
		}

		/// <summary>Shows the text of the file a file:// address names.</summary>
		public void Navigate(string url)
		{
			string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				Text = reader.ReadToEnd();
		}
	}
}

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : System.ComponentModel.Component
	{
	}
}
