using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	/// <summary>
	/// A control Home can focus and select from the keys: ActionText is what the left soft key
	/// says for it, and OnClick is public so a key or a menu can click it.
	/// </summary>
	public class EnhancedControl : Control
	{
		public string ActionText = "";
		public bool Focusable = true;

		public new void OnClick(EventArgs e)
		{
			base.OnClick(e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}

		/// <summary>
		/// The part of the form's background under the control is drawn, so it looks transparent.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (this.BackgroundImage != null)
				e.Graphics.DrawImage(this.BackgroundImage, 0, 0, this.Bounds, GraphicsUnit.Pixel);
			else
				base.OnPaintBackground(e);
		}
	}
}
