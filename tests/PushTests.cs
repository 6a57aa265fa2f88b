using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlvoVik;
using Action = AlvoVik.Action;
using Xunit;

namespace Tests
{
	/// <summary>The library as the program joins it, on a fresh device folder, signed in as alice:pw.</summary>
	static class Phone
	{
		public static void SignIn(TestServer server, params string[] modules)
		{
			// A fresh folder per sign-in, so no local data carries over between tests.
			string folder = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
			// Initialize runs once per process; the flags below are reset on every sign-in.
			if (!State.initialized)
				State.Initialize(new Hashtable());
			State.syncing = false;
			State.reconciled = false;
			State.ResyncStatus = State.ResyncState.Ok;
			Hashtable options = new Hashtable();
			options[Configuration.keyDataTransfer] = Configuration.valueDataTransferAutomatic;
			Configuration.Configure(options);
			// The modules are switched on only in the second Configure call after Authenticate;
			// the table is reused, so that call also keeps the data-transfer setting.
			foreach (string module in modules)
				options[module] = State.valueOn;
			Action.SetDevServer(server.Url);
			State.SetLogin("alice");
			State.SetEncryptedPassword(State.EncryptPassword("pw"));
			State.Authenticated = false;
			Action.Authenticate(false);
			Configuration.Configure(options);
		}

		/// <summary>A full sync, as Sync Now runs it, then waits until the queued changes went out.</summary>
		public static void Sync()
		{
			State.Reconcile(false, true);
			// Up to 30 seconds for the outgoing queue to empty.
			Assert.True(Wait.Until(() => State.QueueLength == 0, 30), "queue not sent");
		}
	}

	/// <summary>A second session of the same user, as another device or the web site would make changes.</summary>
	class Web
	{
		readonly TestServer server;
		readonly string session;

		public Web(TestServer server)
		{
			this.server = server;
			// session is still null here, so this request is sent without a session suffix.
			string answer = Send("POST", "/sessions", "<session><login>alice</login><password>pw</password><device_guid>web</device_guid></session>");
			// 12 is the length of "<session-id>"; the id is taken as 32 characters.
			session = answer.Substring(answer.IndexOf("<session-id>") + 12, 32);
		}

		public string Send(string verb, string path, string body)
		{
			using (WebClient web = new WebClient())
			{
				web.Headers["Content-Type"] = "application/xml";
				// Paths are given without an extension; ".xml" and the session are appended to
				// every request after the first.
				string url = server.Url + path + (session == null ? "" : ".xml?_session_id=" + session);
				return verb == "GET" ? web.DownloadString(url) : web.UploadString(url, verb, body);
			}
		}
	}

	/// <summary>J25: the push channel and Command.Process.</summary>
	public class PushTests : IDisposable
	{
		/// <summary>Drops the push link before the test's server goes, so the channel does not back off.</summary>
		public void Dispose()
		{
			Command.Disconnect();
		}

