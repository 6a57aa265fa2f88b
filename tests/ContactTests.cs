using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using AlvoVik;
using Xunit;
using Action = AlvoVik.Action;
using Pim = Microsoft.WindowsMobile.PocketOutlook;

namespace Tests
{
	/// <summary>J15-J17: contacts two-way, live changes, resync conflict, against the server stand-in.</summary>
	public class ContactTests
	{
		/// <summary>A fresh device folder, the library started as Client.Initialize starts it with
		/// contacts on, and signed in as alice.</summary>
		static Contact Start(TestServer server, bool signIn = true, System.Windows.Forms.Form form = null)
		{
			// A new device folder is made only when no form is passed. LiveChangesGoBothWays calls
			// NewDevice itself before its UI thread starts, so the store is already open when
			// Start runs on that thread.
			if (form == null)
				NewDevice();
			Hashtable options = new Hashtable();
			options[State.keyContact] = State.valueOn;
			options[Configuration.keyDataTransfer] = Configuration.valueDataTransferAutomatic;
			options["form"] = form;
			Configuration.Configure(options);
			// State.Initialize runs once per process. Later tests reuse that state and reset only
			// the fields below.
			if (!State.initialized)
				State.Initialize(options);
			// The contact module from an earlier test is closed before ConfigureModules builds a
			// new one, so the old module no longer acts on the store.
			if (State.GetModuleObject(State.keyContact) != null)
				State.GetModuleObject(State.keyContact).Close();
			State.SetModuleObject(State.keyContact, null);
			// These statics outlive a test. A conflicted resync, a server count or a stuck syncing
			// or exit flag left by an earlier test would change what this one sees.
			State.ResyncStatus = State.ResyncState.Ok;
			State.CountContactsServer = 0;
			State.syncing = State.stopSyncing = State.exitApplication = false;
			State.ConfigureModules(options);
			Action.SetDevServer(server.Url);
			// ResyncConflictKeepsTheChosenSide sets a device guid, and clearing it here keeps that
			// guid out of later tests.
			Configuration.deviceGuid = null;
			State.SetLogin("alice");
			State.SetEncryptedPassword(State.EncryptPassword("pw"));
			// Both flags start false, so the asserts on State.Authenticated only see the outcome
			// of this sign-in.
			State.Authenticated = State.AuthenticationFailed = false;
			if (signIn)
				Action.Authenticate(false);
			return (Contact)State.GetModuleObject(State.keyContact);
		}

		/// <summary>An empty device folder; the store is read at once, so the other folder's contacts are
		/// not taken as changes while a form gets the store's messages.</summary>
		static void NewDevice()
		{
			string dir = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
			State.outlook = new Pim.OutlookSession();
			// The folder is new, so the store must be empty. Any contact here would be taken as a
			// change on the device.
			Assert.Equal(0, State.outlook.Contacts.Items.Count);
		}

		/// <summary>A contact saved by another program on the device.</summary>
		static int AddDeviceContact(string first, string last, string email, string picture = null)
		{
			Pim.Contact c = new Pim.Contact();
			c.FirstName = first;
			c.LastName = last;
			c.Email1Address = email;
			if (picture != null)
				c.SetPicture(picture);
			c.Update();
			// The ItemId as an int, which the tests compare with the unique-id on the server.
			return int.Parse(c.ItemId.ToString());
		}

		static string Picture(Color color)
		{
			// The color name keeps pictures of different colors apart in one folder, e.g.
			// picRed.jpg and picBlue.jpg.
			string file = Path.GetFullPath("pic" + color.Name + ".jpg");
			using (Bitmap b = new Bitmap(40, 40))
			{
				using (Graphics g = Graphics.FromImage(b)) g.Clear(color);
				b.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
			}
			return file;
		}

		/// <summary>Reconciles as Panels does, then waits until the queued actions went out.</summary>
		static void Sync()
		{
			// Cleared first, so the wait ends on this reconcile finishing and not on one before
			// it.
			State.reconciled = false;
			State.Reconcile(false, true);
			Assert.True(Wait.Until(() => State.reconciled, 40), "sync not finished");
		}

		/// <summary>Another device of alice, known to the server before any contact is there.</summary>
		sealed class OtherDevice
		{
			readonly string url, session;

			public OtherDevice(TestServer server)
			{
				url = server.Url;
				string answer = Call("POST", "/sessions", "<session><login>alice</login><password>pw</password><device_guid>other</device_guid></session>");
				// 12 is the length of "<session-id>". The id is the 32 characters right after that
				// tag.
				session = answer.Substring(answer.IndexOf("<session-id>") + 12, 32);
			}

