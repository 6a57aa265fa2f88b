// Test support: the server stand-in as its own process, a clean device, and the program's UI thread.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>The server stand-in, started with mono on free local ports in a folder of its own.</summary>
	public sealed class TestServer : IDisposable
	{
		readonly Process process;
		public readonly string Url, Folder;
		public readonly int PushPort;

		public TestServer(params string[] users)
		{
			Folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			int port = FreePort();
			PushPort = FreePort();
			Url = "http://127.0.0.1:" + port;
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe");
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " " + PushPort + " " + string.Join(" ", users));
			info.WorkingDirectory = Folder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			process = Process.Start(info);
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			for (int i = 0; i < 100 && !Log.ToString().Contains("Server on"); i++)
				Thread.Sleep(100);
		}

		/// <summary>Everything the server printed: one line a request.</summary>
		public readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();

		public bool Saw(string line)
		{
			lock (Log) return Log.ToString().Contains(line);
		}

		/// <summary>A GET on the server as a second client would do it, signed in as login.</summary>
		public string Get(string path, string login, string password)
		{
			using (WebClient web = new WebClient())
			{
				web.Headers["Content-Type"] = "application/xml";
				string answer = web.UploadString(Url + "/sessions", "<session><login>" + login + "</login><password>" + password + "</password><device_guid>" + Guid.NewGuid().ToString("N") + "</device_guid></session>");
				string id = answer.Substring(answer.IndexOf("<session-id>") + 12);
				id = id.Substring(0, id.IndexOf('<'));
				return web.DownloadString(Url + "/" + path + (path.Contains("?") ? "&" : "?") + "_session_id=" + id);
			}
		}

		/// <summary>Also drops the push link, so its backoff does not hold up the next test's sign-in.</summary>
		public void Dispose()
		{
			AlvoVik.Command.Disconnect();
			try { process.Kill(); } catch { }
		}

		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}

	public static class Wait
	{
		/// <summary>Polls until the condition holds; false after the timeout.</summary>
		public static bool Until(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (DateTime.Now < end)
			{
				try { if (condition()) return true; } catch { }
				Thread.Sleep(100);
			}
			return false;
		}

		/// <summary>The first open form of type T, once one is shown.</summary>
		public static T ForForm<T>(int seconds = 20) where T : Form
		{
			T found = null;
			Until(() => (found = Open<T>()) != null, seconds);
			Assert.True(found != null, typeof(T).Name + " was not shown");
			return found;
		}

		public static T Open<T>() where T : Form
		{
			foreach (Form f in Application.OpenForms)
				if (f is T && f.Visible) return (T)f;
			return null;
		}

		/// <summary>Runs code on the form's UI thread, as a user's action would.</summary>
		public static void OnUi(Control control, System.Action action)
		{
			control.Invoke(action);
		}
	}
}
