/*
 * Turns an email account description held in a Hashtable into a WAP provisioning XML document and
 * passes its text to Utility.Provision. created and set share that path, and Test feeds a built-in
 * sample package to Command.Process.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text;
using System.IO;

namespace AlvoVik
{
	public class Email : Module
	{
		private const string	keyServiceName	= "service-name";
		private const string	keyServiceType	= "service-type";
		private const string	keyServerIn		= "in-server";
		private const string	keyServerOut	= "out-server";
		private const string	keyName			= "name";
		private const string	keyAuthName		= "authentication-name";
		private const string	keyAuthPassword	= "authentication-password";
		private const string	keyDomainName	= "domain-name";	//Optional
		private const string	keyEmailReply	= "email-reply";
		private const string	keyCharacteristic	= "characteristic";
		
		public const string		name	= "email";

		private const string EmailTest = "" +
"<package>" +
"<module>Email</module>" +
"<parameters>" +
"<parameter>" +
"<service-name>GMail</service-name>" +
"<service-type>IMAP4</service-type>" +
"<in-server>imap.gmail.com</in-server>" +
"<out-server>smtp.gmail.com</out-server>" +
"<name>Sample User</name>" +
"<authentication-name>sample.user@example.com</authentication-name>" +
"<authentication-password>PASSWORD</authentication-password>" +
"</parameter>" +
"</parameters>" +
"<method>created</method>" +
"</package>";


		public override string moduleName
		{
			get
			{
				return name;
			}
		}

		public static void Test()
		{
			Command.Process(EmailTest);
		}

		public void created(Hashtable item)
		{
			set(item);
		}

		/// <summary>
		/// Each required key is read with ToString. A missing key makes the Hashtable indexer yield
		/// null, so the call throws before anything is provisioned. DOMAIN is always written, and
		/// REPLYADDR only when its key exists.
		/// </summary>
		public void set(Hashtable itemIn)
		{
			XmlDocument xmlDoc	= new XmlDocument();
			XmlElement wapDoc	= (XmlElement)xmlDoc.AppendChild(xmlDoc.CreateElement("wap-provisioningdoc"));
			XmlElement charSet	= (XmlElement)wapDoc.AppendChild(xmlDoc.CreateElement(keyCharacteristic));
			charSet.SetAttributeNode(xmlDoc.CreateAttribute(keyType)).InnerText	= "EMAIL2";

			// The inner characteristic is nested inside the EMAIL2 one. Its type ends in the first
			// 12 digits of the current tick count, so the identifier varies with the time of the
			// call.
			charSet					= (XmlElement)charSet.AppendChild(xmlDoc.CreateElement(keyCharacteristic));
			charSet.SetAttributeNode(xmlDoc.CreateAttribute(keyType)).InnerText	= "{D671C70B-8EE3-4881-8045-" + DateTime.Now.Ticks.ToString().Substring(0, 12) + "}";

			Utility.addParm(xmlDoc, charSet, "SERVICENAME", itemIn[keyServiceName].ToString());
			Utility.addParm(xmlDoc, charSet, "SERVICETYPE", itemIn[keyServiceType].ToString());
			Utility.addParm(xmlDoc, charSet, "INSERVER", itemIn[keyServerIn].ToString());
			Utility.addParm(xmlDoc, charSet, "OUTSERVER", itemIn[keyServerOut].ToString());
			Utility.addParm(xmlDoc, charSet, "NAME", itemIn[keyName].ToString());
			Utility.addParm(xmlDoc, charSet, "AUTHNAME", itemIn[keyAuthName].ToString());
			Utility.addParm(xmlDoc, charSet, "AUTHSECRET", itemIn[keyAuthPassword].ToString());
			Utility.addParm(xmlDoc, charSet, "DOMAIN", Hash.AssertKey(itemIn, keyDomainName) ? itemIn[keyDomainName].ToString() : "");

			if(Hash.AssertKey(itemIn, keyEmailReply))
				Utility.addParm(xmlDoc, charSet, "REPLYADDR", itemIn[keyEmailReply].ToString());

			// The document is written to memory as UTF-8, and the stream is rewound to the start
			// so the reader returns the whole XML text that Provision receives.
			MemoryStream			ms	= new MemoryStream();
			XmlTextWriter			wr	= new XmlTextWriter(ms, Encoding.UTF8);
			xmlDoc.WriteContentTo(wr);
			wr.Flush();
			ms.Seek(0, System.IO.SeekOrigin.Begin);
			StreamReader			sr	= new StreamReader(ms);
			string					str	= sr.ReadToEnd();

			Utility.Provision(str);
			return;
		}

	}
}
