// Stand-in for Microsoft.WindowsMobile.PocketOutlook: the device's contact store. Every session of
// every program shares the file "pim.xml" in the working directory:
// <pim next-id="n"><property name="custom"/>...<contact id="i"><p n="FirstName">Ann</p>
// <p n="Birthday" date="1">2001-02-03T00:00:00</p>...<picture>base64</picture></contact>...</pim>
// A write locks the file, re-reads it, changes it and writes it back. While a session is open the
// file is checked every half second; each contact another program created, changed or deleted is
// posted as PIM_ITEM_CREATED/CHANGED/DELETED_REMOTE (wParam = item id) through ApplicationEx.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using OpenNETCF.Windows.Forms;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	/// <summary>The fields every contact has.</summary>
	public enum ContactProperty
	{
		/// <summary>
		/// Only these fields exist in this stub, so Contains and the indexer reject names such as
		/// Spouse or AssistantName, which the real ContactProperty enum defines.
		/// </summary>
		Anniversary, Birthday, Body, Business2TelephoneNumber, BusinessAddressCity, BusinessAddressCountry,
		BusinessAddressPostalCode, BusinessAddressState, BusinessAddressStreet, BusinessFaxNumber,
		BusinessTelephoneNumber, CompanyName, Department, Email1Address, Email2Address, Email3Address, FileAs,
		FirstName, Home2TelephoneNumber, HomeAddressCity, HomeAddressCountry, HomeAddressPostalCode,
		HomeAddressState, HomeAddressStreet, HomeFaxNumber, HomeTelephoneNumber, JobTitle, LastName, MiddleName,
		MobileTelephoneNumber, NickName, PagerNumber, Suffix, Title, WebPage
	}

	public class ItemId
	{
		internal readonly int Value;

		public ItemId(int id)
		{
			Value = id;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public partial class OutlookSession : IDisposable
	{
		private bool open = true;

		public OutlookSession()
		{
			Contacts = new ContactFolder();
			PimStore.Watch(1);
		}

		public ContactFolder Contacts { get; private set; }

		public void Dispose()
		{
			if (open)
				PimStore.Watch(-1);
			open = false;
		}
	}

	public class ContactFolder
	{
		private readonly ContactCollection items = new ContactCollection();

		public ContactCollection Items
		{
			get { return items; }
		}
	}

	public class ContactCollection
	{
		public int Count
		{
			get { return PimStore.Read(root => root.Elements("contact").Count()); }
		}

		public Contact this[int index]
		{
			get { return new Contact(new ItemId(PimStore.Read(root => (int)root.Elements("contact").ElementAt(index).Attribute("id")))); }
		}

		/// <summary>Saves the new contact into the store; it gets its ItemId.</summary>
		public void Add(Contact contact)
		{
			contact.Update();
		}

		/// <summary>A new contact of this folder, saved by its first Update.</summary>
		public Contact AddNew()
		{
			return new Contact();
		}

		public void Clear()
		{
			PimStore.Change(root => { root.Elements("contact").Remove(); return 0; });
		}
	}

	/// <summary>A contact's fields by name: the ContactProperty names and the store's own (Add).</summary>
	public class PimPropertySet
	{
		private readonly Contact contact;

		internal PimPropertySet(Contact contact)
		{
			this.contact = contact;
		}

		public bool Contains(string name)
		{
			return Enum.IsDefined(typeof(ContactProperty), name) || PimStore.Read(root => root.Elements("property").Any(p => (string)p.Attribute("name") == name));
		}

		/// <summary>Null when the field is empty; an empty string empties it. An unknown name throws.</summary>
		public object this[string name]
		{
			get { Check(name); return contact.Get(name); }
			set { Check(name); contact.Set(name, value); }
		}

		/// <summary>Adds a field of this name to every contact of the store.</summary>
		public void Add(string name)
		{
			if (!Contains(name))
				PimStore.Change(root => { root.Add(new XElement("property", new XAttribute("name", name))); return 0; });
		}

		private void Check(string name)
		{
			if (!Contains(name))
				throw new ArgumentException("No contact property " + name);
		}
	}

	public class Contact
	{
		private int id;
		private Dictionary<string, object> values = new Dictionary<string, object>();
		private byte[] picture;
		private Bitmap pictureImage;

		public event EventHandler PictureChanged;

		public Contact()
		{
			Properties = new PimPropertySet(this);
		}

		/// <summary>The stored contact; using a contact the store lacks throws.</summary>
		public Contact(ItemId itemId) : this()
		{
			id = itemId.Value;
			PimStore.Read(root =>
			{
				XElement element = PimStore.Find(root, id);
				if (element == null)
					values = null;
				else
					foreach (XElement p in element.Elements("p"))
						values[(string)p.Attribute("n")] = p.Attribute("date") != null ? (object)XmlConvert.ToDateTime(p.Value, XmlDateTimeSerializationMode.RoundtripKind) : p.Value;
				picture = element == null || element.Element("picture") == null ? null : Convert.FromBase64String(element.Element("picture").Value);
				return 0;
			});
		}

		/// <summary>0 until the contact is first saved.</summary>
		public ItemId ItemId
		{
			get { return new ItemId(id); }
		}

		public PimPropertySet Properties { get; private set; }

		// The fields by name, as Properties holds them (the lib clears them by reflection); an empty
		// one is null (DateTime.MinValue).
		public string FileAs { get { return Read(); } set { Write(value); } }
		public string FirstName { get { return Read(); } set { Write(value); } }
		public string MiddleName { get { return Read(); } set { Write(value); } }
		public string LastName { get { return Read(); } set { Write(value); } }
		public string Title { get { return Read(); } set { Write(value); } }
		public string Suffix { get { return Read(); } set { Write(value); } }
		public string NickName { get { return Read(); } set { Write(value); } }
		public string CompanyName { get { return Read(); } set { Write(value); } }
		public string Department { get { return Read(); } set { Write(value); } }
		public string JobTitle { get { return Read(); } set { Write(value); } }
		public string WebPage { get { return Read(); } set { Write(value); } }
		public string Email1Address { get { return Read(); } set { Write(value); } }
		public string Email2Address { get { return Read(); } set { Write(value); } }
		public string Email3Address { get { return Read(); } set { Write(value); } }
		public string MobileTelephoneNumber { get { return Read(); } set { Write(value); } }
		public string HomeTelephoneNumber { get { return Read(); } set { Write(value); } }
		public string Home2TelephoneNumber { get { return Read(); } set { Write(value); } }
		public string BusinessTelephoneNumber { get { return Read(); } set { Write(value); } }
		public string Business2TelephoneNumber { get { return Read(); } set { Write(value); } }
		public string BusinessFaxNumber { get { return Read(); } set { Write(value); } }
		public string HomeFaxNumber { get { return Read(); } set { Write(value); } }
		public string PagerNumber { get { return Read(); } set { Write(value); } }
		public string HomeAddressStreet { get { return Read(); } set { Write(value); } }
		public string HomeAddressCity { get { return Read(); } set { Write(value); } }
		public string HomeAddressState { get { return Read(); } set { Write(value); } }
		public string HomeAddressPostalCode { get { return Read(); } set { Write(value); } }
		public string HomeAddressCountry { get { return Read(); } set { Write(value); } }
		public string BusinessAddressStreet { get { return Read(); } set { Write(value); } }
		public string BusinessAddressCity { get { return Read(); } set { Write(value); } }
		public string BusinessAddressState { get { return Read(); } set { Write(value); } }
		public string BusinessAddressPostalCode { get { return Read(); } set { Write(value); } }
		public string BusinessAddressCountry { get { return Read(); } set { Write(value); } }
		public DateTime Birthday { get { return (DateTime?)Get("Birthday") ?? DateTime.MinValue; } set { Set("Birthday", Date(value)); } }
		public DateTime Anniversary { get { return (DateTime?)Get("Anniversary") ?? DateTime.MinValue; } set { Set("Anniversary", Date(value)); } }

		public Image Picture
		{
			get
			{
				Found();
				if (pictureImage == null && picture != null)
					pictureImage = new Bitmap(new MemoryStream(picture));
				return pictureImage;
			}
		}

		/// <summary>Takes the picture from an image file (saved by Update) and raises PictureChanged.</summary>
		public void SetPicture(string fileName)
		{
			Found();
			byte[] bytes = System.IO.File.ReadAllBytes(fileName);
			pictureImage = new Bitmap(new MemoryStream(bytes));
			picture = bytes;
			EventHandler handler = PictureChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>Saves the contact; a new one gets its ItemId.</summary>
		public void Update()
		{
			Found();
			id = PimStore.Change(root =>
			{
				XElement element = id == 0 ? null : PimStore.Find(root, id);
				if (id == 0)
				{
					int next = (int?)root.Attribute("next-id") ?? 1;
					root.SetAttributeValue("next-id", next + 1);
					element = new XElement("contact", new XAttribute("id", next));
					root.Add(element);
				}
				else if (element == null)
				{
					throw new InvalidOperationException("The contact was deleted");
				}
				element.RemoveNodes();
				foreach (KeyValuePair<string, object> value in values)
					element.Add(value.Value is DateTime
						? new XElement("p", new XAttribute("n", value.Key), new XAttribute("date", 1), XmlConvert.ToString((DateTime)value.Value, XmlDateTimeSerializationMode.RoundtripKind))
						: new XElement("p", new XAttribute("n", value.Key), value.Value.ToString()));
				if (picture != null)
					element.Add(new XElement("picture", Convert.ToBase64String(picture)));
				return (int)element.Attribute("id");
			});
		}

		public void Delete()
		{
			Found();
			PimStore.Change(root =>
			{
				XElement element = PimStore.Find(root, id);
				if (element == null)
					throw new InvalidOperationException("The contact was deleted");
				element.Remove();
				return 0;
			});
			values = null;
		}

		internal object Get(string name)
		{
			Found();
			object value;
			return values.TryGetValue(name, out value) ? value : null;
		}

		internal void Set(string name, object value)
		{
			Found();
			if (value == null || value as string == "")
				values.Remove(name);
			else
				values[name] = value;
		}

		private string Read([CallerMemberName] string name = null)
		{
			return (string)Get(name);
		}

		private void Write(string value, [CallerMemberName] string name = null)
		{
			Set(name, value);
		}

		private static object Date(DateTime value)
		{
			return value == DateTime.MinValue ? null : (object)value;
		}

		private void Found()
		{
			if (values == null)
				throw new InvalidOperationException("No contact " + id + " in the store");
		}
	}

	internal static class PimStore
	{
		private const string FileName = "pim.xml";
		private const int PIM_ITEM_CREATED_REMOTE = 0x8105, PIM_ITEM_DELETED_REMOTE = 0x8106, PIM_ITEM_CHANGED_REMOTE = 0x8107;

		private static readonly object sync = new object();
		private static XElement root;
		private static DateTime stamp;
		private static long length;
		private static Timer timer;
		private static int sessions;

		/// <summary>Counts open sessions; the file is watched while there is one.</summary>
		internal static void Watch(int change)
		{
			lock (sync)
			{
				sessions += change;
				if (sessions > 0 && timer == null)
					timer = new Timer(delegate { Read(r => 0); }, null, 500, 500);
				if (sessions == 0 && timer != null)
				{
					timer.Dispose();
					timer = null;
				}
			}
		}

		internal static XElement Find(XElement root, int id)
		{
			return root.Elements("contact").FirstOrDefault(c => (int)c.Attribute("id") == id);
		}

		internal static T Read<T>(Func<XElement, T> read)
		{
			lock (sync)
				using (FileStream file = Lock())
				{
					Refresh(file);
					return read(root);
				}
		}

		internal static T Change<T>(Func<XElement, T> change)
		{
			lock (sync)
				using (FileStream file = Lock())
				{
					Refresh(file);
					T result = change(root);
					byte[] bytes = Encoding.UTF8.GetBytes(root.ToString());
					file.SetLength(0);
					file.Write(bytes, 0, bytes.Length);
					file.Flush();
					Remember(file);
					return result;
				}
		}

		// The file's byte 0 is locked by the program working on it; the others wait.
		private static FileStream Lock()
		{
			while (true)
			{
				FileStream file = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				try
				{
					file.Lock(0, 1);
					return file;
				}
				catch (IOException)
				{
					file.Dispose();
					Thread.Sleep(10);
				}
			}
		}

		private static void Remember(FileStream file)
		{
			length = file.Length;
			stamp = System.IO.File.GetLastWriteTimeUtc(FileName);
		}

		// Re-reads the file when another program wrote it, and posts what that program changed.
		private static void Refresh(FileStream file)
		{
			if (root != null && file.Length == length && System.IO.File.GetLastWriteTimeUtc(FileName) == stamp)
				return;
			file.Position = 0;
			string text = new StreamReader(file).ReadToEnd();
			XElement old = root;
			root = text.Length == 0 ? new XElement("pim") : XElement.Parse(text);
			Remember(file);
			if (old == null)
				return;
			Dictionary<int, string> before = old.Elements("contact").ToDictionary(c => (int)c.Attribute("id"), c => c.ToString());
			foreach (XElement contact in root.Elements("contact"))
			{
				int id = (int)contact.Attribute("id");
				string was;
				if (!before.TryGetValue(id, out was))
					ApplicationEx.Post(PIM_ITEM_CREATED_REMOTE, (IntPtr)id, IntPtr.Zero);
				else if (was != contact.ToString())
					ApplicationEx.Post(PIM_ITEM_CHANGED_REMOTE, (IntPtr)id, IntPtr.Zero);
				before.Remove(id);
			}
			foreach (int id in before.Keys)
				ApplicationEx.Post(PIM_ITEM_DELETED_REMOTE, (IntPtr)id, IntPtr.Zero);
		}
	}
}
