using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
	/// <summary>
	/// The sync line of the home screen: the status text on the left, the ActionText on the right
	/// and, when Percentage is above 0, a bar along the bottom filled to that percentage.
	/// </summary>
	public class EnhancedSyncStatus : EnhancedControl
	{
		public int Percentage = 0;

		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				Graphics g = e.Graphics;
				int bar = Height / 5;
				SolidBrush fore = new SolidBrush(ForeColor);
				SizeF action = g.MeasureString(ActionText, Font);
				g.DrawString(ActionText, Font, fore, Width - action.Width - 2, 1);
				g.DrawString(Text, Font, fore, new RectangleF(2, 1, Width - action.Width - 6, Height - bar - 1));

				if (Percentage > 0)
				{
					g.FillRectangle(fore, 2, Height - bar - 1, (Width - 4) * Percentage / 100, bar);
					Pen outline = new Pen(ForeColor);
					g.DrawRectangle(outline, 2, Height - bar - 1, Width - 5, bar);
					outline.Dispose();
				}
				fore.Dispose();

				if (Focused && Focusable)
				{
					Pen pen = new Pen(Color.DarkGray);
					g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
					pen.Dispose();
				}
			}
			catch { }
		}
	}
}