		[Fact]
		public void ChangeFromSecondSessionArrivesOverPush()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server, State.keySpeedDial);
				Assert.True(Wait.Until(() => Command.Connected()), "push channel not connected");
				Web web = new Web(server);
				web.Send("POST", "/speeddials", "<speeddial><key>4</key><name>Ann</name><number>5551234</number></speeddial>");
				web.Send("POST", "/speeddials", "<speeddial><key>6</key><name>Bob</name><number>5559876</number></speeddial>");
				Speeddial speeddial = (Speeddial)State.GetModuleObject(State.keySpeedDial);
				// The second record is awaited first; the first must then already be applied.
				Assert.True(Wait.Until(() => speeddial.Get(6)["number"].ToString() == "5559876"), "push not applied");
				Assert.Equal("Ann", speeddial.Get(4)["name"]);
				// The device must report the pushed record back with its key as unique-id.
				Assert.True(Wait.Until(() => web.Send("GET", "/speeddials", null).Contains("<unique-id>6</unique-id>")), "not reported back");
			}
		}

		[Fact]
		public void PushedAlertIsKeptAndSignalled()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server);
				Alert alert = (Alert)State.GetModuleObject(State.keyAlert);
				while (alert.Count() > 0) alert.get(null);
				// Reset so an earlier alert's signal cannot satisfy the wait below.
				Signal.newAlert.Reset();
				Assert.True(Wait.Until(() => Command.Connected()), "push channel not connected");
				Web web = new Web(server);
				web.Send("POST", "/alerts", "<alert><title>Storm</title></alert>");
				web.Send("POST", "/alerts", "<alert><title>Sun</title></alert>");
				Assert.True(Signal.newAlert.WaitOne(20000), "alert not signalled");
				Assert.True(Wait.Until(() => alert.Count() == 2));
				// The first alert posted is returned first.
				Assert.Equal("Storm", alert.get(null)["title"]);
			}
		}

		/// <summary>Packages that arrive together in one read are each dispatched, whatever their module.</summary>
		[Fact]
		public void SeveralPackagesInOneReadAreAllDispatched()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server);
				Alert alert = (Alert)State.GetModuleObject(State.keyAlert);
				while (alert.Count() > 0) alert.get(null);
				// Set to true so that false afterwards proves the second package was handled.
				Configuration.deviceLogfile = true;
				// A leading ack, two packages and a trailing NUL come in one string; two
				// parameters in one package make two alerts.
				Command.Process("<ack/><package><module>alert</module><method>created</method><parameters><parameter><title>A</title></parameter><parameter><title>B</title></parameter></parameters></package>"
					+ "<package><module>logger</module><method>configure</method><parameters><parameter><device-log-file>false</device-log-file></parameter></parameters></package>\0");
				Assert.Equal(2, alert.Count());
				Assert.False(Configuration.deviceLogfile);
			}
		}

		/// <summary>The connection string comes first; a heartbeat answered with an ack keeps the same link.</summary>
		[Fact]
		public void AckedHeartbeatKeepsTheLink()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				Phone.SignIn(server);
				TcpListener push = new TcpListener(IPAddress.Loopback, 0);
				push.Start();
				try
				{
					Command.Disconnect();
					// Port 0 gives a free port; the program is pointed at it.
					Configuration.PushPort = ((IPEndPoint)push.LocalEndpoint).Port;
					// A one-second heartbeat brings the next alive message quickly.
					Command.HeartbeatInterval = 1000;
					Command.Update();
					System.Threading.Tasks.Task<TcpClient> accept = push.AcceptTcpClientAsync();
					Assert.True(accept.Wait(30000), "no connection");
					using (TcpClient client = accept.Result)
					{
						client.ReceiveTimeout = 30000;
						NetworkStream stream = client.GetStream();
						// 10 is the length of "\n<alive/>\n" after the session id.
						Assert.Equal(Action.sessionId + "\n<alive/>\n", Read(stream, Action.sessionId.Length + 10));
						stream.Write(Encoding.ASCII.GetBytes("<ack/>"), 0, 6);
						Assert.Equal("<alive/>\n", Read(stream, 9));
						// The ack must keep the link: no second connection is waiting.
						Assert.False(push.Pending());
					}
				}
				finally
				{
					Command.Disconnect();
					// Restores the interval, 290000 ms, for later tests.
					Command.HeartbeatInterval = 5 * 60 * 1000 - 10000;
					push.Stop();
				}
			}
		}

		static string Read(NetworkStream stream, int length)
		{
			byte[] b = new byte[length];
			int n = 0;
			while (n < length)
			{
				// A read may return fewer bytes, so it loops; at end of stream the shorter text is
				// returned.
				int r = stream.Read(b, n, length - n);
				if (r == 0) break;
				n += r;
			}
			return Encoding.ASCII.GetString(b, 0, n);
		}
	}
}
