/*
 * A focusable text control that paints its Text and, while focused, an outline in the parent's
 * ForeColor, repainting whenever focus changes. Up and Down move focus to the previous or next
 * sibling in the parent's Controls order, stopping at either end, and any key press raises Click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio {
	public class TestControl : System.Windows.Forms.Control {

		protected override void OnGotFocus(System.EventArgs e) {
			base.OnGotFocus (e);
			this.Invalidate();
		}
		protected override void OnKeyDown(KeyEventArgs e) {
			switch (e.KeyValue) {
				case (int)Keys.Up:
					{
					int n = this.Parent.Controls.IndexOf(this);
					if (n > 0)
						this.Parent.Controls[n-1].Focus();
					break; }
				case (int)Keys.Down:
					{
					int n = this.Parent.Controls.IndexOf(this);
					if (n < this.Parent.Controls.Count-1)
						this.Parent.Controls[n+1].Focus();
					break; }
				default:
					break;
			}
			base.OnKeyDown(e);
		}
		protected override void OnKeyPress(KeyPressEventArgs e) {
			// Click handlers receive null event arguments from a key press.
			OnClick(null);
		}
		protected override void OnLostFocus(System.EventArgs e) {
			base.OnLostFocus(e);
			this.Invalidate();
		}
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) {
			base.OnMouseDown (e);
		}
		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) {
			base.OnMouseUp (e);
		}
		protected override void OnClick(EventArgs e) {
			base.OnClick (e);
		}

		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
			using (SolidBrush brush = new SolidBrush(this.ForeColor))
				e.Graphics.DrawString(this.Text, this.Font, brush, 2, 2);

			if (this.Focused) {
				// One pixel is taken off width and height because DrawRectangle covers one pixel
				// more than its size, which keeps the outline inside the control.
				Rectangle r = new Rectangle(0,0,this.Width-1,this.Height-1);
				using (Pen pen = new Pen(this.Parent.ForeColor))
					e.Graphics.DrawRectangle(pen, r);
			}
		}
	}
}
