/*
 * Shows one item of a MediaList full screen and lets the user step through the list, return to the
 * home form, toggle the item's private flag, edit its title, share it with a contact's email
 * address, or make it the wallpaper. Zoom marks the list as zoomed, takes the home form's gesture
 * events and calls DisplayDocument. DisplayDocument centres the list, picks CurrentMediaItem,
 * redraws, and starts HackTimer, which polls every 500 ms until the picture has an image. Keys
 * reach the form through PreFilterMessage, and list changes reach it through Items_ItemChanged.
 * Edits go through SetMedia, which writes the local cache and then submits an update action.
 * EnhancedPictureBox is the control that paints the image.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Prilevio
{
    public partial class DocumentViewForm : System.Windows.Forms.Form, OpenNETCF.Windows.Forms.IMessageFilter
    {
        #region Constants and fields

        /// <summary>
        /// Placeholder text shown in the title editor when the item has no title. miTitle_Click
        /// compares the edited text with it, so text left unchanged is not saved.
        /// </summary>
        public const string PhotoTitlePrompt = "Enter a title for this photo...";
        public const string keyBrowser = "browser";

        /// <summary>
        /// Win32 broadcast handle and settings-change message. SetBackgroundMenu_Click sends them
        /// together after writing the wallpaper registry value, to notify top-level windows of the
        /// change.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;
        public const int WM_WININICHANGE = 0x001A;
        /// <summary>
        /// Raw key messages examined in PreFilterMessage, which reads the key code from WParam.
        /// </summary>
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;

        /// <summary>
        /// Native window visibility check imported from the Windows CE core library.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        extern static bool IsWindowVisible(IntPtr hWnd);
        
        /// <summary>
        /// Height the screen loses outside its working area (Bounds height minus WorkingArea
        /// height). It is measured on the first full-screen call and reused afterwards. For
        /// example, a 320 px screen with a 294 px working area gives 26, so the window is moved to
        /// y = -26 with height 346. miTitle_Click also adds it to the editor's top.
        /// </summary>
        int VerticalOffset = 0;
        /// <summary>
        /// Window handle cached by the Hwnd property. IntPtr.Zero means it has not been fetched
        /// yet.
        /// </summary>
        IntPtr _hwnd = IntPtr.Zero;

        /// <summary>
        /// Position in Items of the displayed item. ShowNext and ShowPrevious keep it within
        /// 0..Count-1, and Leave hands it back to the home picture strip.
        /// </summary>
        int CurrentIndex = 0;
        int CurrentViewIndex = 0;

        private MediaList MediaItems;
        // Gesture recognition magic!
        MouseGestureFilter mgf;

        private System.Drawing.Bitmap OffscreenBitmap;
        private System.Drawing.Graphics OffscreenGraphics;
        private System.Drawing.Bitmap GlowImage;
        private OpenNETCF.Drawing.BitmapEx test;
        /// <summary>
        /// Client rectangle recorded by the last LayoutUI. DocumentViewForm_Resize compares the
        /// current rectangle with it, so the layout is redone only when the size actually changed.
        /// </summary>
        private System.Drawing.Rectangle LaidOut;
        # endregion Constants and fields

        #region Constructor, Dispose

        /// <summary>
        /// Builds only the designer controls. InitializeUI runs later from the Load handler, once
        /// Items is expected to be set.
        /// </summary>
        public DocumentViewForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion Constructor, Dispose

        #region Windows Form Designer generated code

        private System.Windows.Forms.MenuItem miLeft;
        private System.Windows.Forms.MenuItem miRight;
        private System.Windows.Forms.MenuItem SendMenuControl;
        private System.Windows.Forms.MenuItem PublicMenuControl;
        private System.Windows.Forms.MenuItem SetBackgroundMenu;
        private System.Windows.Forms.MainMenu DocumentViewMenu;
        private System.Windows.Forms.TextBox ControlTitleEdit;
        private EnhancedLabel ControlTitle;
        private EnhancedLabel FadeLabel;
        private EnhancedPictureBox Picture;
        private System.Windows.Forms.MenuItem BackMenuControl;
        private System.Windows.Forms.MenuItem TitleMenuControl;
        private System.Windows.Forms.MenuItem ShareMenu;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem menuItem3;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.DocumentViewMenu = new System.Windows.Forms.MainMenu();
            this.miLeft = new System.Windows.Forms.MenuItem();
            this.miRight = new System.Windows.Forms.MenuItem();
            this.SendMenuControl = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.PublicMenuControl = new System.Windows.Forms.MenuItem();
            this.TitleMenuControl = new System.Windows.Forms.MenuItem();
            this.BackMenuControl = new System.Windows.Forms.MenuItem();
            this.SetBackgroundMenu = new System.Windows.Forms.MenuItem();
            this.ShareMenu = new System.Windows.Forms.MenuItem();
            this.ControlTitleEdit = new System.Windows.Forms.TextBox();
            this.ControlTitle = new Prilevio.EnhancedLabel();
            this.FadeLabel = new Prilevio.EnhancedLabel();
            this.FadeTimer = new System.Windows.Forms.Timer();
            this.Picture = new Prilevio.EnhancedPictureBox();
            this.PublicIcon = new System.Windows.Forms.PictureBox();
            this.DocumentViewMenu.MenuItems.Add(this.miLeft);
            this.DocumentViewMenu.MenuItems.Add(this.miRight);
            // 
            // miLeft
            // 
            this.miLeft.Text = "Public";
            this.miLeft.Click += new System.EventHandler(this.miLeft_Click);
            // 
            // miRight
            // 
            this.miRight.MenuItems.Add(this.BackMenuControl);
            this.miRight.MenuItems.Add(this.PublicMenuControl);
            this.miRight.MenuItems.Add(this.TitleMenuControl);
            this.miRight.MenuItems.Add(this.ShareMenu);
            this.miRight.MenuItems.Add(this.SetBackgroundMenu);
            this.miRight.Text = "Menu";
            // 
            // TitleMenuControl
            // 
            this.TitleMenuControl.Text = "Edit Title";
            this.TitleMenuControl.Click += new System.EventHandler(this.miTitle_Click);
            // 
            // BackMenuControl
            // 
            this.BackMenuControl.Text = "Go Back";
            this.BackMenuControl.Click += new System.EventHandler(this.BackMenuControl_Click);
            // 
            // SetBackgroundMenu
            // 
            this.SetBackgroundMenu.Text = "Set as Wallpaper";
            this.SetBackgroundMenu.Click += new System.EventHandler(this.SetBackgroundMenu_Click);
            // 
            // ShareMenu
            // 
            this.ShareMenu.Text = "Share with Contact";
            this.ShareMenu.Click += new System.EventHandler(this.ShareMenu_Click);
            // 
            // PublicMenuControl
            // 
            this.PublicMenuControl.Text = "Set as Public";
            this.PublicMenuControl.Click += new System.EventHandler(this.miLeft_Click);
            // 
            // ControlTitleEdit
            // 
            this.ControlTitleEdit.Location = new System.Drawing.Point(0, 231);
            this.ControlTitleEdit.Size = new System.Drawing.Size(240, 32);
            this.ControlTitleEdit.Visible = false;
            // 
            // FadeLabel
            // 
            this.FadeLabel.Location = new System.Drawing.Point(0, 100);
            this.FadeLabel.Size = new System.Drawing.Size(240, 32);
            this.FadeLabel.Visible = false;
            // 
            // ControlTitle
            // 
            this.ControlTitle.BackgroundImage = null;
            this.ControlTitle.Location = new System.Drawing.Point(0, 231);
            this.ControlTitle.Size = new System.Drawing.Size(240, 32);
            this.ControlTitle.Visible = false;
            // 
            // Picture
            // 
            this.Picture.BackgroundImage = null;
            this.Picture.Location = new System.Drawing.Point(0, 0);
            this.Picture.Size = new System.Drawing.Size(100, 100);
            // 
            // PublicIcon
            // 
            this.PublicIcon.Visible = false;
            // 
            // FadeTimer
            // 
            this.FadeTimer.Tick += new EventHandler(FadeTimer_Tick);
            // 
            // DocumentViewForm
            // 
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.Picture);
            this.Controls.Add(this.ControlTitle);
            this.Controls.Add(this.ControlTitleEdit);
            this.Controls.Add(this.FadeLabel);
            this.Controls.Add(this.PublicIcon);
            this.Menu = this.DocumentViewMenu;
            this.Deactivate += new System.EventHandler(this.DocumentViewForm_Deactivate);
            this.Resize += new System.EventHandler(this.DocumentViewForm_Resize);
            this.Activated += new System.EventHandler(this.DocumentViewForm_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.DocumentViewForm_Closing);
            this.Closed += new System.EventHandler(this.DocumentViewForm_Closed);
            this.Load += new System.EventHandler(this.DocumentViewForm_Load);
            this.MinimizeBox = true;
        }
        #endregion

        /// <summary>
        /// DocumentViewForm_Closing cancels every close unless Client.ExitApplication is set, so
        /// this exit path runs only for an application exit.
        /// </summary>
        private void DocumentViewForm_Closed(object sender, System.EventArgs e)
        {
            Client.Exit();
        }

        /// <summary>
        /// Returns whether AlvoVik reports a connection. When there is none, it shows a fading
        /// notice and returns false, so the menu actions that need the server stop early.
        /// </summary>
        private bool CheckConnected()
        {
            if (!AlvoVik.Command.Connected())
            {
                FadeLabel.Text = "No Internet connection available";
                FadeMessage();
                return false;
            }
            return true;
        }

        private void ShareMenu_Click(object sender, EventArgs e)
        {
            try
            {
                // first, let the user select a phone number of email address
                if (!CheckConnected())
                    return;
                // The picker requires Email1Address, so the chosen contact has the address used
                // below. HideNew = false lets the user create a new contact from the picker.
                Microsoft.WindowsMobile.Forms.ChooseContactDialog dlg = new Microsoft.WindowsMobile.Forms.ChooseContactDialog();
                dlg.RequiredProperties = new Microsoft.WindowsMobile.PocketOutlook.ContactProperty[] { Microsoft.WindowsMobile.PocketOutlook.ContactProperty.Email1Address };
                dlg.HideNew = false;
                System.Windows.Forms.DialogResult res = dlg.ShowDialog();
                // Full screen is reapplied as soon as the picker closes, whatever its result.
                FullScreen(true);
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    Microsoft.WindowsMobile.PocketOutlook.Contact contact = dlg.SelectedContact;
                    // The confirmation defaults to its second button, No, so an accidental confirm
                    // does not share the photo.
                    res = System.Windows.Forms.MessageBox.Show("Share this photo with " + contact.Email1Address + "?", "Share Photo", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2);
                    if (res == System.Windows.Forms.DialogResult.Yes)
                    {
                        MediaItem item = CurrentMediaItem;
                        // Payload for the share/create action: the item's media id and a list
                        // holding the single chosen address.
                        System.Collections.Hashtable p = new Hashtable();
                        p["media_id"] = item.Properties["id"];
                        ArrayList emails = new ArrayList();
                        emails.Add(contact.Email1Address);
                        p["emails"] = emails;

                        System.Collections.Hashtable action = AlvoVik.Action.BuildAction("share", "create", p);
                        AlvoVik.Action.ActionEventArgs args = new AlvoVik.Action.ActionEventArgs(action);
                        AlvoVik.Action.Submit(null, args);
                        // The notice is set right after Submit returns. Nothing here checks a
                        // result from it.
                        FadeLabel.Text = "Shared with " + contact.Email1Address;
                        FadeMessage();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in this handler is only logged, and the user sees no notice.
                AlvoVik.Logger.Log("Share", ex);
            }
        }

        private void SetBackgroundMenu_Click(object sender, EventArgs e)
        {
            try
            {
                // CurrentMediaItem is set by DisplayDocument. Before any item has been displayed,
                // it is null and the exception lands in the catch below.
                MediaItem item = CurrentMediaItem;

                if (AlvoVik.Utility.IsPocketPC())
                {
                    // set only the background
                    System.IO.File.Copy(item.CachedItem.GetFilename(), "\\Windows\\stwater_320_240.jpg", true);
                    // The same cached file is copied under both the landscape and the portrait
                    // name, and the third argument overwrites any existing copy.
                    System.IO.File.Copy(item.CachedItem.GetFilename(), "\\Windows\\stwater_240_320.jpg", true);
                    // The Today screen's "Wall" value names the copied files without their size suffix.
                    OpenNETCF.Win32.RegistryKey today = OpenNETCF.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Today", true);
                    today.SetValue("Wall", "stwater");
                    today.Close();
                    // Broadcasts the settings change to all top-level windows once the Today key
                    // has been updated.
                    OpenNETCF.Win32.Win32Window.SendMessage((IntPtr)HWND_BROADCAST,
                        WM_WININICHANGE, 242, 0);
                }
                else
                {
                    // this is for the emulator
                    System.IO.File.Copy(item.CachedItem.GetFilename(), "\\Windows\\PrilevioWallpaper.jpg", true);
                    // On this path the wallpaper path goes into a settings hashtable that is
                    // handed to the "theme" module object kept in AlvoVik.State.
                    AlvoVik.Theme theme = (AlvoVik.Theme)AlvoVik.State.GetModuleObject("theme");
                    System.Collections.Hashtable settings = new System.Collections.Hashtable();
                    settings["wallpaper"] = @"\Windows\PrilevioWallpaper.jpg";
                    theme.set(settings);
                }
            }
            catch (Exception ex)
            {
                // A failure in any step (file copy, registry or theme) is logged, and the user
                // sees a fading notice.
                AlvoVik.Logger.Log("SetBackground", ex);
                FadeLabel.Text = "The wallpaper could not be set";
                FadeMessage();
            }
        }

        /// <summary>
        /// Leaving the form puts the start icon back. Errors are ignored so deactivation cannot
        /// throw.
        /// </summary>
        private void DocumentViewForm_Deactivate(object sender, EventArgs e)
        {
            try
            {
                FullScreen(false);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing on Pocket PC in either direction. Turning it on hides the start icon and
        /// moves the window up by VerticalOffset while making it that much taller, so the client
        /// area covers the area outside the working area too. Turning it off restores only the
        /// start icon and does not move the window back.
        /// </summary>
        private void FullScreen(bool on)
        {
            if (on)
            {
                if (AlvoVik.Utility.IsPocketPC())
                    return;
                Helper.SHFullScreen(Hwnd, Prilevio.Helper.SHFS.HIDESTARTICON);
                if (VerticalOffset == 0)
                    VerticalOffset = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
                Helper.MoveWindow(Hwnd, 0, -VerticalOffset, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height + VerticalOffset, true);
            }
            else
            {
                if (AlvoVik.Utility.IsPocketPC())
                    return;
                Helper.SHFullScreen(Hwnd, Prilevio.Helper.SHFS.SHOWSTARTICON);
            }
        }

        /// <summary>
        /// Full screen and the back key are reapplied on every activation, because deactivation and
        /// dialogs undo full screen.
        /// </summary>
        private void DocumentViewForm_Activated(object sender, EventArgs e)
        {
            FullScreen(true);
            Helper.EnableBackKey(this);
        }

        private System.Windows.Forms.PictureBox PublicIcon;

        /// <summary>
        /// Full screen is reapplied on every resize, but layout and redraw happen only when the
        /// client rectangle differs from LaidOut. Exceptions are swallowed.
        /// </summary>
        private void DocumentViewForm_Resize(object sender, System.EventArgs e)
        {
            try
            {
                FullScreen(true);
                if (LaidOut != this.ClientRectangle)
                {
                    LayoutUI();
                    UpdateUI();
                }
            }
            catch { }
        }

        /// <summary>
        /// Goes through the Items setter, so it has the same effect as assigning null.
        /// </summary>
        public void ClearItems()
        {
            Items = null;
        }

        private System.Windows.Forms.Timer FadeTimer;



        /// <summary>
        /// Must be set before InitializeUI, which subscribes ItemChanged on the list present at
        /// that moment. Assigning a different list later does not move that subscription.
        /// </summary>
        public MediaList Items
        {
            set
            {
                try
                {
                    MediaItems = value;
                }
                catch (Exception)
                {

                }
            }
            get
            {
                return MediaItems;
            }
        }

        /// <summary>
        /// Gets the form's handle by capturing the mouse briefly and reading which window holds the
        /// capture. The result is cached, so this happens only once.
        /// </summary>
        private IntPtr Hwnd
        {
            get
            {
                if (_hwnd == IntPtr.Zero)
                {
                    Capture = true;
                    _hwnd = Helper.GetCapture();
                    Capture = false;
                }
                return _hwnd;
            }
        }


        /// <summary>
        /// Setup our user interface.
        /// </summary>
        public void InitializeUI()
        {
            // All setup runs in one try with an empty catch, so a failure partway leaves the later
            // steps undone. DisplayDocument relies on HackTimer, which is created near the end of
            // this method.
            try
            {
                System.Reflection.Assembly assy = System.Reflection.Assembly.GetExecutingAssembly();
                // The public icon is read from an embedded resource, doubled in size on
                // high-resolution screens, and the control is sized to match the image.
                System.IO.Stream s = assy.GetManifestResourceStream("Prilevio.public.png");
                this.PublicIcon.Image = new System.Drawing.Bitmap(s);
                if (Client.Hires)
                    this.PublicIcon.Image = Prilevio.Helper.ResizeImage(this.PublicIcon.Image, 2.0f);
                this.PublicIcon.Size = this.PublicIcon.Image.Size;
                this.PublicIcon.BackColor = System.Drawing.Color.Black;
                this.PublicIcon.BringToFront();
                Helper.EnableBackKey(this);

                // The only subscription to the list's ItemChanged event.
                Items.ItemChanged += new MediaItemChangedEventHandler(Items_ItemChanged);
                this.Picture.Visible = false;
                this.Picture.Bounds = this.ClientRectangle;
                // The picture leaves 60 px at the bottom of the form for the title, and follows
                // the form when it goes full screen.
                this.Picture.Height = this.ClientSize.Height - 60;
                this.Picture.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                this.Picture.Visible = true;
                this.Picture.BackColor = Color.Black;
                this.FadeLabel.ShadowColor = Color.Black;
                this.FadeLabel.ForeColor = Color.White;
                this.FadeLabel.Width = this.Width - 4;
                this.FadeLabel.Left = 2;
                this.FadeLabel.TextAlign = ContentAlignment.TopCenter;
                this.FadeLabel.BackColor = Color.Black;
                this.ControlTitle.Visible = true;
                this.ControlTitle.ForeColor = Color.White;
                this.ControlTitle.BackColor = Color.Black;
                this.ControlTitle.ShadowColor = Color.Black;
                this.ControlTitle.TextAlign = ContentAlignment.TopCenter;
                this.ControlTitle.Focusable = false;
                // High resolution doubles both the title height (32 to 64) and its font size.
                this.ControlTitle.Height = Client.Hires ? 64 : 32;
                this.ControlTitle.Font = new Font(System.Drawing.FontFamily.GenericSansSerif, Client.Hires ? this.ControlTitle.Font.Size * 2 : this.ControlTitle.Font.Size, System.Drawing.FontStyle.Bold);
                // The editor takes the title's font size after it may have been doubled above, so
                // both use the same size.
                this.ControlTitleEdit.Font = new Font(System.Drawing.FontFamily.GenericSansSerif, ControlTitle.Font.Size, FontStyle.Regular);
                // The editor starts disabled. PreFilterMessage treats Left and Right as navigation
                // only while the editor is disabled.
                this.ControlTitleEdit.Enabled = false;
                this.BackColor = Color.Black;
                // HackTimer exists only after this point. DisplayDocument sets its interval and
                // enables it.
                HackTimer = new System.Windows.Forms.Timer();
                HackTimer.Tick += new EventHandler(HackTimer_Tick);
                // First subscription to the home form's gestures. Zoom removes and re-adds the
                // handler, and Leave removes it.
                Home.HomeForm.Gesture.MouseGesture += new MouseGestureEventHandler(mgf_MouseGesture);
            }
            catch { }
        }

        /// <summary>
        /// Each gesture action runs through Invoke, so it executes on the form's thread. A west
        /// swipe shows the next item, east shows the previous one, and south leaves the view. Every
        /// other gesture is ignored.
        /// </summary>
        private void mgf_MouseGesture(object sender, MouseGestureEventArgs args)
        {
            switch (args.GestureType)
            {
                case MouseGestureTypes.WestGesture:
                    this.Invoke(new EventHandler(this.ShowNext));
                    break;
                case MouseGestureTypes.EastGesture:
                    this.Invoke(new EventHandler(this.ShowPrevious));
                    break;
                case MouseGestureTypes.SouthGesture:
                    this.Invoke(new EventHandler(this.Leave));
                    break;
                case MouseGestureTypes.NorthGesture | MouseGestureTypes.SouthGesture:
                    break;
            }
        }

        /// <summary>
        /// Polls every 500 ms after DisplayDocument. It stops once the list is no longer zoomed.
        /// While the picture has no image, it sets Items.Recenter when the item has no image and is
        /// not being retrieved, and otherwise calls UpdateUI. When an image is present, it
        /// reapplies full screen and stops.
        /// </summary>
        private void HackTimer_Tick(object sender, EventArgs e)
        {
            if (!Items.Zoomed)
            {
                this.HackTimer.Enabled = false;
                return;
            }

            if (this.Picture.Image == null)
            {
                MediaItem item = CurrentMediaItem;
                if (item.Image == null && !item.Retrieving)
                    this.Items.Recenter = true;
                else
                    UpdateUI();
            }
            else
            {
                FullScreen(true);
                this.HackTimer.Enabled = false;
            }
        }

        System.Windows.Forms.Timer HackTimer;


        #region Event handlers

        /// <summary>
        /// Acts only while zoomed, and only when the changed hashtable is the same object as the
        /// current item's Properties (a reference comparison). The redraw is marshalled with
        /// Invoke, and all errors are swallowed.
        /// </summary>
        private void Items_ItemChanged(object sender, MediaItemChangedEventArgs e)
        {
            try
            {
                if (this.Items.Zoomed)
                {
                    System.Collections.Hashtable item = e.item;
                    System.Collections.Hashtable curItem = this.CurrentMediaItem.Properties;
                    if (item == curItem)
                    {
                        AlvoVik.Logger.Log("[UI] invoking invalidate for documentviewform");
                        this.Invoke(new System.EventHandler(this.InvalidateInvoke));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Invoke target that lets UpdateUI run on the form's thread.
        /// </summary>
        private void InvalidateInvoke(object sender, System.EventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Places the title at x = 2 with width equal to the form width minus 8 on Pocket PC, or
        /// minus 4 otherwise. A 240 px form gives 232 or 236. It records LaidOut and then redraws.
        /// </summary>
        public void LayoutUI()
        {
            try
            {
                ControlTitle.Left = 2;
                ControlTitle.Width = (this.Width) - (AlvoVik.Utility.IsPocketPC() ? 8 : 4);
                this.Text = "Prilevio";
                this.LaidOut = this.ClientRectangle;
                UpdateUI();
            }
            catch { }
        }

        #endregion

        public void Zoom(int index)
        {
            // Clearing the image keeps the previous item off screen and makes HackTimer keep
            // polling until the new image arrives.
            Picture.Image = null;
            Items.Zoomed = true;
            // Leave drops the gesture handler, so each view takes it again (once).
            Home.HomeForm.Gesture.MouseGesture -= new MouseGestureEventHandler(mgf_MouseGesture);
            Home.HomeForm.Gesture.MouseGesture += new MouseGestureEventHandler(mgf_MouseGesture);
            // Recenter is set only after DisplayDocument has chosen and drawn the new item.
            DisplayDocument(index);
            Items.Recenter = true;
        }

        /// <summary>
        /// Centres the list, stores the index and the item at that index, and redraws. It then
        /// restarts HackTimer at 500 ms, which needs InitializeUI to have run first.
        /// </summary>
        public void DisplayDocument(int index)
        {
            Center(index);
            this.CurrentIndex = index;
            this.CurrentMediaItem = Items[this.CurrentIndex];
            UpdateUI();
            this.HackTimer.Interval = 500;
            this.HackTimer.Enabled = true;
        }

        /// <summary>
        /// Errors from centring are logged and swallowed, so DisplayDocument still goes on to show
        /// the item.
        /// </summary>
        public void Center(int index)
        {
            try
            {
                Items.Center(index);
            }
            catch (Exception e)
            {
                AlvoVik.Logger.Log("DocumentViewForm.AddItems", e);
            }
        }

        /// <summary>
        /// Moves forward only while a next item exists. For example, with Count 5 and CurrentIndex
        /// 4, the test 5 &lt; 5 fails and the device vibrates instead. Any pending notice is hidden
        /// before the switch.
        /// </summary>
        private void ShowNext(object sender, System.EventArgs e)
        {
            try
            {
                if (CurrentIndex + 1 < Items.Count)
                {
                    FadeLabel.Visible = false;
                    CurrentIndex += 1;
                    this.DisplayDocument(CurrentIndex);
                }
                else
                    AlvoVik.Utility.VibrateShort();
            }
            catch (Exception ex)
            {
                AlvoVik.Logger.Log("DocumentViewForm.ShowNext", ex);
            }
        }

        /// <summary>
        /// At index 0 the device vibrates and nothing changes. Otherwise the notice is hidden and
        /// the previous item is displayed.
        /// </summary>
        private void ShowPrevious(object sender, System.EventArgs e)
        {
            try
            {
                if (CurrentIndex > 0)
                {
                    FadeLabel.Visible = false;
                    CurrentIndex -= 1;
                    this.DisplayDocument(CurrentIndex);
                }
                else
                    AlvoVik.Utility.VibrateShort();
            }
            catch (Exception ex)
            {
                AlvoVik.Logger.Log("DocumentViewForm.ShowPrevious", ex);
            }
        }

        /// <summary>
        /// Looks only at messages that arrive while the form is visible. While the editor is
        /// hidden, a WM_HOTKEY with WParam 2 and an Escape key-up both leave the view. On key-down,
        /// Left and Right navigate while the editor is disabled, and Enter always toggles title
        /// editing. Returning true consumes the message, any other message returns false, and an
        /// exception also returns false.
        /// </summary>
        public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
        {
            try
            {
                bool _handled = false;
                if (this.Visible)
                {
                    if (!this.ControlTitleEdit.Visible)
                    {
                        if (m.Msg == CotulaKeys.WM_HOTKEY)
                        {
                            if (m.WParam.ToInt32() == 2)
                            {
                                this.Invoke(new EventHandler(Leave));
                                return true;
                            }
                        }
                        if (m.Msg == WM_KEYUP)
                        {
                            // Escape leaves on key up, not key down.
                            if (m.WParam.ToInt32() == (int)Keys.Escape)
                            {
                                this.Invoke(new EventHandler(Leave));
                                return true;
                            }
                        }
                    }
                    if (m.Msg == WM_KEYDOWN)
                    {
                        System.Windows.Forms.Keys keyData = (System.Windows.Forms.Keys)m.WParam.ToInt32();
                        if (!this.ControlTitleEdit.Enabled)
                        {
                            switch (keyData)
                            {
                                case System.Windows.Forms.Keys.Left:
                                    this.Invoke(new EventHandler(ShowPrevious));
                                    return true;
                                case System.Windows.Forms.Keys.Right:
                                    this.Invoke(new EventHandler(ShowNext));
                                    return true;
                            }
                        }
                        // Enter is checked even while the editor is enabled, so pressing Enter in
                        // the editor commits the title through miTitle_Click.
                        int keyPressed = m.WParam.ToInt32();
                        if (keyPressed == (int)Keys.Enter)
                        {
                            this.Invoke(new EventHandler(miTitle_Click));
                            return true;
                        }
                    }
                }
                return _handled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The form registers as a message filter before its UI is set up. It unregisters in
        /// DocumentViewForm_Closing, but only on an application exit.
        /// </summary>
        private void DocumentViewForm_Load(object sender, System.EventArgs e)
        {
            OpenNETCF.Windows.Forms.ApplicationEx.AddMessageFilter(this);
            InitializeUI();
        }

        /// <summary>
        /// Closes that are not part of an application exit are cancelled, so the form and its
        /// message filter stay in place.
        /// </summary>
        private void DocumentViewForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!Client.ExitApplication)
            {
                AlvoVik.Logger.Log("dvf_Closing blocking application exit - not user initiated.");
                e.Cancel = true;
                return;
            }
            OpenNETCF.Windows.Forms.ApplicationEx.RemoveMessageFilter(this);
        }

        /// <summary>
        /// Flips the current item's private flag, and leaves items that carry a "dashcast" key
        /// unchanged. makePrivate is true when the stored value reads "false" in any case. For
        /// example, "False" gives "true", "true" gives "false", and a missing or null value throws
        /// inside the try, leaving makePrivate true. The new value is written in lowercase to the
        /// item and to the change set, and SetMedia sends only id and private.
        /// </summary>
        private void miLeft_Click(object sender, System.EventArgs e)
        {
            if (!CheckConnected())
                return;
            System.Collections.Hashtable item = this.CurrentMediaItem.Properties;
            if (item.ContainsKey("dashcast"))
                return;
            // item is a MediaItem hashtable.
            System.Collections.Hashtable modelItem = new Hashtable();
            bool makePrivate = true;
            try
            {
                makePrivate = item["private"].ToString().ToLower() == "false";
            }
            catch { }
            modelItem["id"] = item["id"];
            modelItem["private"] = makePrivate.ToString().ToLower();
            item["private"] = makePrivate.ToString().ToLower();
            SetMedia(modelItem);
            UpdateUI();
            if (makePrivate)
                FadeLabel.Text = "Photo is now private";
            else
                FadeLabel.Text = "Published to prilevio.com/" + Client.phoneNumber;
            FadeMessage();
        }

        /// <summary>
        /// Each tick with FadeCount above 0 re-arms the timer for 3000 ms. A tick at 0 or below
        /// hides the notice and stops the timer. Every tick decrements the count, so a count of 1
        /// keeps the notice for one more 3-second interval before it is hidden.
        /// </summary>
        int FadeCount = 0;
        private void FadeTimer_Tick(object sender, EventArgs e)
        {
            if (FadeCount > 0)
            {
                FadeTimer.Interval = 3000;
                FadeTimer.Enabled = true;
            }
            else
            {
                FadeLabel.Visible = false;
                FadeTimer.Enabled = false;
            }
            FadeCount--;
        }

        /// <summary>
        /// Applies a change set to the current item. Each value is stored as a string in its
        /// Properties, and the properties are copied to the cached item and written. Only after
        /// that, and only if the set has an "id" key, is a media/update action submitted, so the
        /// local cache is updated even when nothing is sent. A null value makes ToString throw.
        /// </summary>
        private void SetMedia(System.Collections.Hashtable item)
        {
            MediaItem curItem = this.CurrentMediaItem;
            foreach (System.Collections.DictionaryEntry de in item)
            {
                curItem.Properties[de.Key.ToString()] = de.Value.ToString();
            }
            curItem.CachedItem.Properties = curItem.Properties;
            curItem.CachedItem.WriteProperties();

            // item should be a hash of media properties but only the modified ones!			
            if (!AlvoVik.Hash.AssertKey(item, "id"))
                return;
            System.Collections.Hashtable action = AlvoVik.Action.BuildAction("media", "update", item);
            AlvoVik.Action.ActionEventArgs args = new AlvoVik.Action.ActionEventArgs(action);
            AlvoVik.Action.Submit(null, args);
        }

        /// <summary>
        /// Returns the visibility of the first InputPanel among the form's controls, or false when
        /// there is none.
        /// </summary>
        private bool IsSIPVisible
        {
            get
            {
                foreach (System.Windows.Forms.Control c in this.Controls)
                {
                    if (c is Microsoft.WindowsCE.Forms.InputPanel)
                    {
                        return c.Visible;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Set only by DisplayDocument. The menu handlers that read it assume an item has been
        /// displayed.
        /// </summary>
        private MediaItem CurrentMediaItem;

        /// <summary>
        /// Toggles title editing. When the editor is enabled, this call closes it and saves its
        /// text unless the text is still the prompt; empty text is saved. When the editor is
        /// disabled, this call opens it over the title. A missing connection stops both actions,
        /// and every exception is swallowed.
        /// </summary>
        private void miTitle_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (!CheckConnected())
                    return;
                System.Collections.Hashtable item = this.CurrentMediaItem.Properties;
                if (ControlTitleEdit.Enabled)
                {
                    ControlTitleEdit.Enabled = false;
                    ControlTitleEdit.Visible = false;
                    if (ControlTitleEdit.Text != PhotoTitlePrompt)
                    {
                        System.Collections.Hashtable modelItem = new Hashtable();
                        modelItem["title"] = ControlTitleEdit.Text;
                        item["title"] = ControlTitleEdit.Text;
                        modelItem["id"] = item["id"];
                        SetMedia(modelItem);
                    }
                    UpdateUI();
                }
                else
                {
                    // edit control title
                    ControlTitleEdit.Top = this.Bottom - ControlTitle.Height - ((AlvoVik.Utility.IsPocketPC() ? 130 : 25) * (Client.Hires ? 2 : 1)) + this.VerticalOffset;
                    ControlTitleEdit.Width = ControlTitle.Width;
                    ControlTitleEdit.Height = ControlTitle.Height;
                    ControlTitle.Visible = false;
                    if (AlvoVik.Hash.AssertKey(item, "title"))
                        ControlTitleEdit.Text = item["title"].ToString();
                    else
                        ControlTitleEdit.Text = PhotoTitlePrompt;
                    ControlTitleEdit.Visible = true;
                    ControlTitleEdit.Enabled = true;
                    // Selecting all the text lets typing replace the prompt or the existing title.
                    ControlTitleEdit.SelectAll();
                    ControlTitleEdit.BringToFront();
                    ControlTitleEdit.Focus();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the mgf message filter, clears the zoomed flag, makes the home form the main
        /// form again, and focuses the strip on the item last shown. Every error is swallowed.
        /// </summary>
        private void Leave(object sender, System.EventArgs e)
        {
            try
            {
                OpenNETCF.Windows.Forms.ApplicationEx.RemoveMessageFilter(mgf);
                // Gestures on Home no longer reach the hidden view.
                Home.HomeForm.Gesture.MouseGesture -= new MouseGestureEventHandler(mgf_MouseGesture);
                this.Items.Zoomed = false;
                Home.SetMainForm(Home.HomeForm);
                // fixes a rendering problem
                Home.HomeForm.MediaPictureStrip.SetSubFocusSafe(CurrentIndex);
            }
            catch (Exception)
            {
            }
        }

        private void BackMenuControl_Click(object sender, EventArgs e)
        {
            // Passes null sender and arguments, which Leave does not read.
            Leave(null, null);
        }
    }

    /// <summary>
    /// Control that paints a background (an image or a BackColor fill) and a foreground Image.
    /// Setting either one invalidates the control so it repaints.
    /// </summary>
    public class EnhancedPictureBox : EnhancedControl
    {
        /// <summary>
        /// Public wrapper that lets other code raise the control's Click event.
        /// </summary>
        public void OnClick(EventArgs e)
        {
            base.OnClick(e);
        }

        /// <summary>
        /// Paints nothing while hidden. Without a background image it fills the whole control with
        /// BackColor; with one, it draws the image at 0,0 using the control's Bounds as the source
        /// rectangle.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            try
            {
                if (!Visible) return;
                if (this.BackgroundImage == null)
                {
                    System.Drawing.SolidBrush b = new SolidBrush(this.BackColor);
                    e.Graphics.FillRectangle(b, 0, 0, this.Width, this.Height);
                    b.Dispose();
                }
                else
                {
                    e.Graphics.DrawImage(this.BackgroundImage, 0, 0, this.Bounds, System.Drawing.GraphicsUnit.Pixel);
                }
            }
            catch { }
        }

        private System.Drawing.Image TheImage;
        private System.Drawing.Bitmap Background;
        /// <summary>
        /// When set, OnPaint draws the image with a 3 px border and a colour key, and the focus
        /// ring can appear.
        /// </summary>
        public bool Focusable = false;

        /// <summary>
        /// Paints nothing while hidden, and fills with ForeColor when there is no image. Otherwise
        /// it draws the image, either inset 3 px with a colour key or at 0,0 clipped to the
        /// control's size. It then draws a black line under and to the right of that area. A
        /// focused control with Focusable set also gets a light-grey rectangle 2 px out and a black
        /// one 1 px beyond that.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            try
            {
                if (!Visible) return;
                if (this.Image == null)
                {
                    System.Drawing.SolidBrush b = new SolidBrush(this.ForeColor);
                    e.Graphics.FillRectangle(b, 0, 0, this.Width, this.Height);
                    b.Dispose();
                }
                else
                {
                    System.Drawing.Rectangle r;
                    if (Focusable)
                    {
                        System.Drawing.Imaging.ImageAttributes attr = new System.Drawing.Imaging.ImageAttributes();
                        attr.SetColorKey(Color.Black, Color.White);
                        System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(3, 3, 3 + Image.Width, 3 + Image.Height);
                        e.Graphics.DrawImage(this.Image, destRect, 0, 0, this.Width - 6, this.Height - 6, System.Drawing.GraphicsUnit.Pixel, attr);
                        r = new System.Drawing.Rectangle(3, 3, this.Width - 7, this.Height - 7);
                    }
                    else
                    {
                        e.Graphics.DrawImage(this.Image, 0, 0, new System.Drawing.Rectangle(0, 0, this.Width, this.Height), System.Drawing.GraphicsUnit.Pixel);
                        r = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
                    }
                    System.Drawing.Pen p = new Pen(Color.Black);
                    e.Graphics.DrawLine(p, r.Left + 1, r.Bottom + 1, r.Right + 1, r.Bottom + 1);
                    e.Graphics.DrawLine(p, r.Right + 1, r.Top + 1, r.Right + 1, r.Bottom + 1);
                    p.Dispose();
                    if (this.Focused && Focusable)
                    {
                        r.Inflate(2, 2);

                        p = new Pen(Color.LightGray);
                        e.Graphics.DrawRectangle(p, r);
                        p.Dispose();
                        r.Inflate(1, 1);
                        p = new Pen(Color.Black);
                        e.Graphics.DrawRectangle(p, r);
                        p.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Setting the image invalidates the control, so the next paint shows it. A null image
        /// shows the ForeColor fill.
        /// </summary>
        public System.Drawing.Image Image
        {
            get
            {
                return this.TheImage;
            }
            set
            {
                this.TheImage = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Setting the background invalidates the control. A null background makes
        /// OnPaintBackground fill with BackColor.
        /// </summary>
        public System.Drawing.Bitmap BackgroundImage
        {
            get
            {
                return this.Background;
            }
            set
            {
                this.Background = value;
                this.Invalidate();
            }
        }
    }
}
