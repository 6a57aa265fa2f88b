/*
 * Lets the user choose which kinds of phone data are synced, keeping each choice as an "on" or
 * "off" string in a Hashtable keyed by item name. On Load the form enlarges its controls for
 * big-font or high-resolution screens, takes the table from Client.Options and sets each check box
 * from it. After that, each box's handler writes its key back whenever the box changes state.
 * Closing the form stores the table back into Client.Options, and Resize lays the visible boxes
 * out in rows.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

using AlvoVik;

namespace Prilevio
{
	public class ItemsToSyncForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.CheckBox checkCalls;
		private System.Windows.Forms.CheckBox checkMessages;
		private System.Windows.Forms.CheckBox checkContacts;
		private System.Windows.Forms.CheckBox checkMedia;
		private System.Windows.Forms.CheckBox checkBookmark;
		private System.Windows.Forms.CheckBox checkRingAndTheme;
		private System.Windows.Forms.CheckBox checkAlarms;
		private System.Windows.Forms.MenuItem miAll;
		private System.Windows.Forms.MenuItem miDone;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.CheckBox checkSpeedDial;

		Hashtable options = new Hashtable();

		public ItemsToSyncForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.miDone = new System.Windows.Forms.MenuItem();
            this.miAll = new System.Windows.Forms.MenuItem();
            this.checkCalls = new System.Windows.Forms.CheckBox();
            this.checkMessages = new System.Windows.Forms.CheckBox();
            this.checkContacts = new System.Windows.Forms.CheckBox();
            this.checkMedia = new System.Windows.Forms.CheckBox();
            this.checkBookmark = new System.Windows.Forms.CheckBox();
            this.checkRingAndTheme = new System.Windows.Forms.CheckBox();
            this.checkAlarms = new System.Windows.Forms.CheckBox();
            this.checkSpeedDial = new System.Windows.Forms.CheckBox();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.miDone);
            this.mainMenu1.MenuItems.Add(this.miAll);
            // 
            // miDone
            // 
            this.miDone.Text = "Done";
            this.miDone.Click += new System.EventHandler(this.miDone_Click);
            // 
            // miAll
            // 
            this.miAll.Text = "All";
            this.miAll.Click += new System.EventHandler(this.miAll_Click);
            // 
            // checkCalls
            // 
            this.checkCalls.Checked = true;
            this.checkCalls.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkCalls.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkCalls.Location = new System.Drawing.Point(3, 0);
            this.checkCalls.Size = new System.Drawing.Size(152, 22);
            this.checkCalls.Text = "Calls";
            this.checkCalls.CheckStateChanged += new System.EventHandler(this.checkCalls_CheckStateChanged);
            // 
            // checkMessages
            // 
            this.checkMessages.Checked = true;
            this.checkMessages.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkMessages.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkMessages.Location = new System.Drawing.Point(3, 22);
            this.checkMessages.Size = new System.Drawing.Size(152, 22);
            this.checkMessages.Text = "Messages";
            this.checkMessages.CheckStateChanged += new System.EventHandler(this.checkMessages_CheckStateChanged);
            // 
            // checkContacts
            // 
            this.checkContacts.Checked = true;
            this.checkContacts.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkContacts.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkContacts.Location = new System.Drawing.Point(3, 44);
            this.checkContacts.Size = new System.Drawing.Size(152, 22);
            this.checkContacts.Text = "Contacts";
            this.checkContacts.CheckStateChanged += new System.EventHandler(this.checkContacts_CheckStateChanged);
            // 
            // checkMedia
            // 
            this.checkMedia.Checked = true;
            this.checkMedia.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkMedia.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkMedia.Location = new System.Drawing.Point(3, 66);
            this.checkMedia.Size = new System.Drawing.Size(152, 22);
            this.checkMedia.Text = "Photos and Videos";
            this.checkMedia.CheckStateChanged += new System.EventHandler(this.checkMedia_CheckStateChanged);
            // 
            // checkBookmark
            // 
            this.checkBookmark.Checked = true;
            this.checkBookmark.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBookmark.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkBookmark.Location = new System.Drawing.Point(3, 88);
            this.checkBookmark.Size = new System.Drawing.Size(152, 22);
            this.checkBookmark.Text = "Bookmarks";
            this.checkBookmark.CheckStateChanged += new System.EventHandler(this.checkBookmark_CheckStateChanged);
            // 
            // checkRingAndTheme
            // 
            this.checkRingAndTheme.Checked = true;
            this.checkRingAndTheme.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkRingAndTheme.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkRingAndTheme.Location = new System.Drawing.Point(3, 110);
            this.checkRingAndTheme.Size = new System.Drawing.Size(152, 22);
            this.checkRingAndTheme.Text = "Ringtones and Themes";
            this.checkRingAndTheme.CheckStateChanged += new System.EventHandler(this.checkRingAndTheme_CheckStateChanged);
            // 
            // checkAlarms
            // 
            this.checkAlarms.Checked = true;
            this.checkAlarms.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkAlarms.Enabled = false;
            this.checkAlarms.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkAlarms.Location = new System.Drawing.Point(3, 132);
            this.checkAlarms.Size = new System.Drawing.Size(152, 22);
            this.checkAlarms.Text = "Alarms";
            this.checkAlarms.Visible = false;
            this.checkAlarms.CheckStateChanged += new System.EventHandler(this.checkAlarms_CheckStateChanged);
            // 
            // checkSpeedDial
            // 
            this.checkSpeedDial.Checked = true;
            this.checkSpeedDial.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkSpeedDial.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
            this.checkSpeedDial.Location = new System.Drawing.Point(3, 154);
            this.checkSpeedDial.Size = new System.Drawing.Size(152, 22);
            this.checkSpeedDial.Text = "Speed Dials";
            this.checkSpeedDial.CheckStateChanged += new System.EventHandler(this.checkSpeedDial_CheckStateChanged);
            // 
            // ItemsToSyncForm
            // 
            this.ClientSize = new System.Drawing.Size(176, 180);
            this.Controls.Add(this.checkAlarms);
            this.Controls.Add(this.checkBookmark);
            this.Controls.Add(this.checkCalls);
            this.Controls.Add(this.checkContacts);
            this.Controls.Add(this.checkMedia);
            this.Controls.Add(this.checkMessages);
            this.Controls.Add(this.checkRingAndTheme);
            this.Controls.Add(this.checkSpeedDial);
            this.Menu = this.mainMenu1;
            this.Text = "Sync these items";
            this.Load += new System.EventHandler(this.ItemsToSyncForm_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ItemsToSyncForm_Closing);
            this.Resize += new System.EventHandler(this.ItemsToSyncForm_Resize);
        }
		#endregion

		private void miDone_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void checkCalls_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkCalls.Checked)
			{
				options["call"] = "on";
			}
			else
			{
				options["call"] = "off";
			}
		}

		private void checkMessages_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkMessages.Checked)
			{
				options["message"] = "on";
			}
			else
			{
				options["message"] = "off";
			}
		}

		private void checkContacts_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkContacts.Checked)
			{
				options["contact"] = "on";
			}
			else
			{
				options["contact"] = "off";
			}
		}

		private void checkMedia_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkMedia.Checked)
			{
				options["media"] = "on";
			}
			else
			{
				options["media"] = "off";
			}
		}

		private void checkBookmark_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkBookmark.Checked)
			{
				options["bookmark"] = "on";
			}
			else
			{
				options["bookmark"] = "off";
			}
		}

		private void checkRingAndTheme_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkRingAndTheme.Checked)
			{
				// Ringtones and themes share this one box. Checking it turns on both keys, sets
				// "once" to off and clears DoNotSyncOneTimeModules. Unchecking only turns off the
				// two keys and leaves those other settings as they were.
				options["sound"] = "on";
				options["theme"] = "on";
                options["once"] = "off";
				AlvoVik.State.DoNotSyncOneTimeModules = false;
            }
			else
			{
				options["sound"] = "off";
				options["theme"] = "off";
			}
		}

		private void checkAlarms_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkAlarms.Checked)
			{
				options["alarm"] = "on";
			}
			else
			{
				options["alarm"] = "off";
			}
		}

		private void checkSpeedDial_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (checkSpeedDial.Checked)
			{
				options["speeddial"] = "on";
			}
			else
			{
				options["speeddial"] = "off";
			}
		}

		/// <summary>
		/// A box is cleared only when its key is present with the value "off"; a missing key or any
		/// other value checks it. The designer starts every box checked, so only the clearing case
		/// raises CheckStateChanged, which writes "off" back.
		/// </summary>
		private void CheckIt(string key, CheckBox box)
		{
			if (options.ContainsKey(key) && options[key].ToString() == "off")
			{
				box.Checked = false;
			}
			else
			{
				box.Checked = true;
			}
		}

		private void ItemsToSyncForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				foreach (Control c in Controls)
				{
					if (c.Font != null)
					{
						// With BigFonts a 9-point font becomes 18-point; with Hires a 22-pixel box
						// becomes 44 pixels high.
						c.Font = new Font(c.Font.Name, Client.BigFonts ? c.Font.Size * 2 : c.Font.Size,
							c.Font.Style);
					}
					c.Height = Client.Hires ? c.Height * 2 : c.Height;
				}

				options = Client.Options;

				CheckIt("call", checkCalls);
				CheckIt("alarm", checkAlarms);
				CheckIt("bookmark", checkBookmark);
				CheckIt("contact", checkContacts);
				CheckIt("media", checkMedia);
				CheckIt("message", checkMessages);
				// The ringtone box is set from the "sound" key alone; "theme" is not read here.
				CheckIt("sound", checkRingAndTheme);
				CheckIt("speeddial", checkSpeedDial);

				checkBookmark.Focus();
			}
			catch (Exception ex)
			{
				// If Client.Options yields null, ContainsKey throws and the failure is logged
				// here; boxes not yet set keep their designer state of checked.
				Logger.Log("Client.ItemsToSyncForm.Load (probably no options set in registry)",ex);
			}
		}

		private void miAll_Click(object sender, System.EventArgs e)
		{
			// Every check box in Controls is checked, including the hidden Alarms box.
			bool check = true;
			foreach (Control c in this.Controls)
			{
				if (c is CheckBox)
				{
					((CheckBox)c).Checked = check;
				}
			}
		}

		private void ItemsToSyncForm_Resize(object sender, System.EventArgs e)
		{
			// The client height is split into seven rows; a 180-pixel client area gives rows 25
			// pixels apart starting at 2. Rows follow the order the boxes were added to Controls,
			// not their designer Location, and invisible boxes take no row.
			int checkHeight = this.ClientSize.Height / 7;
			int checkTop = 2;
			foreach (Control c in Controls)
			{
				if (c is CheckBox && c.Visible)
				{
					c.Left = 2;
					c.Width = this.Width - 4;
					c.Top = checkTop;
					checkTop += checkHeight;
				}
			}	
		}

		private void ItemsToSyncForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing by any route stores the table and reports OK.
			Client.Options = options;
			this.DialogResult = DialogResult.OK;
		}
	}
}
