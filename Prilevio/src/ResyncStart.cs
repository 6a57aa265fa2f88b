/*
 * Shows a notice that an existing account will be pulled onto the phone, and reports the choice
 * through DialogResult: OK from Next, Cancel from Exit. On load, fonts are doubled when
 * Client.BigFonts is set and heights are doubled when Client.Hires is set. On each resize, every
 * control is stretched across the client width. The labels are then restacked with fixed offsets
 * chosen by orientation (Landscape), by whether the physical screen is square, and by Hires.
 */
using System;
using System.Windows.Forms;

namespace Prilevio
{
  public class ResyncStart : Form
  {
    private Label label1;
    private Label label2;
    private MenuItem miExit;
    private MenuItem miNext;
    private Label label3;
    private Label label4;
    private Label label5;
    private Label label6;
    private MainMenu mainMenu1;


    public ResyncStart()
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
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.label4 = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.label6 = new System.Windows.Forms.Label();
      this.miExit = new System.Windows.Forms.MenuItem();
      this.miNext = new System.Windows.Forms.MenuItem();

      this.mainMenu1.MenuItems.Add(this.miExit);
      this.mainMenu1.MenuItems.Add(this.miNext);

      this.label1.Font = new System.Drawing.Font("Segoe Condensed", 10F, System.Drawing.FontStyle.Regular);
      this.label1.Location = new System.Drawing.Point(0, 0);
      this.label1.Size = new System.Drawing.Size(237, 47);
      this.label1.Text = "You already have an active Prilevio account.";

      this.label2.Font = new System.Drawing.Font("Segoe Condensed", 10F, System.Drawing.FontStyle.Regular);
      this.label2.Location = new System.Drawing.Point(0, 45);
      this.label2.Size = new System.Drawing.Size(237, 75);
      this.label2.Text = "The following items will be retrieved from your account and synced with your phone:";

      this.label3.Location = new System.Drawing.Point(3, 120);
      this.label3.Size = new System.Drawing.Size(207, 30);
      this.label3.Text = "- Contacts";

      this.label4.Location = new System.Drawing.Point(3, 150);
      this.label4.Size = new System.Drawing.Size(207, 30);
      this.label4.Text = "- Web Favorites";

      this.label5.Location = new System.Drawing.Point(3, 180);
      this.label5.Size = new System.Drawing.Size(207, 30);
      this.label5.Text = "- Speed Dials";

      this.label6.Font = new System.Drawing.Font("Segoe Condensed", 10F, System.Drawing.FontStyle.Regular);
      this.label6.Location = new System.Drawing.Point(3, 210);
      this.label6.Size = new System.Drawing.Size(207, 56);
      this.label6.Text = "Choose Next to associate this phone with your Prilevio account.";

      this.miExit.Text = "Exit";
      this.miExit.Click += new System.EventHandler(this.miExit_Click);
      this.miNext.Text = "Next";
      this.miNext.Click += new System.EventHandler(this.miNext_Click);


      this.ClientSize = new System.Drawing.Size(240, 266);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.label4);
      this.Controls.Add(this.label5);
      this.Controls.Add(this.label6);
      this.Menu = this.mainMenu1;
      this.Text = "Prilevio Resync Required";
      this.Resize += new EventHandler(ResyncStart_Resize);
      this.Load += new System.EventHandler(ResyncStart_Load);
    }
    #endregion

    public bool Landscape
    {
      // Orientation comes from the client area, not the screen: a client height of 188 counts as
      // landscape, and 266 does not.
      get { return this.ClientSize.Height < 240; }
    }

    private void ResyncStart_Load(object sender, EventArgs e)
    {
      foreach (Control c in Controls)
      {
        if (c.Font != null)
          c.Font = new System.Drawing.Font(c.Font.Name, 
            Client.BigFonts ? c.Font.Size * 2.0f : c.Font.Size,
            c.Font.Style);
        // label6 keeps this doubled height, because Resize only resets the heights of label1 to
        // label5.
        c.Height = Client.Hires ? c.Height * 2 : c.Height;
      }
    }

    private void ResyncStart_Resize(object sender, EventArgs e)
    {
      // Stretch, wide
      foreach (Control c in Controls)
      {
        c.Left = 2;
        c.Width = ClientSize.Width - 6;
      }
      // Unlike Landscape, this tests the physical screen bounds, so it does not change as the form
      // resizes.
      bool Square = (Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.Bounds.Height);
      label1.Height = Landscape ? 20 : 47;
      label2.Height = Landscape ? 42 : 75;
      label3.Height = Landscape ? 23 : 30;
      label4.Height = Landscape ? 23 : 30;
      label5.Height = Landscape ? 23 : 30;
      // On square screens the list needs the room, so label2 is shortened and the closing hint in
      // label6 is hidden.
      if (Square)
      {
        label2.Height = 50;
        label6.Hide();
      }

      // Doubling comes after the base heights are chosen, so a Hires landscape label2 ends at 84.
      if (Client.Hires)
      {
        label1.Height += label1.Height;
        label2.Height += label2.Height;
        label3.Height += label3.Height;
        label4.Height += label4.Height;
        label5.Height += label5.Height;
      }
      if (Landscape || Square)
      {
        // Shorter lists, landscape stack
        label1.Top = 0;
        // Offsets accumulate from label1. For example, a non-Hires landscape layout places the
        // labels at 0, 21, 63, 88, 113 and 138.
        label2.Top = label1.Top + (Client.Hires ? 42 : 21);
        if (Square)
          label3.Top = label2.Top + (Client.Hires ? 120 : 60);
        else 
          label3.Top = label2.Top + (Client.Hires ? 84 : 42);
        label4.Top = label3.Top + (Client.Hires ? 50 : 25);
        label5.Top = label4.Top + (Client.Hires ? 50 : 25);
        label6.Top = label5.Top + (Client.Hires ? 50 : 25);
      }
      else
      {
        // A non-Hires portrait layout gives tops of 2, 47, 120, 148, 176 and 204. Each Hires
        // offset is exactly double.
        label1.Top = Client.Hires ? 4 : 2;
        label2.Top = label1.Top + (Client.Hires ? 90 : 45);
        label3.Top = label2.Top + (Client.Hires ? 146 : 73);
        label4.Top = label3.Top + (Client.Hires ? 56 : 28);
        label5.Top = label4.Top + (Client.Hires ? 56 : 28);
        label6.Top = label5.Top + (Client.Hires ? 56 : 28);
      }
    }

    private void miNext_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.OK;
    }

    private void miExit_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.Cancel;
    }
  }
}
