/*
 * Confirms continuing with a single label whose text is loaded from resources. Next closes the
 * form with OK. Exit clears Client.password and closes with Cancel. Each resize makes the label
 * fill the client area, less a 2-pixel margin.
 */
using System;
using System.Windows.Forms;

namespace Prilevio
{
  public class ResyncWithoutContacts : Form
  {
    private MenuItem miExit;
    private MenuItem miNext;
    private Label label1;
    private MainMenu mainMenu1;


    public ResyncWithoutContacts()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ResyncWithoutContacts));
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.miExit = new System.Windows.Forms.MenuItem();
      this.miNext = new System.Windows.Forms.MenuItem();
      this.label1 = new System.Windows.Forms.Label();

      this.mainMenu1.MenuItems.Add(this.miExit);
      this.mainMenu1.MenuItems.Add(this.miNext);

      this.miExit.Text = "Exit";
      this.miExit.Click += new System.EventHandler(this.miExit_Click);
      this.miNext.Text = "Next";
      this.miNext.Click += new System.EventHandler(this.miNext_Click);

      this.label1.Font = new System.Drawing.Font("Segoe Condensed", 10F, System.Drawing.FontStyle.Regular);
      this.label1.Location = new System.Drawing.Point(0, 0);
      this.label1.Size = new System.Drawing.Size(248, 240);
      this.label1.Text = resources.GetString("label1.Text");

      this.ClientSize = new System.Drawing.Size(240, 266);
      this.Controls.Add(this.label1);
      this.Menu = this.mainMenu1;
      this.Text = "Resync Without Contacts";
      this.Resize += new EventHandler(ResyncWithoutContacts_Resize);
    }

    public bool Landscape
    {
      get { return this.ClientSize.Height < 240; }
    }
    #endregion

    private void miExit_Click(object sender, EventArgs e)
    {
      // Any exception from the assignment is swallowed, so Cancel is still returned and the form
      // still closes.
      try
      {
        Client.password = null;
      }
      catch { }
      this.DialogResult = DialogResult.Cancel;
      this.Close();
    }

    private void miNext_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    private void ResyncWithoutContacts_Resize(object sender, EventArgs e)
    {
      label1.Left = 2;
      label1.Top = 2;
      label1.Width = ClientSize.Width - 4;
      // Height follows the client area, so the text area shrinks in landscape instead of running
      // under the menu.
      label1.Height = ClientSize.Height - 4;
    }
  }
}
