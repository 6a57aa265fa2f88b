/*
 * Handles the welcome dialog's two menu commands and lays out its labels. Next closes the form
 * with OK, while Exit asks for confirmation and closes with Cancel only on Yes. The Resize handler
 * stacks the body labels using spacing chosen from Client.Hires and Client.Square, and Load sets
 * every control's height by orientation.
 */
using System;
using System.Windows.Forms;

namespace Prilevio
{
	public partial class WelcomeForm : Form
	{

		private bool Landscape
		{
			get
			{
				return Width > Height;
			}
		}

		private void NextMenu_Click( object sender, EventArgs e )
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void ExitMenu_Click( object sender, EventArgs e )
		{
			if ( MessageBox.Show( "Are you sure you want to exit without setting up sync?", "Prilevio", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
			{
				DialogResult = DialogResult.Cancel;
				Close();
			}
		}

		private void WelcomeForm_Resize( object sender, EventArgs e )
		{
			// With Client.Hires true and Client.Square false, BodyLabel1 sits at 100 and
			// BodyLabel2 at 210.
			int DefaultPos = Client.Hires ? 100 : 50;
			int Delta = Client.Hires ? 110 : 55;

			if ( Client.Square )
			{
				Delta = Client.Hires ? 90 : 45;
			}
			foreach ( Control ctrl in Controls )
			{
				if ( ctrl is Label )
				{
					ctrl.Left = 2;
					ctrl.Width = Width - 4;
				}
			}
			this.BodyLabel1.Top = DefaultPos;
			DefaultPos += Delta;
			this.BodyLabel1.BringToFront();

			this.BodyLabel2.Top = DefaultPos;
			DefaultPos += Delta;
			this.BodyLabel2.BringToFront();

			// The third label is moved above the others and hidden.
			this.BodyLabel3.Top = 20;
			DefaultPos += Delta;
			this.BodyLabel3.Hide();

			this.WelcomeLabel.Top = 3;
		}

		private void WelcomeForm_Load( object sender, EventArgs e )
		{
			int factor = Client.Hires ? 2 : 1;
			foreach ( Control ctrl in Controls )
			{
				// In portrait with Client.Hires true, this gives 60 * 2 = 120.
				ctrl.Height = ( Landscape ? 42 : 60 ) * factor;
			}
		}
	}
}
