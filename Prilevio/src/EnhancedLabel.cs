using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	/// <summary>
	/// Text placed by TextAlign, with a one-pixel shadow when ShadowColor is set, and a frame
	/// while it has the focus.
	/// </summary>
	public class EnhancedLabel : EnhancedControl
	{
		public Color ShadowColor = Color.Empty;
		public ContentAlignment TextAlign = ContentAlignment.TopLeft;

		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				// ContentAlignment keeps one bit per cell: 0x222 is the centre column, 0x444 the
				// right one, 0x070 the middle row and 0x700 the bottom one.
				int align = (int)TextAlign;
				StringFormat format = new StringFormat();
				format.Alignment = (align & 0x222) != 0 ? StringAlignment.Center : (align & 0x444) != 0 ? StringAlignment.Far : StringAlignment.Near;
				format.LineAlignment = (align & 0x070) != 0 ? StringAlignment.Center : (align & 0x700) != 0 ? StringAlignment.Far : StringAlignment.Near;

				RectangleF r = new RectangleF(2, 1, Width - 4, Height - 2);
				if (!ShadowColor.IsEmpty)
				{
					SolidBrush shadow = new SolidBrush(ShadowColor);
					e.Graphics.DrawString(Text, Font, shadow, new RectangleF(r.X + 1, r.Y + 1, r.Width, r.Height), format);
					shadow.Dispose();
				}
				SolidBrush fore = new SolidBrush(ForeColor);
				e.Graphics.DrawString(Text, Font, fore, r, format);
				fore.Dispose();

				if (Focused && Focusable)
				{
					Pen pen = new Pen(Color.DarkGray);
					e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
					pen.Dispose();
				}
			}
			catch { }
		}
	}
}
