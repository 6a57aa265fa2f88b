using System;
using System.Collections;
using System.IO;
using AlvoVik;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>J19-J24: the device modules reconciled with the server stand-in, and server changes applied.</summary>
	public class DeviceModuleTests : IDisposable
	{
		public void Dispose()
		{
			// The push connection is closed after every test, so the next test's channel goes to
			// its own server.
			Command.Disconnect();
		}

		const string Sounds = @"HKEY_CURRENT_USER\ControlPanel\Sounds\", Home = @"HKEY_CURRENT_USER\ControlPanel\Home";

		static void SpeedDial(string name, int key, string number)
		{
			// Each speed dial is two tab-separated lines, key and number. They are appended so
			// several speed dials build up in one file.
			System.IO.File.AppendAllText("provisioning.txt", "SpeedDial\t" + name + "\tKey\t" + key + "\nSpeedDial\t" + name + "\tNumber\t" + number + "\n");
		}

		[Fact]
		public void SpeedDialsSyncBothWays()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keySpeedDial);
				SpeedDial("Ann", 2, "5551111");
				SpeedDial("Bob", 3, "5552222");
				Phone.Sync();
				Web web = new Web(server);
				string list = web.Send("GET", "/speeddials", null);
				Assert.Contains("<name>Ann</name>", list);
				Assert.Contains("<number>5552222</number>", list);

				string id = IdOf(list, "<name>Bob</name>");
				// Sync code "web" marks the change as made on the server. The device's next report
				// must replace it.
				web.Send("PUT", "/speeddials/" + id, "<speeddial><name>Bobby</name><number>5553333</number><sync-code>web</sync-code></speeddial>");
				Phone.Sync();
				Speeddial speeddial = (Speeddial)State.GetModuleObject(State.keySpeedDial);
				Assert.Equal("5553333", speeddial.Get(3)["number"]);
				Assert.True(Wait.Until(() => !web.Send("GET", "/speeddials", null).Contains("<sync-code>web</sync-code>")), "not reported back");
			}
		}

		/// <summary>A key left empty at the first sync (the default sync code on the server) and set on the
		/// device later: the device's speed dial wins.</summary>
		[Fact]
		public void SpeedDialSetOnDeviceAfterEmptyKeyWasSyncedGoesToServer()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keySpeedDial);
				// The first sync runs while key 7 is still empty.
				Phone.Sync();
				SpeedDial("Cy", 7, "5557777");
				Phone.Sync();
				Speeddial speeddial = (Speeddial)State.GetModuleObject(State.keySpeedDial);
				Assert.Equal("5557777", speeddial.Get(7)["number"]);
				Assert.Contains("<number>5557777</number>", new Web(server).Send("GET", "/speeddials", null));
			}
		}

		[Fact]
		public void SoundsAndRingtonesSyncAndServerSoundIsSet()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Registry.SetValue(Sounds + "RingTone0", "Sound", @"\Windows\ring1.wav");
				Registry.SetValue(Sounds + "Exclamation", "Sound", @"\Windows\alert1.wav");
				Phone.SignIn(server, State.keySound);
				Directory.CreateDirectory(@"\Windows");
				// An empty file is enough, since only its name is expected in the ringtone set.
				System.IO.File.WriteAllText(Path.Combine(@"\Windows", "tone.mp3"), "");
				Phone.Sync();
				Web web = new Web(server);
				string sounds = web.Send("GET", "/sounds", null);
				Assert.Contains(@"\Windows\ring1.wav", sounds);
				Assert.Contains(@"\Windows\alert1.wav", sounds);
				Assert.Contains("tone.mp3", web.Send("GET", "/ringtone_sets", null));

				string id = IdOf(sounds, "<sound-type>ring</sound-type>");
				web.Send("PUT", "/sounds/" + id, @"<sound><file>\Windows\tone.mp3</file></sound>");
				Assert.True(Wait.Until(() => (string)Registry.GetValue(Sounds + "RingTone0", "Sound", null) == @"\Windows\tone.mp3"), "pushed sound not set");

				byte[] wav = { 82, 73, 70, 70, 38, 0, 0, 0, 87, 65, 86, 69, 102, 109, 116, 32, 16, 0, 0, 0, 1, 0, 1, 0, 64, 31, 0, 0, 64, 31, 0, 0, 1, 0, 8, 0, 100, 97, 116, 97, 2, 0, 0, 0, 128, 128 };
				System.IO.File.WriteAllBytes("ring.wav", wav);
				Sound sound = (Sound)State.GetModuleObject(State.keySound);
				Hashtable play = new Hashtable();
				play[Module.keyFile] = "ring.wav";
				// Play is Ok for a file that exists and not Ok for one that does not.
				Assert.True(sound.play(play).Ok);
				play[Module.keyFile] = "gone.wav";
				Assert.False(sound.play(play).Ok);
			}
		}

		[Fact]
		public void ThemesAndFileSetsSyncAndWallpaperIsSet()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Registry.SetValue(Home, "Scheme", @"\Windows\stwater.tsk");
				Registry.SetValue(Home, "ColorScheme", @"\Windows\blue.tsk");
				Registry.SetValue(Home, "Timeout", "30");
				Phone.SignIn(server, State.keyTheme);
				Directory.CreateDirectory(@"\My Documents");
				System.IO.File.WriteAllText(Path.Combine(@"\My Documents", "beach.jpg"), "");
				Phone.Sync();
				Web web = new Web(server);
				string themes = web.Send("GET", "/themes", null);
				Assert.Contains(@"\Windows\stwater.tsk", themes);
				Assert.Contains(@"\Windows\blue.tsk", themes);
				Assert.Contains("beach.jpg", web.Send("GET", "/wallpaper_sets", null));
				// IdOf picks the record of the layout theme from the list.
				web.Send("PUT", "/themes/" + IdOf(themes, "<theme-type>layout</theme-type>"), @"<theme><file>\Windows\dusk.tsk</file></theme>");
				Assert.True(Wait.Until(() => (string)Registry.GetValue(Home, "Scheme", null) == @"\Windows\dusk.tsk"), "pushed theme not set");

				// A package is given straight to Command.Process, without going through the
				// server.
				Command.Process("<package><module>theme</module><method>set</method><parameters><parameter><wallpaper>\\My Documents\\beach.jpg</wallpaper></parameter></parameters></package>");
				Assert.Equal(@"\My Documents\beach.jpg", Registry.GetValue(Home, "BgImage", null));
			}
		}

		[Fact]
		public void PushedAlarmIsProvisionedAndReported()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keyAlarm);
				// Written after sign-in, so the device has 06:00 before the push. The last assert
				// checks that this old time never reaches the server.
				System.IO.File.WriteAllText("provisioning.txt", "clock\tAlarmOn\t1\nclock\tAlarmTime\t06:00:00\n");
				Assert.True(Wait.Until(() => Command.Connected()), "push channel not connected");
				new Web(server).Send("POST", "/alarms", "<alarm><enabled>true</enabled><time>19:30:00</time></alarm>");
				Assert.True(Wait.Until(() => System.IO.File.ReadAllText("provisioning.txt").Contains("AlarmTime\t19:30:00")), "alarm not provisioned");
				Alarm alarm = (Alarm)State.GetModuleObject(State.keyAlarm);
				Hashtable reported = alarm.get(null);
				Assert.Equal(Module.valueTrue, reported["enabled"]);
				Assert.Equal("19:30:00", reported["time"]);
				// Two POSTs: the test's own, and the device's report of the alarm it set.
				Assert.True(Wait.Until(() => Count(server, "POST /alarms") == 2), "alarm not reported");
				Assert.DoesNotContain("06:00:00", new Web(server).Send("GET", "/alarms", null));
			}
		}

		[Fact]
		public void PushedEmailAccountIsProvisioned()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keyEmail);
				Assert.True(Wait.Until(() => Command.Connected()), "push channel not connected");
				new Web(server).Send("POST", "/emails", "<email><service-name>Work</service-name><service-type>IMAP4</service-type><in-server>imap.example.com</in-server>"
					+ "<out-server>smtp.example.com</out-server><name>Alice</name><authentication-name>alice@example.com</authentication-name><authentication-password>pw2</authentication-password></email>");
				Assert.True(Wait.Until(() => System.IO.File.Exists("provisioning.txt") && System.IO.File.ReadAllText("provisioning.txt").Contains("INSERVER\timap.example.com")), "e-mail not provisioned");
				Assert.Contains("EMAIL2\t", System.IO.File.ReadAllText("provisioning.txt"));
			}
		}

		[Fact]
		public void CallsMessagesAndBookmarksAreSentOnce()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keyCall, State.keyMessage, State.keyBookmark);
				System.IO.File.WriteAllText("calllog.txt", "1700000000\t1700000060\tincoming\t5551111\tAnn\n1700000100\t1700000160\toutgoing\t5552222\tBob\n");
				System.IO.File.WriteAllText("sms.txt", "Inbox\t1700000200\t5551111\tHello there\nSentItems\t1700000300\t5552222\tSee you\n");
				Directory.CreateDirectory(@"\Windows\Favorites");
				System.IO.File.WriteAllText(Path.Combine(@"\Windows\Favorites", "News.url"), "[InternetShortcut]\nURL=http://news.example.com/\n");
				System.IO.File.WriteAllText(Path.Combine(@"\Windows\Favorites", "Mail.url"), "[InternetShortcut]\nURL=http://mail.example.com/\n");
				Phone.Sync();
				Web web = new Web(server);
				Assert.Contains("<phone-number>5552222</phone-number>", web.Send("GET", "/calls", null));
				Assert.Contains("See you", web.Send("GET", "/messages", null));
				Assert.Contains("http://mail.example.com/", web.Send("GET", "/bookmarks", null));

				// A second sync with nothing changed must add no POST or PUT.
				int sent = Count(server, "POST /") + Count(server, "PUT /");
				Phone.Sync();
				Assert.Equal(sent, Count(server, "POST /") + Count(server, "PUT /"));
			}
		}

		static int Count(TestServer server, string text)
		{
			// The server writes Log while requests arrive, so it is read under its lock.
			lock (server.Log) return System.Text.RegularExpressions.Regex.Matches(server.Log.ToString(), System.Text.RegularExpressions.Regex.Escape(text)).Count;
		}

		/// <summary>The id of the record in the list that holds the text.</summary>
		static string IdOf(string list, string text)
		{
			// The last <id> before the text is that record's own id, e.g.
			// "<id>4</id><name>Bob</name>" gives "4". This works only when the id comes before the
			// text within a record.
			int i = list.LastIndexOf("<id>", list.IndexOf(text)) + 4;
			return list.Substring(i, list.IndexOf('<', i) - i);
		}
	}
}
