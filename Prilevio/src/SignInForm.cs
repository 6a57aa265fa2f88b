/*
 * Collects a username (tbPhone) and a password. Sign In stores them in Client and AlvoVik.State
 * and returns OK; Cancel returns Cancel. On load, Hires doubles every control's size and position,
 * and the saved username is prefilled. The error label is shown only when
 * AlvoVik.State.AuthenticationFailed is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
  public class SignInForm : Form
  {
    private MenuItem miDone;
    private MenuItem miMenu;
    private Label label2;
    private TextBox tbPhone;
    private Label label3;
    private TextBox tbPassword;
    private Label labelGetAtPrilevio;
    private Label labelBadUser;
    private MainMenu mainMenu1;


    public SignInForm()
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
      this.miDone = new System.Windows.Forms.MenuItem();
      this.miMenu = new System.Windows.Forms.MenuItem();
      this.label2 = new System.Windows.Forms.Label();
      this.tbPhone = new System.Windows.Forms.TextBox();
      this.label3 = new System.Windows.Forms.Label();
      this.tbPassword = new System.Windows.Forms.TextBox();
      this.labelGetAtPrilevio = new System.Windows.Forms.Label();
      this.labelBadUser = new System.Windows.Forms.Label();

      this.mainMenu1.MenuItems.Add(this.miDone);
      this.mainMenu1.MenuItems.Add(this.miMenu);
      this.miDone.Text = "Sign In";
      this.miDone.Click += new System.EventHandler(this.miDone_Click);
      this.miMenu.Text = "Cancel";
      this.miMenu.Click += new System.EventHandler(this.miMenu_Click);

      this.label2.ForeColor = System.Drawing.SystemColors.ControlDark;
      this.label2.Location = new System.Drawing.Point(0, 31);
      this.label2.Size = new System.Drawing.Size(176, 22);
      this.label2.Text = "Username";

      this.tbPhone.Font = new System.Drawing.Font("Segoe Condensed", 11F, System.Drawing.FontStyle.Bold);
      this.tbPhone.Location = new System.Drawing.Point(0, 53);
      this.tbPhone.Size = new System.Drawing.Size(176, 24);
      this.tbPhone.WordWrap = false;

      this.label3.ForeColor = System.Drawing.SystemColors.ControlDark;
      this.label3.Location = new System.Drawing.Point(0, 79);
      this.label3.Size = new System.Drawing.Size(176, 18);
      this.label3.Text = "Password";

      this.tbPassword.Font = new System.Drawing.Font("Segoe Condensed", 11F, System.Drawing.FontStyle.Bold);
      this.tbPassword.Location = new System.Drawing.Point(0, 100);
      this.tbPassword.PasswordChar = '*';
      this.tbPassword.Size = new System.Drawing.Size(176, 24);
      this.tbPassword.WordWrap = false;

      this.labelGetAtPrilevio.Font = new System.Drawing.Font("Segoe Condensed", 11F, System.Drawing.FontStyle.Regular);
      this.labelGetAtPrilevio.Location = new System.Drawing.Point(0, 131);
      this.labelGetAtPrilevio.Size = new System.Drawing.Size(176, 38);
      this.labelGetAtPrilevio.Text = "You can get a username and password at Prilevio.com";
      this.labelGetAtPrilevio.TextAlign = System.Drawing.ContentAlignment.TopCenter;

      this.labelBadUser.Font = new System.Drawing.Font("Segoe Condensed", 10F, System.Drawing.FontStyle.Regular);
      this.labelBadUser.ForeColor = System.Drawing.Color.FromArgb(0xC0, 0x00, 0x00);
      this.labelBadUser.Location = new System.Drawing.Point(0, 0);
      this.labelBadUser.Size = new System.Drawing.Size(176, 32);
      this.labelBadUser.Text = "Your username or password is incorrect.";
      this.labelBadUser.TextAlign = System.Drawing.ContentAlignment.TopCenter;

      this.ClientSize = new System.Drawing.Size(176, 180);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.tbPhone);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.tbPassword);
      this.Controls.Add(this.labelGetAtPrilevio);
      this.Controls.Add(this.labelBadUser);
      this.Menu = this.mainMenu1;
      this.Text = "Sign in to Prilevio";
      this.Resize += new System.EventHandler(this.SignInForm_Resize);
      this.Load += new System.EventHandler(this.SignIn_Load);
    }
    #endregion

    private void miCancel_Click(object sender, System.EventArgs e)
    {
      this.DialogResult = DialogResult.Cancel;
      this.Close();
    }

    private void miDone_Click(object sender, System.EventArgs e)
    {
      // This must run before Client.phoneNumber is overwritten, because it compares the old value.
      // A first sign-in, where the value is null, always clears the ids.
      if ((Client.phoneNumber == null) || (Client.phoneNumber != tbPhone.Text))
      {
        // the phone number has changed, clear all
        //  our known ids in Outlook and force resync!
        Cursor.Current = Cursors.WaitCursor;
        AlvoVik.Contact.ClearPrilevioIds();
        Cursor.Current = Cursors.Default;
      }

      // Client.password holds the encrypted form, and that same value is passed to
      // SetEncryptedPassword.
      Client.password = AlvoVik.State.EncryptPassword(tbPassword.Text);
      Client.phoneNumber = tbPhone.Text;
      AlvoVik.State.SetLogin(Client.phoneNumber);
      AlvoVik.State.SetEncryptedPassword(Client.password);
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    private void SignInForm_Resize(object sender, System.EventArgs e)
    {
      foreach (Control c in this.Controls)
      {
        // Each control is stretched to the client width with a 2-pixel margin on both sides.
        c.Left = ClientRectangle.Left + 2;
        c.Width = ClientRectangle.Width - 4;
      }
    }

    private void SignIn_Load(object sender, System.EventArgs e)
    {
      if (Client.Hires)
      {
        foreach (Control c in this.Controls)
        {
          if (c.Font != null)
            c.Font = new System.Drawing.Font(c.Font.Name, Client.BigFonts ? c.Font.Size * 1.5f : c.Font.Size, c.Font.Style);
          // Doubling both Top and Height keeps the gaps proportional: tbPassword at 100 with
          // height 24 becomes 200 with height 48.
          c.Height += c.Height;
          c.Top += c.Top;
        }
      }

      // With no saved username, focus starts on the username. Otherwise the password is cleared
      // and focused, so the user only retypes it.
      tbPhone.Text = Client.phoneNumber == null ? "" : Client.phoneNumber;
      if (tbPhone.Text.Length == 0)
      {
        tbPhone.Focus();
        tbPhone.SelectAll();
      }
      else
      {
        tbPassword.Text = "";
        tbPassword.Focus();
      }
      labelBadUser.Visible = AlvoVik.State.AuthenticationFailed;
      // The font is replaced after the Hires loop, so the error label stays at 8 points even when
      // BigFonts is set.
      Font f = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
      labelBadUser.Font = f;
      if (!AlvoVik.Utility.IsPocketPC())
        labelGetAtPrilevio.Height += 10;
    }

    private void miMenu_Click(object sender, System.EventArgs e)
    {
      // The menu item captioned "Cancel" delegates here, so both cancel paths share one result.
      this.miCancel_Click(sender, e);
    }
  }
}
