using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AlvoVik;
using Microsoft.Win32;
using Prilevio;
using Xunit;
using Action = AlvoVik.Action;

namespace Tests
{
	/// <summary>The program started as Panels.Main runs it, for a returning user whose device holds two
	/// photos and whose account holds one photo from another device. The first sync uploads the
	/// device's photos and shows the account's; the user syncs once more, and the strip holds all three.</summary>
	public sealed class PhotoRun : IDisposable
	{
		public readonly TestServer Server = new TestServer("alice:pw");
		/// <summary>
		/// Each run gets its own temporary folder, so photos and local files from an earlier run in
		/// this process are never picked up.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "photos-" + Guid.NewGuid().ToString("N"));
		public readonly string Pictures;
		public readonly Thread Main;
		string session;

		public PhotoRun()
		{
			// The second argument is rooted, so Path.Combine drops Folder and the photos go to the
			// rooted pictures path that the program scans.
			Pictures = Path.Combine(Folder, "\\My Documents\\My Pictures");
			Directory.CreateDirectory(Pictures);
			// Relative paths used by the program resolve into this run's folder.
			Environment.CurrentDirectory = Folder;
			Photo("big.jpg", Color.Blue, 1600, 1200);
			// Gives red.jpg a timestamp at least a second newer than big.jpg, so the strip's
			// newest-first order checked in J10 is fixed.
			Thread.Sleep(1100);
			Photo("red.jpg", Color.Red, 320, 240);
			// Dated 100 seconds ahead of now, so the account's photo sorts before both device
			// photos.
			Upload("Beach", Utility.Epoch(DateTime.Now) + 100);
			using (Microsoft.WindowsMobile.PocketOutlook.OutlookSession pim = new Microsoft.WindowsMobile.PocketOutlook.OutlookSession())
			{
				Microsoft.WindowsMobile.PocketOutlook.Contact bob = pim.Contacts.Items.AddNew();
				bob.FileAs = bob.FirstName = "Bob";
				bob.Email1Address = "bob@example.com";
				bob.Update();
			}
			Registry.CurrentUser.DeleteSubKeyTree("Software\\Prilevio", false);
			// Clears the static options field that survives an earlier program run in this
			// process, before the settings below are written.
			typeof(Client).GetField("options", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			Client.Set("devserver", Server.Url);
			Client.Set("login", "alice");
			Client.Set("password", State.EncryptPassword("pw"));
			// These statics also survive an earlier run in this process and are reset before Main
			// starts.
			Client.ExitApplication = State.exitApplication = Action.banned = false;
			State.reconciled = State.syncing = State.stopSyncing = false;
			State.Authenticated = State.AuthenticationFailed = State.ServerUnavailable = false;
			State.ResyncStatus = State.ResyncState.Ok;
			// Main is non-public, so it is reached by reflection; the forms need a single-threaded
			// apartment.
			Main = new Thread(() => typeof(Panels).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
			Main.SetApartmentState(ApartmentState.STA);
			// A UI thread that hangs does not keep the test process alive.
			Main.IsBackground = true;
			Main.Start();
			// Three posts to the media endpoint (this upload and the two device photos) split the
			// log into 4 pieces.
			Assert.True(Wait.Until(() => Home.Visible && Server.Log.ToString().Split(new[] { "POST /media" }, StringSplitOptions.None).Length == 4
				&& Field<EnhancedSyncStatus>(Home, "SyncControl").ActionText == "Sync Now", 60), "first sync: " + Server.Log);
			Assert.True(Wait.Until(() => IndexOf("Beach") != -1, 10), "the account's photo is not in the strip after the first sync");
			// Starts the second sync; after it the strip must hold all three photos.
			Click(Home, "SyncDetailsMenu");
			Assert.True(Wait.Until(() => Strip.Images.Count == 3, 30), "second sync: " + Server.Log);
		}

		/// <summary>
		/// The home form is kept in a private static field.
		/// </summary>
		public Home Home { get { return (Home)typeof(Home).GetField("HomeForm", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }
		public PictureStrip Strip { get { return Home.MediaPictureStrip; } }

		public void Photo(string name, Color color, int width, int height)
		{
			using (Bitmap b = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(b))
					g.Clear(color);
				b.Save(Path.Combine(Pictures, name), ImageFormat.Jpeg);
			}
		}

		/// <summary>Another device of the user posts a photo, as the program itself does it.</summary>
		public string Upload(string title, int timestamp)
		{
			// The ticks make the boundary unlikely to occur in the JPEG bytes; every part names a
			// field of the media record.
			string boundary = "b" + DateTime.Now.Ticks, part = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"media[";
			MemoryStream body = new MemoryStream();
			byte[] head = Encoding.ASCII.GetBytes(part + "title]\"\r\n\r\n" + title + "\r\n" + part + "timestamp]\"\r\n\r\n" + timestamp + "\r\n"
				+ part + "file]\"; filename=\"" + title + ".jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
			body.Write(head, 0, head.Length);
			using (Bitmap b = new Bitmap(200, 150))
				b.Save(body, ImageFormat.Jpeg);
			byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
			body.Write(tail, 0, tail.Length);
			using (WebClient web = new WebClient())
			{
				web.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
				web.UploadData(Url("media.xml"), body.ToArray());
				// The new record's id is the text after the last '/' of the Location header.
				return web.ResponseHeaders["Location"].Substring(web.ResponseHeaders["Location"].LastIndexOf('/') + 1);
			}
		}

		/// <summary>What another device of the user reads from the server.</summary>
		public string Get(string path)
		{
			using (WebClient web = new WebClient())
				return web.DownloadString(Url(path));
		}

		/// <summary>PUT or DELETE by another device of the user.</summary>
		public void Send(string verb, string path, string xml)
		{
			using (WebClient web = new WebClient())
			{
				web.Headers["Content-Type"] = "application/xml";
				web.UploadString(Url(path), verb, xml);
			}
		}

		string Url(string path)
		{
			// One session is opened on first use and reused; its own device GUID keeps it apart
			// from the program's session.
			if (session == null)
				using (WebClient web = new WebClient())
				{
					web.Headers["Content-Type"] = "application/xml";
					string answer = web.UploadString(Server.Url + "/sessions", "<session><login>alice</login><password>pw</password><device_guid>other</device_guid></session>");
					// 12 is the length of "<session-id>"; the id that follows is taken as 32
					// characters.
					session = answer.Substring(answer.IndexOf("<session-id>") + 12, 32);
				}
			// Uses '&' when the path already has a query, e.g. "media.xml?ids=5" gets
			// "&_session_id=...".
			return Server.Url + "/" + path + (path.Contains("?") ? "&" : "?") + "_session_id=" + session;
		}

		public static T Field<T>(object o, string name)
		{
			// GetField does not return private fields declared in a base class, so each base type
			// is searched in turn.
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
				if (f != null) return (T)f.GetValue(o);
			}
			throw new MissingFieldException(name);
		}

		/// <summary>Clicks a menu item of a form on its UI thread, without waiting for a dialog it opens.</summary>
		public static void Click(Form form, string item)
		{
			// BeginInvoke returns at once, so a modal dialog opened by the click does not block
			// the test thread.
			form.BeginInvoke((System.Action)(() => Field<MenuItem>(form, item).PerformClick()));
		}

		/// <summary>A key pressed on the device: down and up through the program's message filters.</summary>
		public static void Key(Keys key)
		{
			// 0x100 and 0x101 are the Windows key-down and key-up messages; the sleep lets the UI
			// thread handle them.
			OpenNETCF.Windows.Forms.ApplicationEx.Post(0x100, (IntPtr)(int)key, IntPtr.Zero);
			OpenNETCF.Windows.Forms.ApplicationEx.Post(0x101, (IntPtr)(int)key, IntPtr.Zero);
			Thread.Sleep(300);
		}

		/// <summary>A stroke of the stylus along y from x1 to x2, through the program's message filters.</summary>
		public static void Stroke(int x1, int x2, int y)
		{
			// Left button down, a move to the midpoint, then button up; lParam holds y in the high
			// word and x in the low, e.g. x 40 and y 100 give 6553640.
			OpenNETCF.Windows.Forms.ApplicationEx.Post(0x201, IntPtr.Zero, (IntPtr)((y << 16) | x1));
			OpenNETCF.Windows.Forms.ApplicationEx.Post(0x200, IntPtr.Zero, (IntPtr)((y << 16) | (x1 + x2) / 2));
			OpenNETCF.Windows.Forms.ApplicationEx.Post(0x202, IntPtr.Zero, (IntPtr)((y << 16) | x2));
			Thread.Sleep(300);
		}

		public int IndexOf(string name)
		{
			for (int i = 0; i < Strip.Images.Count; i++)
			{
				Hashtable p = Strip.Images[i].Properties;
				// Account photos match by title, device photos by file name; -1 when neither is in
				// the strip.
				if (name.Equals(p["title"]) || name.Equals(p["name"])) return i;
			}
			return -1;
		}

		public void Dispose()
		{
			// Exit runs on the UI thread; an error because the form is already gone is ignored,
			// and the join below is bounded.
			try { if (Main.IsAlive) Wait.OnUi(Home, Client.Exit); } catch { }
			Main.Join(15000);
			Server.Dispose();
		}
	}

	/// <summary>J10, J11, J18: photos uploaded, shown in Home's strip and in the viewer.</summary>
	public class MediaTests : IClassFixture<PhotoRun>
	{
		readonly PhotoRun run;

		public MediaTests(PhotoRun run)
		{
			this.run = run;
		}

		[Fact]
		public void J18_DevicePhotosAreUploadedWithTheirServerIdAndNewOnesAtOnce()
		{
			XmlDocument server = new XmlDocument();
			server.LoadXml(run.Get("media.xml"));
			ArrayList device = PhotoRun.Field<ArrayList>(State.GetModuleObject("media"), "itemsClient");
			Assert.Equal(2, device.Count);
			foreach (Hashtable item in device)
			{
				// A record missing from the server's list makes the field reads below throw.
				XmlNode record = server.SelectSingleNode("//media[id='" + item["id"] + "']");
				Assert.Equal(item["name"], record["name"].InnerText);
				Assert.Equal(item["timestamp"], record["timestamp"].InnerText);
				Assert.Equal(item["unique-id"], record["unique-id"].InnerText);
				// Only the presence of the private flag is checked, not its value.
				Assert.NotNull(record["private"]);
			}

			run.Photo("green.jpg", Color.Green, 240, 180);
			Assert.True(Wait.Until(() => run.Get("media.xml").Contains("<name>green.jpg</name>")), run.Server.Log.ToString());
			Assert.True(Wait.Until(() => run.IndexOf("green.jpg") >= 0 && run.Strip.Images[run.IndexOf("green.jpg")].Thumbnail != null), "new photo not in the strip");
		}

		[Fact]
		public void J10_StripShowsPhotosMovesFocusAndFollowsServerChanges()
		{
			// The order is checked only once every thumbnail has loaded.
			Assert.True(Wait.Until(() => { foreach (MediaItem m in run.Strip.Images) if (m.Thumbnail == null) return false; return true; }), "a thumbnail is missing");
			Assert.True(run.IndexOf("Beach") < run.IndexOf("red.jpg") && run.IndexOf("red.jpg") < run.IndexOf("big.jpg"), "not newest first");
			PhotoRun.Key(Keys.Down);
			PhotoRun.Key(Keys.Down);
			Assert.True(Wait.Until(() => PhotoRun.Field<Control>(run.Home, "HasFocus") == run.Strip, 5));
			int focus = run.Strip.SubFocus;
			// Moves right from the first item and left otherwise, so focus stays inside the strip.
			PhotoRun.Key(focus == 0 ? Keys.Right : Keys.Left);
			Assert.True(Wait.Until(() => run.Strip.SubFocus == (focus == 0 ? 1 : focus - 1), 5));

			// Dated after the account's photo, so it must come first in the strip.
			string id = run.Upload("Party", Utility.Epoch(DateTime.Now) + 200);
			Assert.True(Wait.Until(() => run.IndexOf("Party") == 0 && run.Strip.Images[0].Thumbnail != null), "pushed photo not shown");
			run.Send("PUT", "media/" + id + ".xml", "<media><title>Party at home</title></media>");
			Assert.True(Wait.Until(() => run.IndexOf("Party at home") == 0), "title change not shown");
			run.Send("DELETE", "media/" + id + ".xml", "");
			Assert.True(Wait.Until(() => run.IndexOf("Party at home") == -1), "deleted photo still shown");
		}

		[Fact]
		public void J11_ViewerBrowsesRenamesPublishesSharesAndSetsWallpaper()
		{
			PhotoRun.Key(Keys.Down);
			PhotoRun.Key(Keys.Down);
			int red = run.IndexOf("red.jpg");
			// At most ten presses to put focus on red.jpg.
			for (int i = 0; i < 10 && run.Strip.SubFocus != red; i++)
				PhotoRun.Key(run.Strip.SubFocus < red ? Keys.Right : Keys.Left);
			PhotoRun.Key(Keys.Enter);
			DocumentViewForm viewer = Wait.ForForm<DocumentViewForm>();
			Assert.Equal(red, PhotoRun.Field<int>(viewer, "CurrentIndex"));
			int index = run.IndexOf("big.jpg");
			PhotoRun.Key(index > red ? Keys.Right : Keys.Left);
			MediaItem big = run.Strip.Images[index];
			// big.jpg must be next to red.jpg, so one key press reaches it.
			Assert.Equal(1, Math.Abs(index - red));
			EnhancedPictureBox picture = PhotoRun.Field<EnhancedPictureBox>(viewer, "Picture");
			Assert.True(Wait.Until(() => picture.Image != null && PhotoRun.Field<MediaItem>(viewer, "CurrentMediaItem") == big), "big photo not shown");
			// The photo, scaled to the screen's width, is shown from the form's corner.
			Assert.Equal(Point.Empty, picture.Location);
			Assert.Equal(MediaItem.FullViewSize.Width, picture.Image.Width);
			string record = "media.xml?ids=" + big.Properties["id"];

			PhotoRun.Click(viewer, "TitleMenuControl");
			TextBox edit = PhotoRun.Field<TextBox>(viewer, "ControlTitleEdit");
			Assert.True(Wait.Until(() => edit.Visible, 5));
			Wait.OnUi(viewer, () => edit.Text = "Blue sky");
			PhotoRun.Key(Keys.Enter);
			PhotoRun.Click(viewer, "PublicMenuControl");
			Assert.True(Wait.Until(() => run.Get(record).Contains("<title>Blue sky</title>")), "title not saved");
			Assert.True(Wait.Until(() => run.Get(record).Contains("<private>false</private>")), "not made public");

			PhotoRun.Click(viewer, "ShareMenu");
			Form chooser = null;
			Assert.True(Wait.Until(() => (chooser = FormTitled("Choose Contact")) != null, 10), "no contact chooser");
			Wait.OnUi(chooser, () => { chooser.Controls.OfType<ListBox>().First().SelectedIndex = 0; chooser.DialogResult = DialogResult.OK; });
			Form confirm = null;
			Assert.True(Wait.Until(() => (confirm = FormTitled("Share Photo")) != null, 10), "no confirmation");
			Wait.OnUi(confirm, () => confirm.DialogResult = DialogResult.Yes);
			Assert.True(Wait.Until(() => run.Server.Saw("POST /share")), "not shared");
			XmlDocument shares = new XmlDocument();
			shares.LoadXml(run.Get("share.xml"));
			Assert.NotNull(shares.SelectSingleNode("//share[emails='bob@example.com' and media_id='" + big.Properties["id"] + "']"));

			PhotoRun.Click(viewer, "SetBackgroundMenu");
			Assert.True(Wait.Until(() => System.IO.File.Exists("\\Windows\\PrilevioWallpaper.jpg"), 10), "wallpaper not set");

			// A stroke in the opposite direction to the key press must return to red.jpg.
			PhotoRun.Stroke(index > red ? 40 : 200, index > red ? 200 : 40, 100);
			Assert.True(Wait.Until(() => PhotoRun.Field<int>(viewer, "CurrentIndex") == red, 5));
			PhotoRun.Click(viewer, "BackMenuControl");
			Assert.True(Wait.Until(() => run.Home.Visible && !viewer.Visible, 10), "not back home");
			// With the viewer closed, a stroke must not move its index.
			PhotoRun.Stroke(200, 40, 100);
			Assert.Equal(red, PhotoRun.Field<int>(viewer, "CurrentIndex"));
		}

		static Form FormTitled(string text)
		{
			// Only visible forms count, so a hidden form with the same title is skipped.
			foreach (Form f in Application.OpenForms)
				if (f.Visible && f.Text == text) return f;
			return null;
		}
	}
}
