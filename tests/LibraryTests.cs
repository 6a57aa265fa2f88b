using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using AlvoVik;
using Xunit;
using Action = AlvoVik.Action;

namespace Tests
{
	/// <summary>The library's REST queue, list parsing and generic Reconcile against the server stand-in.</summary>
	public class LibraryTests
	{
		/// <summary>A fresh device folder, the library up as State.Initialize brings it, alice signed in.</summary>
		static void Start(TestServer server)
		{
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(server.Folder, "device")).FullName;
			Configuration.DataTransfer = Configuration.DataTransferSetting.Automatic;
			State.ResyncStatus = State.ResyncState.Ok;
			State.syncing = false;
			State.ServerUnavailable = false;
			// Reset so a ban from an earlier test does not carry over.
			Action.banned = false;
			// exitApplication left set by an earlier test means the library was shut down, so it
			// is initialized again.
			if (!State.initialized || State.exitApplication)
			{
				State.exitApplication = false;
				Assert.True(State.Initialize(null));
			}
			SignIn(server);
			Assert.True(State.Authenticated);
		}

		static void SignIn(TestServer server)
		{
			Action.SetDevServer(server.Url);
			State.SetLogin("alice");
			State.SetEncryptedPassword(State.EncryptPassword("pw"));
			Action.Authenticate(false);
		}

		static void Submit(string module, string method, params Hashtable[] items)
		{
			Action.Submit(null, new Action.ActionEventArgs(Action.BuildAction(module, method, new ArrayList(items))));
		}

		static Hashtable Item(params string[] pairs)
		{
			Hashtable item = new Hashtable();
			// Arguments must come as name, value pairs.
			for (int i = 0; i < pairs.Length; i += 2) item[pairs[i]] = pairs[i + 1];
			return item;
		}

		static int Count(TestServer server, string line)
		{
			lock (server.Log) return Regex.Matches(server.Log.ToString(), Regex.Escape(line)).Count;
		}

		[Fact]
		public void RestNamesAndPaths()
		{
			Assert.Equal("phone_calls", Rest.RestName("phone-call"));
			Assert.Equal("media", Rest.RestName("media"));
			Assert.Equal("sync/resync/device", Rest.RestName("sync/resync/device"));
			Assert.Equal("share", Rest.RestName("share"));
			Assert.Equal("contacts", new Rest("contact", "create", Item("id", "7"), false).RestUrl());
			Assert.Equal("contacts/7.xml", new Rest("contact", "update", Item("id", "7"), false).RestUrl());
			// A numeric unique-id goes into the path. A non-numeric one such as "x1" leaves the
			// bare collection path.
			Assert.Equal("contacts/12.xml", new Rest("contact", "destroy", Item("unique-id", "12"), false).RestUrl());
			Assert.Equal("contacts", new Rest("contact", "destroy", Item("unique-id", "x1"), false).RestUrl());
			Assert.Equal("contacts/42/media", new Rest("contacts/media", "create", Item("id", "42"), false).RestUrl());
			// A list of items always goes to the collection path, even for update.
			Assert.Equal("contacts", new Rest("contact", "update", new ArrayList { Item("id", "1"), Item("id", "2") }, false).RestUrl());
		}

		/// <summary>Records submitted through Action.Submit are in the server's list, as the library reads it back.</summary>
		[Fact]
		public void SubmittedRecordsReachTheServerList()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Start(server);
				// Notes with markup and an ampersand, and a 150-character title, must come back
				// unchanged through XML.
				string notes = "<b>Ann & co</b>", title = new string('t', 150);
				Submit("contact", "create", Item("unique-id", "101", "sync-code", "s1", "first-name", "Ann", "notes-data", notes, "job-title", title));
				Submit("contact", "create", Item("unique-id", "102", "sync-code", "s2"), Item("unique-id", "103", "sync-code", "s3"));
				Submit("contact", "create", Item("first-name", "Bob"));
				// Two single creates plus one batch make three matches of "POST /contacts", since
				// the batch path contains it too.
				Assert.True(Wait.Until(() => server.Saw("POST /contacts/batch") && Count(server, "POST /contacts") == 3));

				Hashtable ann = (Hashtable)((Hashtable)Hash.FromXml(Module.QueryServer("contact", Item("unique-ids", "101")))["contacts"])["contact"];
				Assert.Equal(notes, ann["notes-data"]);
				Assert.Equal(title, ann["job-title"]);

