// Stand-in for the program's sync server: an HttpListener answering the
// REST calls of AlvoVik (Rest.cs, Action.cs) and a TcpListener for the push channel
// (NotificationThread.cs). Users come from the command line; sessions, records and uploaded files
// are kept in memory for the life of the process.
// Usage: mono Server.exe <http-port> <push-port> login:password [login:password ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Server
{
    class User
    {
        public string Password, Guid = System.Guid.NewGuid().ToString("N");
        public HashSet<string> DeviceGuids = new HashSet<string>();
        Dictionary<string, List<XmlElement>> modules = new Dictionary<string, List<XmlElement>>();

        /// <summary>The records of one module, keyed by its URL name ("contacts", "media", "contacts/media").</summary>
        public List<XmlElement> Records(string module)
        {
            List<XmlElement> list;
            if (!modules.TryGetValue(module, out list)) modules[module] = list = new List<XmlElement>();
            return list;
        }
    }

    class Session { public string Id, PendingGuid; public User User; }

    class Upload { public User User; public byte[] Data; public string Type; }

    class Push
    {
        public Session Session;
        public NetworkStream Stream;

        /// <summary>One write per message; the pause keeps the next write out of the client's same read.</summary>
        public void Send(string text)
        {
            lock (this)
            {
                byte[] b = Encoding.ASCII.GetBytes(text);
                Stream.Write(b, 0, b.Length);
                Thread.Sleep(50);
            }
        }
    }

    static class Program
    {
        static readonly object Lock = new object();
        static readonly XmlDocument Store = new XmlDocument();
        static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        static readonly Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        static readonly List<Push> Pushes = new List<Push>();
        static int nextId = 1;
        static string host;
        static int pushPort;

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Server.exe <http-port> <push-port> login:password [login:password ...]");
                return 1;
            }
            host = "127.0.0.1:" + int.Parse(args[0]);
            pushPort = int.Parse(args[1]);
            foreach (string a in args.Skip(2))
                Users[a.Substring(0, a.IndexOf(':'))] = new User { Password = a.Substring(a.IndexOf(':') + 1) };

            TcpListener tcp = new TcpListener(IPAddress.Loopback, pushPort);
            tcp.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = tcp.AcceptTcpClient();
                    new Thread(() => ServePush(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();

            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://" + host + "/");
            http.Start();
            Console.WriteLine("Server on http://" + host + "/, push port " + pushPort);
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                try
                {
                    lock (Lock) Handle(ctx);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    try { Answer(ctx, 500, "Internal Server Error", Error(e.Message)); } catch { }
                }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest q = ctx.Request;
            string path = q.Url.AbsolutePath.Trim('/');
            if (path.EndsWith(".xml")) path = path.Substring(0, path.Length - 4);
            Console.WriteLine(q.HttpMethod + " /" + path);
            // A file "unavailable" in the working directory makes the server answer as one that is down.
            if (File.Exists("unavailable")) { Answer(ctx, 503, "Service Unavailable", Error("unavailable")); return; }
            string[] seg = path.Split('/');
            if (q.HttpMethod == "GET" && seg.Length == 3 && seg[0] == "media" && path.EndsWith(".jpg")) { ServeFile(ctx, seg[1], seg[2]); return; }
            if (path == "sessions" && q.HttpMethod == "POST") { SignIn(ctx, Read(q)); return; }

            Session s;
            if (!Sessions.TryGetValue(q.QueryString["_session_id"] ?? "", out s)) { Answer(ctx, 401, "Unauthorized", Error("no such session")); return; }
            if (seg.Length == 3 && seg[0] == "sync" && seg[1] == "resync" && q.HttpMethod == "POST") { Resync(ctx, s, seg[2]); return; }

            bool batch = seg[seg.Length - 1] == "batch";
            if (batch) Array.Resize(ref seg, seg.Length - 1);
            // "as/<id>/b" names module "as/b" under the record <id> of "as".
            string module = seg.Length == 3 ? seg[0] + "/" + seg[2] : seg[0];
            string token = seg.Length > 1 ? seg[1] : null;
            List<XmlElement> records = s.User.Records(module);

            if (q.HttpMethod == "GET")
            {
                if (token != null)
                {
                    XmlElement r = Find(records, token, false);
                    if (r == null) NotFound(ctx); else Answer(ctx, 200, "OK", Xml(r));
                    return;
                }
                IEnumerable<XmlElement> found = records.Where(r => In(r, "id", q.QueryString["ids"])
                    && In(r, "unique-id", q.QueryString["unique-ids"] ?? q.QueryString["unique_ids"]));
                Answer(ctx, 200, "OK", List(seg[0], found, q.QueryString["fields"]));
            }
            else if (q.HttpMethod == "POST" && (q.ContentType ?? "").StartsWith("multipart/form-data"))
            {
                SaveUpload(ctx, s, module, seg[0], seg.Length == 3 ? token : null);
            }
            else if (q.HttpMethod == "POST")
            {
                List<XmlElement> made = new List<XmlElement>();
                foreach (XmlElement item in Items(q, batch))
                {
                    XmlElement r = Store.CreateElement(item.Name);
                    Set(r, "id", (nextId++).ToString());
                    Merge(r, item);
                    records.Add(r);
                    made.Add(r);
                }
                Notify(s, made, "created");
                if (made.Count == 0) { Answer(ctx, 422, "Unprocessable Entity", Error("no record")); return; }
                ctx.Response.Headers["Location"] = "http://" + host + "/" + module + "/" + Field(made[0], "id");
                Answer(ctx, 201, "Created", batch ? List(seg[0], made, null) : Xml(made[0]));
            }
            else if (q.HttpMethod == "PUT" || q.HttpMethod == "DELETE")
            {
                bool destroy = q.HttpMethod == "DELETE";
                List<XmlElement> items = Items(q, batch);
                if (items.Count == 0) items.Add(null);
                List<XmlElement> done = new List<XmlElement>();
                foreach (XmlElement item in items)
                {
                    XmlElement r = Target(records, item, batch ? null : token, destroy);
                    if (r == null) continue;
                    if (destroy) records.Remove(r);
                    else if (item != null) Merge(r, item);
                    done.Add(r);
                }
                Notify(s, done, destroy ? "destroyed" : "updated");
                if (done.Count == 0) NotFound(ctx); else Answer(ctx, 200, "OK", "");
            }
            else Answer(ctx, 405, "Method Not Allowed", Error(q.HttpMethod));
        }

        static void SignIn(HttpListenerContext ctx, string body)
        {
            XmlDocument d = new XmlDocument();
            d.LoadXml(body);
            XmlElement e = d.DocumentElement;
            User u;
            if (Field(e, "login") == null || !Users.TryGetValue(Field(e, "login"), out u) || u.Password != Field(e, "password"))
            {
                Answer(ctx, 401, "Unauthorized", Error("Your username or password is incorrect."));
                return;
            }
            Session s = new Session { Id = Guid.NewGuid().ToString("N"), User = u };
            Sessions[s.Id] = s;
            string guid = Field(e, "device_guid") ?? Guid.NewGuid().ToString("N");
            string reply = "<session-id>" + s.Id + "</session-id><push-host>127.0.0.1</push-host><push-port>" + pushPort
                + "</push-port><user-guid>" + u.Guid + "</user-guid><device-guid>" + Esc(guid) + "</device-guid>";
            int contacts = u.Records("contacts").Count;
            // An account holding contacts, signed into from a device it does not know: the resync conflict.
            if (!u.DeviceGuids.Contains(guid) && contacts > 0)
            {
                s.PendingGuid = guid;
                Answer(ctx, 422, "Unprocessable Entity", "<session>" + reply + "<previously-synced><contacts>" + contacts
                    + "</contacts></previously-synced></session>");
                return;
            }
            u.DeviceGuids.Add(guid);
            Answer(ctx, 200, "OK", "<session>" + reply + "</session>");
        }

        /// <summary>POST sync/resync/device drops the account's contacts (the device's win), /server keeps
        /// them; either way the device guid of the conflicted sign-in becomes known.</summary>
        static void Resync(HttpListenerContext ctx, Session s, string keep)
        {
            if (keep != "device" && keep != "server") { NotFound(ctx); return; }
            if (keep == "device")
            {
                s.User.Records("contacts").Clear();
                s.User.Records("contacts/media").Clear();
            }
            if (s.PendingGuid != null) s.User.DeviceGuids.Add(s.PendingGuid);
            s.PendingGuid = null;
            Answer(ctx, 200, "OK", "");
        }

        /// <summary>A multipart media create: fields media[key], the file in media[file]. Under a parent
        /// record (contacts/&lt;uid&gt;/media) the file becomes that record's picture, "src".</summary>
        static void SaveUpload(HttpListenerContext ctx, Session s, string module, string parentModule, string parentToken)
        {
            XmlElement parent = null;
            if (parentToken != null && (parent = Find(s.User.Records(parentModule), parentToken, true)) == null) { NotFound(ctx); return; }
            Encoding latin = Encoding.GetEncoding(28591);
            string body;
            using (MemoryStream m = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(m);
                body = latin.GetString(m.ToArray());
            }
            string boundary = "--" + Between(ctx.Request.ContentType + ";", "boundary=", ";").Trim('"');
            XmlElement r = Store.CreateElement("media");
            Set(r, "id", (nextId++).ToString());
            Upload file = null;
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int h = part.IndexOf("\r\n\r\n");
                if (h < 0) continue;
                string head = part.Substring(0, h) + "\r\n", value = part.Substring(h + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                string name = Between(head, "name=\"", "\"");
                if (name.Contains("[")) name = Between(name, "[", "]");
                if (head.Contains("filename=")) file = new Upload { User = s.User, Data = latin.GetBytes(value), Type = Between(head, "Content-Type: ", "\r\n") };
                else if (name != "id") Set(r, name.Replace('_', '-'), Encoding.UTF8.GetString(latin.GetBytes(value)));
            }
            if (file == null) { Answer(ctx, 422, "Unprocessable Entity", Error("no file")); return; }
            string guid = Guid.NewGuid().ToString("N");
            Uploads[guid] = file;
            Set(r, "guid", guid);
            Set(r, "bucket", host);
            Set(r, "seconds", Field(r, "timestamp") ?? ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
            Set(r, "type", file.Type.StartsWith("video") ? "video" : "photo");
            if (r["title"] == null) Set(r, "title", Field(r, "name") ?? "");
            if (r["private"] == null) Set(r, "private", "false");
            if (r["rotation"] == null) Set(r, "rotation", "0");
            Set(r, "modified-at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            s.User.Records(module).Add(r);
            if (parent != null)
            {
                Set(parent, "src", "http://" + host + "/media/" + s.User.Guid + "/" + guid + "-medium.jpg");
                Notify(s, new List<XmlElement> { parent }, "updated");
            }
            else Notify(s, new List<XmlElement> { r }, "created");
            ctx.Response.Headers["Location"] = "http://" + host + "/" + module + "/" + Field(r, "id");
            Answer(ctx, 201, "Created", Xml(r));
        }

        /// <summary>GET /media/&lt;user-guid&gt;/&lt;guid&gt;-medium.jpg is the upload as stored, -thumb.jpg a scaled copy.</summary>
        static void ServeFile(HttpListenerContext ctx, string userGuid, string file)
        {
            int dash = file.LastIndexOf('-');
            Upload u;
            if (dash < 0 || !Uploads.TryGetValue(file.Substring(0, dash), out u) || u.User.Guid != userGuid) { NotFound(ctx); return; }
            string size = file.Substring(dash + 1);
            if (size == "medium.jpg") Answer(ctx, 200, "OK", null, u.Data, u.Type == "" ? "image/jpeg" : u.Type);
            else if (size == "thumb.jpg") Answer(ctx, 200, "OK", null, Thumb(u.Data), "image/jpeg");
            else NotFound(ctx);
        }

        static byte[] Thumb(byte[] data)
        {
            using (Image img = Image.FromStream(new MemoryStream(data)))
            {
                float f = Math.Min(1f, 120f / Math.Max(img.Width, img.Height));
                using (Bitmap b = new Bitmap(img, Math.Max(1, (int)(img.Width * f)), Math.Max(1, (int)(img.Height * f))))
                using (MemoryStream m = new MemoryStream())
                {
                    b.Save(m, ImageFormat.Jpeg);
                    return m.ToArray();
                }
            }
        }

        /// <summary>Pushes the records one request changed to the user's other connected sessions: one
        /// package (several &lt;parameter&gt;, under 8192 bytes) per write.</summary>
        static void Notify(Session from, List<XmlElement> changed, string method)
        {
            string head = "<package><module>" + (changed.Count > 0 ? changed[0].Name : "") + "</module><method>" + method + "</method><parameters>";
            string tail = "</parameters></package>", parameters = "";
            List<string> packages = new List<string>();
            foreach (XmlElement r in changed)
            {
                string one = "<parameter>" + Fields(r, null) + "</parameter>";
                if (head.Length + parameters.Length + one.Length + tail.Length >= 8192 && parameters != "") { packages.Add(head + parameters + tail); parameters = ""; }
                if (head.Length + one.Length + tail.Length >= 8192) Console.WriteLine("push skipped, record over 8192 bytes: " + r.Name + " " + Field(r, "id"));
                else parameters += one;
            }
            if (parameters != "") packages.Add(head + parameters + tail);
            foreach (Push p in Pushes.Where(p => p.Session.User == from.User && p.Session != from).ToList())
            {
                try { foreach (string package in packages) p.Send(package); } catch (Exception e) { Console.WriteLine("push: " + e.Message); }
            }
        }

        /// <summary>The client first sends its connection string, which holds the session id, then
        /// "&lt;alive/&gt;" heartbeats, each answered with "&lt;ack/&gt;".</summary>
        static void ServePush(TcpClient c)
        {
            c.NoDelay = true;
            Push p = new Push { Stream = c.GetStream() };
            string text = "";
            byte[] b = new byte[8192];
            try
            {
                int n;
                while ((n = p.Stream.Read(b, 0, b.Length)) > 0)
                {
                    text += Encoding.ASCII.GetString(b, 0, n);
                    if (p.Session == null)
                        lock (Lock)
                        {
                            p.Session = Sessions.Values.FirstOrDefault(s => text.Contains(s.Id));
                            if (p.Session != null) Pushes.Add(p);
                        }
                    int i;
                    while ((i = text.IndexOf("<alive/>")) >= 0)
                    {
                        text = text.Substring(i + 8);
                        p.Send("<ack/>");
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (Lock) Pushes.Remove(p);
                c.Close();
            }
        }

        /// <summary>The record an update or delete names: by the id or unique-id it carries, else by the
        /// path's number (a delete carries the device's unique-id there, so that is tried first).</summary>
        static XmlElement Target(List<XmlElement> records, XmlElement item, string token, bool uidFirst)
        {
            if (Field(item, "id") != null) return Find(records, "id", Field(item, "id"));
            if (Field(item, "unique-id") != null) return Find(records, "unique-id", Field(item, "unique-id"));
            return token == null ? null : Find(records, token, uidFirst);
        }

        static XmlElement Find(List<XmlElement> records, string token, bool uidFirst)
        {
            return uidFirst ? Find(records, "unique-id", token) ?? Find(records, "id", token)
                : Find(records, "id", token) ?? Find(records, "unique-id", token);
        }

        static XmlElement Find(List<XmlElement> records, string field, string value)
        {
            return records.FirstOrDefault(r => Field(r, field) == value);
        }

        static bool In(XmlElement r, string field, string list)
        {
            return list == null || list.Split(',').Contains(Field(r, field));
        }

        /// <summary>Replaces the record's fields by those the item carries (all elements of a repeated name).</summary>
        static void Merge(XmlElement r, XmlElement item)
        {
            List<XmlElement> kids = item.ChildNodes.OfType<XmlElement>().Where(k => k.Name != "id").ToList();
            HashSet<string> names = new HashSet<string>(kids.Select(k => k.Name));
            foreach (XmlElement old in r.ChildNodes.OfType<XmlElement>().Where(o => names.Contains(o.Name)).ToList()) r.RemoveChild(old);
            foreach (XmlElement k in kids) r.AppendChild(Store.ImportNode(k, true));
        }

        static void Set(XmlElement r, string name, string value)
        {
            (r[name] ?? (XmlElement)r.AppendChild(Store.CreateElement(name))).InnerText = value;
        }

        static string Field(XmlElement r, string name)
        {
            return r == null || r[name] == null ? null : r[name].InnerText;
        }

        static List<XmlElement> Items(HttpListenerRequest q, bool batch)
        {
            string body = Read(q).Trim();
            if (body.Length == 0) return new List<XmlElement>();
            XmlDocument d = new XmlDocument();
            d.LoadXml(body);
            return batch ? d.DocumentElement.ChildNodes.OfType<XmlElement>().ToList() : new List<XmlElement> { d.DocumentElement };
        }

        static string Read(HttpListenerRequest q)
        {
            using (StreamReader r = new StreamReader(q.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>A list as the client parses it: &lt;plural&gt;&lt;singular&gt;…&lt;/singular&gt;…&lt;/plural&gt;; with
        /// fields= only those fields (and id) of each record.</summary>
        static string List(string root, IEnumerable<XmlElement> records, string fields)
        {
            HashSet<string> keep = fields == null ? null : new HashSet<string>(fields.Replace('_', '-').Split(',')) { "id" };
            StringBuilder sb = new StringBuilder();
            foreach (XmlElement r in records) sb.Append("<" + r.Name + ">" + Fields(r, keep) + "</" + r.Name + ">");
            return sb.Length == 0 ? "<" + root + "/>" : "<" + root + ">" + sb + "</" + root + ">";
        }

        static string Xml(XmlElement r)
        {
            return "<" + r.Name + ">" + Fields(r, null) + "</" + r.Name + ">";
        }

        /// <summary>The inside of an element as plain elements and escaped ASCII text (no CDATA, no attributes).</summary>
        static string Fields(XmlElement e, HashSet<string> keep)
        {
            List<XmlElement> kids = e.ChildNodes.OfType<XmlElement>().ToList();
            if (kids.Count == 0) return Esc(e.InnerText);
            StringBuilder sb = new StringBuilder();
            foreach (XmlElement k in kids)
                if (keep == null || keep.Contains(k.Name.Replace('_', '-'))) sb.Append("<" + k.Name + ">" + Fields(k, null) + "</" + k.Name + ">");
            return sb.ToString();
        }

        static string Esc(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '&') sb.Append("&amp;");
                else if (c < 128) sb.Append(c);
                else if (char.IsSurrogatePair(s, i)) sb.Append("&#" + char.ConvertToUtf32(s, i++) + ";");
                else sb.Append("&#" + (int)c + ";");
            }
            return sb.ToString();
        }

        static string Between(string s, string a, string b)
        {
            int i = s.IndexOf(a);
            if (i < 0) return "";
            i += a.Length;
            int j = s.IndexOf(b, i);
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

        static string Error(string text)
        {
            return "<errors><error>" + Esc(text) + "</error></errors>";
        }

        static void NotFound(HttpListenerContext ctx)
        {
            Answer(ctx, 404, "Not Found", Error("not found"));
        }

        /// <summary>Every answer carries "Status: &lt;code&gt; &lt;text&gt;", which the client reads on errors.</summary>
        static void Answer(HttpListenerContext ctx, int code, string text, string body, byte[] data = null, string type = "application/xml")
        {
            HttpListenerResponse r = ctx.Response;
            r.StatusCode = code;
            r.StatusDescription = text;
            r.Headers["Status"] = code + " " + text;
            r.ContentType = type;
            byte[] b = data ?? Encoding.UTF8.GetBytes(body);
            r.ContentLength64 = b.Length;
            r.OutputStream.Write(b, 0, b.Length);
            r.Close();
        }
    }
}