			public void Upload(string path, string file)
			{
				using (WebClient web = new WebClient())
					web.UploadFile(url + path + "?_session_id=" + session, file);
			}

			public string Call(string verb, string path, string body)
			{
				using (WebClient web = new WebClient())
				{
					web.Headers["Content-Type"] = "application/xml";
					// The session goes in the query, joined with "&" when the path already has
					// one, e.g. "/contacts.xml?ids=1&_session_id=...".
					string u = url + path + (session == null ? "" : (path.Contains("?") ? "&" : "?") + "_session_id=" + session);
					return verb == "GET" ? web.DownloadString(u) : web.UploadString(u, verb, body);
				}
			}
		}

		[Fact]
		public void ReconcileSendsDeviceContactsAndFetchesServerOnes()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				// This device signs in before Start, so the server knows it before any contact
				// exists.
				OtherDevice other = new OtherDevice(server);
				Start(server);
				string carol = other.Call("POST", "/contacts.xml", "<contact><first-name>Carol</first-name><emails>carol@example.org</emails></contact>");
				other.Upload("/contacts/" + Between(carol, "<id>", "<") + "/media.xml", Picture(Color.Blue));
				int ann = AddDeviceContact("Ann", "Lee", "ann@example.org", Picture(Color.Red));
				AddDeviceContact("Bob", "Ray", "bob@example.org");
				Sync();
				Assert.True(Wait.Until(() => server.Saw("POST /contacts/" + ann + "/media")));
				string onServer = other.Call("GET", "/contacts.xml", null);
				Assert.Contains("<first-name>Ann</first-name><unique-id>" + ann + "</unique-id>", onServer);
				Assert.Contains("<emails>bob@example.org</emails>", onServer);
				// Ann's picture, sent through the media POST, is listed with a src ending in
				// -medium.jpg.
				Assert.Contains("-medium.jpg</src><unique-id>", onServer);
				Assert.Equal(3, Contact.DeviceCount());
				Pim.Contact linked = Find("Carol");
				// Carol is the first contact created on the server, so her link holds server id
				// "1".
				Assert.Equal("1", linked.Properties[Contact.keyPrilevioId]);
				Assert.Equal("carol@example.org", linked.Email1Address);
				Assert.True(Wait.Until(() => Find("Carol").Picture != null));
				// The server holds the device's ItemId for Carol as her unique-id, so the link
				// works both ways.
				Assert.Contains("<unique-id>" + linked.ItemId + "</unique-id>", other.Call("GET", "/contacts.xml?ids=1", null));
			}
		}

		/// <summary>Server contacts whose picture cannot be fetched or read, or whose birthday is no date, come
		/// to the device with their other fields, and hold up neither the pictures after them nor the next sync.</summary>
		[Fact]
		public void BadPicturesAndDatesHoldNothingUp()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				OtherDevice other = new OtherDevice(server);
				Start(server);
				other.Call("POST", "/contacts.xml", "<contact><first-name>Ivy</first-name><src>http://bad host/ivy.jpg</src></contact>");
				string hal = other.Call("POST", "/contacts.xml", "<contact><first-name>Hal</first-name></contact>");
				System.IO.File.WriteAllText("hal.jpg", "not a picture");
				other.Upload("/contacts/" + Between(hal, "<id>", "<") + "/media.xml", Path.GetFullPath("hal.jpg"));
				other.Call("POST", "/contacts.xml", "<contact><first-name>Jo</first-name><last-name>Ek</last-name><birthday>soon</birthday><job-title>Cook</job-title><emails>jo@example.org</emails></contact>");
				string carol = other.Call("POST", "/contacts.xml", "<contact><first-name>Carol</first-name></contact>");
				other.Upload("/contacts/" + Between(carol, "<id>", "<") + "/media.xml", Picture(Color.Blue));
				// This reconcile is started without Sync(). The test waits instead for Carol's
				// picture, which comes after the bad ones.
				State.Reconcile(false, true);
				Assert.True(Wait.Until(() => Find("Carol").Picture != null, 40), "the picture after the bad ones");
				Assert.Equal("Ek Cook jo@example.org", Find("Jo").LastName + " " + Find("Jo").JobTitle + " " + Find("Jo").Email1Address);
				// The sync runs on a thread with a join limit, so a held-up sync fails the test
				// instead of hanging it.
				Thread next = new Thread(() => State.Reconcile(false, true));
				next.Start();
				Assert.True(next.Join(60000), "the next sync is held up");
			}
		}

		[Fact]
		public void DeleteEmptyContactsKeepsTheOthers()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Start(server, false);
				AddDeviceContact("Ann", null, null);
				AddDeviceContact(null, null, null);
				Contact.DeleteEmptyContacts();
				Assert.Equal(1, Contact.DeviceCount());
				Assert.NotNull(Find("Ann"));
			}
		}

		/// <summary>Every field of the ContactFieldMap goes to the server and comes back the same.</summary>
		[Fact]
		public void FieldsRoundTripAndSecondSyncSendsNothing()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				OtherDevice other = new OtherDevice(server);
				Start(server);
				Pim.Contact dan = new Pim.Contact();
				dan.FirstName = "Dan";
				dan.LastName = "Ek";
				dan.JobTitle = "Pilot";
				dan.Email1Address = "dan@example.org";
				dan.Email2Address = "d@example.org";
				dan.MobileTelephoneNumber = "555 1";
				dan.HomeTelephoneNumber = "555 2";
				dan.Home2TelephoneNumber = "555 3";
				dan.HomeAddressCity = "Oslo";
				dan.Birthday = new DateTime(1980, 5, 6);
				dan.Properties["Body"] = "notes";
				dan.Update();
				Sync();
				Assert.True(Wait.Until(() => server.Saw("POST /contacts")));
				string record = other.Call("GET", "/contacts.xml", null);
				Assert.Contains("<mobile>555 1</mobile>", record);
				Assert.Contains("<city>Oslo</city>", record);
				Assert.Contains("<job-title>Pilot</job-title>", record);
				// Without id, unique-id and sync-code, the record posted as Eve is a new server
				// contact and not Dan's.
				record = Regex.Replace(Between(record, "<contact>", "</contact>"), "<(id|unique-id|sync-code)>[^<]*</[^>]*>", "");
				other.Call("POST", "/contacts.xml", "<contact>" + record.Replace("Dan", "Eve") + "</contact>");
				Sync();
				Pim.Contact eve = Find("Eve");
				foreach (string field in new[] { "LastName", "JobTitle", "Email1Address", "Email2Address", "MobileTelephoneNumber", "HomeTelephoneNumber", "Home2TelephoneNumber", "HomeAddressCity", "Birthday", "Body" })
					Assert.Equal(dan.Properties[field], eve.Properties[field]);

				// Log length before the third sync. Nothing changed on either side, so afterwards
				// only the list GET may appear.
				int before = server.Log.Length;
				Sync();
				// Gives any late send a second to reach the log before it is read.
				Thread.Sleep(1000);
				Assert.Equal("GET /contacts", server.Log.ToString().Substring(before).Trim());
			}
		}

		/// <summary>Another program on the device writing the contact store (locked as the stand-in locks it).</summary>
		static void OtherProgram(Action<System.Xml.Linq.XElement> change)
		{
			while (true)
				using (FileStream file = new FileStream("pim.xml", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					try { file.Lock(0, 1); } catch (IOException) { Thread.Sleep(10); continue; }
					System.Xml.Linq.XElement root = System.Xml.Linq.XElement.Parse(new StreamReader(file).ReadToEnd());
					change(root);
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(root.ToString());
					// SetLength(0) also moves the position back to 0, so the write starts at the
					// beginning and a shorter document leaves no old tail.
					file.SetLength(0);
					file.Write(bytes, 0, bytes.Length);
					return;
				}
		}

		[Fact]
		public void LiveChangesGoBothWays()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				OtherDevice other = new OtherDevice(server);
				NewDevice();
				System.Windows.Forms.Form form = null;
				// The form runs its own message loop on an STA thread, so the store has a window
				// for its change messages.
				Thread ui = new Thread(() => { form = new System.Windows.Forms.Form(); OpenNETCF.Windows.Forms.ApplicationEx.Run(form); });
				ui.SetApartmentState(ApartmentState.STA);
				ui.Start();
				Assert.True(Wait.Until(() => form != null && form.IsHandleCreated));
				try
				{
					// Start runs on the thread that owns the form, so the contact module is
					// created there.
					Wait.OnUi(form, () => Start(server, true, form));
					OtherProgram(root => root.Add(new System.Xml.Linq.XElement("contact", new System.Xml.Linq.XAttribute("id", 50),
						new System.Xml.Linq.XElement("p", new System.Xml.Linq.XAttribute("n", "FirstName"), "Gus"))));
					Assert.True(Wait.Until(() => server.Saw("POST /contacts")));
					OtherProgram(root => root.Element("contact").Add(new System.Xml.Linq.XElement("p", new System.Xml.Linq.XAttribute("n", "JobTitle"), "Cook")));
					Assert.True(Wait.Until(() => server.Saw("PUT /contacts/50")));
					Assert.Contains("<job-title>Cook</job-title>", other.Call("GET", "/contacts.xml", null));
					OtherProgram(root => root.Element("contact").Remove());
					Assert.True(Wait.Until(() => server.Saw("DELETE /contacts/50")));
					Assert.Equal("<contacts/>", other.Call("GET", "/contacts.xml", null));

					// The server-side changes below come over the push channel, so the test first
					// waits for it to connect to this server.
					Assert.True(Wait.Until(() => PushConnectedTo(server), 90), "push channel not connected");
					string fay = Between(other.Call("POST", "/contacts.xml", "<contact><first-name>Fay</first-name></contact>"), "<id>", "<");
					Assert.True(Wait.Until(() => Find("Fay") != null));
					Assert.True(Wait.Until(() => other.Call("GET", "/contacts.xml", null).Contains("<unique-id>")));
					// Fay is there once: the device links her to her server record and does not
					// post her back as a new contact.
					Assert.Single(Regex.Matches(other.Call("GET", "/contacts.xml", null), "Fay"));
					other.Call("PUT", "/contacts/" + fay + ".xml", "<contact><job-title>Boss</job-title></contact>");
					Assert.True(Wait.Until(() => Find("Fay").JobTitle == "Boss"));
					other.Call("DELETE", "/contacts/" + fay + ".xml", "");
					Assert.True(Wait.Until(() => Contact.DeviceCount() == 0));
					// Live changes go one at a time, and none of them goes as a batch.
					Assert.False(server.Saw("POST /contacts/batch"));
				}
				finally
				{
					// Closing the form ends its message loop and with it the ui thread.
					Wait.OnUi(form, () => form.Close());
				}
			}
		}

		/// <summary>The push channel of Command is up to this server (not a socket to an earlier one).</summary>
		static bool PushConnectedTo(TestServer server)
		{
			// Command keeps the push connection in a private static field "thread". The remote
			// port tells this server's channel apart from a socket left by an earlier test.
			object thread = typeof(Command).GetField("thread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			Socket socket = Field<Socket>(thread, "socket");
			return socket != null && socket.Connected && ((IPEndPoint)socket.RemoteEndPoint).Port == server.PushPort;
		}

		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
		}

		/// <summary>A device that synced with another account meets alice's contacts: resolved through
		/// Resync.Resolve as Panels runs it, then signed in again and synced.</summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ResyncConflictKeepsTheChosenSide(bool keepServer)
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				OtherDevice other = new OtherDevice(server);
				// The server holds two contacts for alice before this device signs in.
				other.Call("POST", "/contacts/batch.xml", "<contacts><contact><first-name>Carol</first-name></contact><contact><first-name>Dan</first-name></contact></contacts>");
				Start(server, false);
				foreach (string name in new[] { "Ann", "Bob" })
				{
					Pim.Contact c = new Pim.Contact();
					c.FirstName = name;
					// Contacts that already carry a server link make the device look synced with
					// another account.
					c.Properties[Contact.keyPrilevioId] = "7";
					c.Update();
				}
				// The registry guid is cleared and another device guid is set, so this sign-in
				// meets alice's contacts as a conflict.
				Configuration.deviceGuid = "old-device";
				Prilevio.Client.Set("device_guid", null);
				Action.Authenticate(false);
				Assert.Equal(State.ResyncState.Conflicted, State.ResyncStatus);
				Assert.Equal(2, State.CountContactsServer);

				Thread ui = ResolveFromStart("miNext");
				Prilevio.ResyncChooseForm choose = Wait.ForForm<Prilevio.ResyncChooseForm>();
				Wait.OnUi(choose, () =>
				{
					// The server choice must lie inside the form's client area, where the user can
					// reach it.
					Assert.True(choose.ClientRectangle.Contains(Field<System.Windows.Forms.RadioButton>(choose, "ServerRadio").Bounds), "server choice off the form");
					Field<System.Windows.Forms.RadioButton>(choose, keepServer ? "ServerRadio" : "DeviceRadio").Checked = true;
					Field<System.Windows.Forms.MenuItem>(choose, "NextMenu").PerformClick();
				});
				Assert.True(ui.Join(20000));
				Assert.Equal(State.ResyncState.Completed, State.ResyncStatus);
				Assert.True(server.Saw("POST /sync/resync/" + (keepServer ? "server" : "device")));
				Assert.Equal(keepServer ? 0 : 2, Contact.DeviceCount());
				// Resolving leaves the device guid stored in the registry.
				Assert.Equal("old-device", Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Prilevio").GetValue("device_guid"));

				// Set back to Ok before the new sign-in, as a normal start has it.
				State.ResyncStatus = State.ResyncState.Ok;
				Action.Authenticate(false);
				Assert.True(State.Authenticated);
				Sync();
				string names = string.Join(",", Array.ConvertAll(new[] { "Ann", "Bob", "Carol", "Dan" }, n => Find(n) == null ? "" : n));
				Assert.Equal(keepServer ? ",,Carol,Dan" : "Ann,Bob,,", names);
				// Two unique-ids split the list into three parts, so both kept contacts are linked
				// on the server.
				Assert.True(Wait.Until(() => other.Call("GET", "/contacts.xml", null).Split(new[] { "<unique-id>" }, StringSplitOptions.None).Length == 3));
			}
		}

		[Fact]
		public void ResyncCancelledLeavesBothSides()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				new OtherDevice(server).Call("POST", "/contacts.xml", "<contact><first-name>Carol</first-name></contact>");
				Start(server, false);
				AddDeviceContact("Ann", "Lee", null);
				Action.Authenticate(false);
				Assert.Equal(State.ResyncState.Conflicted, State.ResyncStatus);
				Thread ui = ResolveFromStart("miExit");
				Assert.True(ui.Join(20000));
				Assert.Equal(State.ResyncState.Cancelled, State.ResyncStatus);
				// Cancelling sends no resync call at all.
				Assert.False(server.Saw("/sync/resync"));
				Assert.Equal(1, Contact.DeviceCount());
			}
		}

		/// <summary>With contact sync off the user only confirms, and the device side is kept.</summary>
		[Fact]
		public void ResyncWithContactSyncOffKeepsTheDevice()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				new OtherDevice(server).Call("POST", "/contacts.xml", "<contact><first-name>Carol</first-name></contact>");
				Start(server, false);
				AddDeviceContact("Ann", "Lee", null);
				Action.Authenticate(false);
				Assert.Equal(State.ResyncState.Conflicted, State.ResyncStatus);
				Prilevio.Client.SetOption(State.keyContact, State.valueOff);
				try
				{
					Thread ui = ResolveFromStart("miNext");
					Prilevio.ResyncWithoutContacts without = Wait.ForForm<Prilevio.ResyncWithoutContacts>();
					Wait.OnUi(without, () => Field<System.Windows.Forms.MenuItem>(without, "miNext").PerformClick());
					Assert.True(ui.Join(20000));
					Assert.Equal(State.ResyncState.Completed, State.ResyncStatus);
					Assert.True(server.Saw("POST /sync/resync/device"));
					Assert.Equal(1, Contact.DeviceCount());
				}
				finally
				{
					// The option is a stored setting. It is restored so later tests start with
					// contacts on.
					Prilevio.Client.SetOption(State.keyContact, State.valueOn);
				}
			}
		}

		/// <summary>Resync.Resolve on a UI thread of its own, as Panels runs it, with the user's choice
		/// on ResyncStart made.</summary>
		static Thread ResolveFromStart(string menuItem)
		{
			// Resolve shows forms and blocks, so it runs on an STA thread of its own while the
			// test clicks through its forms.
			Thread ui = new Thread(() => new Prilevio.Resync().Resolve());
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			Prilevio.ResyncStart start = Wait.ForForm<Prilevio.ResyncStart>();
			Wait.OnUi(start, () => Field<System.Windows.Forms.MenuItem>(start, menuItem).PerformClick());
			return ui;
		}

		static Pim.Contact Find(string first)
		{
			for (int i = 0; i < State.outlook.Contacts.Items.Count; i++)
				if (State.outlook.Contacts.Items[i].FirstName == first)
					return State.outlook.Contacts.Items[i];
			return null;
		}

		static string Between(string s, string a, string b)
		{
			// The text after the first a up to the next b, e.g. Between("<id>5</id>", "<id>", "<")
			// gives "5".
			int i = s.IndexOf(a) + a.Length;
			return s.Substring(i, s.IndexOf(b, i) - i);
		}
	}
}
