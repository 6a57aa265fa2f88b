// Stand-in for Microsoft.WindowsMobile.Configuration: applies a wap-provisioningdoc. A
// characteristic whose type is a registry key (HKCU\..., HKLM\..., HKEY_...) has its parms written
// to and queried from the registry (Microsoft.Win32). Every other characteristic keeps its parms
// in the file "provisioning.txt" in the working directory, one parm a line:
// <type>TAB<type>...TAB<parm name>TAB<value> (the types of the nested characteristics, outermost
// first; the last write of a parm is the last line). parm-query elements are answered in place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace Microsoft.WindowsMobile.Configuration
{
	public static class ConfigurationManager
	{
		private const string StoreFile = "provisioning.txt";
		private static readonly object storeLock = new object();

		/// <summary>Applies the document and returns a copy of it with each answered parm-query
		/// turned into a parm carrying the value.</summary>
		public static XmlDocument ProcessConfiguration(XmlDocument configDoc, bool metadata)
		{
			XmlDocument result = (XmlDocument)configDoc.Clone();
			lock (storeLock)
				Process(result.DocumentElement, new List<string>());
			return result;
		}

		private static void Process(XmlElement parent, List<string> path)
		{
			foreach (XmlNode node in parent.ChildNodes.Cast<XmlNode>().ToList())
			{
				XmlElement element = node as XmlElement;
				if (element == null)
					continue;
				string name = element.GetAttribute(element.Name == "characteristic" ? "type" : "name");
				if (element.Name == "characteristic")
				{
					List<string> inner = new List<string>(path);
					inner.Add(name);
					Process(element, inner);
				}
				else if (element.Name == "parm")
				{
					Set(path, name, element.GetAttribute("value"), element.GetAttribute("datatype") == "integer");
				}
				else if (element.Name == "parm-query")
				{
					string value = Get(path, name);
					if (value == null)
						continue;
					XmlElement parm = element.OwnerDocument.CreateElement("parm");
					parm.SetAttribute("name", name);
					parm.SetAttribute("value", value);
					parent.ReplaceChild(parm, element);
				}
			}
		}

		/// <summary>The full registry key the innermost registry-typed characteristic names, or null.</summary>
		private static string RegistryKeyOf(List<string> path)
		{
			for (int i = path.Count - 1; i >= 0; i--)
			{
				string type = path[i];
				if (type.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
					return "HKEY_CURRENT_USER" + type.Substring(4);
				if (type.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
					return "HKEY_LOCAL_MACHINE" + type.Substring(4);
				if (type.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
					return type;
			}
			return null;
		}

		private static void Set(List<string> path, string name, string value, bool integer)
		{
			string key = RegistryKeyOf(path);
			if (key != null)
			{
				Registry.SetValue(key, name, integer ? (object)int.Parse(value) : value);
				return;
			}
			string prefix = string.Join("\t", path.ToArray()) + "\t" + name + "\t";
			List<string> lines = ReadStore();
			lines.RemoveAll(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			lines.Add(prefix + value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
			File.WriteAllLines(StoreFile, lines.ToArray());
		}

		private static string Get(List<string> path, string name)
		{
			string key = RegistryKeyOf(path);
			if (key != null)
			{
				object value = Registry.GetValue(key, name, null);
				return value == null ? null : value.ToString();
			}
			string prefix = string.Join("\t", path.ToArray()) + "\t" + name + "\t";
			string found = null;
			foreach (string line in ReadStore())
				if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					found = line.Substring(prefix.Length);
			return found;
		}

		private static List<string> ReadStore()
		{
			return new List<string>(File.Exists(StoreFile) ? File.ReadAllLines(StoreFile) : new string[0]);
		}
	}
}