				Submit("contact", "update", Item("id", ann["id"].ToString(), "sync-code", "s1b"));
				Submit("contact", "destroy", Item("unique-id", "103"));
				Assert.True(Wait.Until(() => server.Saw("DELETE /contacts/103")));
				Assert.True(server.Saw("PUT /contacts/" + ann["id"]));

				Hashtable uids, newOnServer;
				Assert.True(Module.GetServerData(out uids, out newOnServer, "contact", Module.keySyncCode));
				// 103 was destroyed, so only 101 and 102 remain. Bob has no unique-id, so he is
				// the one contact new on the server.
				Assert.Equal(2, uids.Count);
				Assert.Equal("s1b", uids["101"]);
				Assert.Equal("s2", uids["102"]);
				Assert.Single(newOnServer);
			}
		}

		/// <summary>Generic Module.Reconcile (Bookmark, as State.ConfigureBookmarks joins it): batches of ten,
		/// then only the changed item updated and the new one created.</summary>
		[Fact]
		public void ReconcileCreatesNewAndUpdatesChangedOnly()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Start(server);
				string favorites = Directory.CreateDirectory(@"\Windows\Favorites").FullName;
				// Twelve bookmarks in batches of ten make two batch POSTs, of 10 and then 2.
				for (int i = 0; i < 12; i++)
					System.IO.File.WriteAllText(Path.Combine(favorites, "b" + i + ".url"), "[InternetShortcut]\nURL=http://b" + i + ".example/\n");
				// Turning bookmarks off and on builds a fresh module, as ConfigureBookmarks joins
				// it.
				State.ConfigureBookmarks(Item("bookmark", "off"));
				State.ConfigureBookmarks(Item("bookmark", "on"));
				Bookmark bookmark = (Bookmark)State.GetModuleObject("bookmark");

				bookmark.Reconcile();
				Assert.True(Wait.Until(() => Count(server, "POST /bookmarks/batch") == 2));

				System.IO.File.WriteAllText(Path.Combine(favorites, "b3.url"), "[InternetShortcut]\nURL=http://changed.example/\n");
				System.IO.File.WriteAllText(Path.Combine(favorites, "new.url"), "[InternetShortcut]\nURL=http://new.example/\n");
				bookmark.Reconcile();
				// Three POSTs are the two batches plus one create for new.url. Only the changed b3
				// is updated.
				Assert.True(Wait.Until(() => server.Saw("PUT /bookmarks/") && Count(server, "POST /bookmarks") == 3));
				Assert.Equal(1, Count(server, "PUT /bookmarks/"));
				string list = server.Get("bookmarks.xml", "alice", "pw");
				// 12 first bookmarks plus 1 new gives 13. The changed one is updated in place, not
				// duplicated.
				Assert.Equal(13, Regex.Matches(list, "<bookmark>").Count);
				Assert.Contains("http://changed.example/", list);
			}
		}

		/// <summary>What the device log keeps for get and GetAll, the size of a multipart field, and the values
		/// of a nested table.</summary>
		[Fact]
		public void LogEntriesFieldSizeAndTableValues()
		{
			Logger.Log("kept entry");
			Assert.Contains("kept entry", Logger.GetAll(100000));
			MemoryStream written = new MemoryStream();
			MultiPartFormOutputStream form = new MultiPartFormOutputStream(written, "b1");
			form.writeField("media[title]", "Beach");
			// getWriteFieldSize must give exactly the number of bytes writeField writes.
			Assert.Equal(written.Length, form.getWriteFieldSize("media[title]", "Beach"));
			Hashtable table = Item("a", "x");
			table["b"] = Item("c", "y");
			// A table with one plain and one nested value gives two strings.
			Assert.Equal(2, Hash.ValuesToString(table).Length);
		}

		/// <summary>J3: a server answering 503 to a call marks the server unavailable until a sign-in succeeds.</summary>
		[Fact]
		public void UnavailableServerIsMarked()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Start(server);
				System.IO.File.WriteAllText(Path.Combine(server.Folder, "unavailable"), "");
				new Rest("contact", "create", Item("unique-id", "201"), false).DoHttpRequest();
				Assert.True(State.ServerUnavailable);
				// The 503 also clears Authenticated, so only a new sign-in restores it.
				Assert.False(State.Authenticated);

				System.IO.File.Delete(Path.Combine(server.Folder, "unavailable"));
				SignIn(server);
				Assert.True(State.Authenticated);
			}
		}
	}
}
