using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections;

namespace AlvoVik
{
	public class Hash
	{
		/// <summary>
		/// Flattens one level: Hashtable values are added whole, ArrayList values element by
		/// element, and other values are skipped.
		/// </summary>
		public static ArrayList MakeArray(Hashtable input)
		{
			try
			{
				ArrayList al = new ArrayList();
				foreach (DictionaryEntry o in input)
				{
					if (o.Value is Hashtable)
					{
						al.Add(o.Value);
					}
					if (o.Value is ArrayList)
					{
						al.AddRange((ArrayList)o.Value);
					}
				}
				return al;
			}
			catch (Exception ex)
			{
				Logger.Log("Hash.MakeArray", ex);
				throw new Exception();
			}
		}

		/// <summary>
		/// True only when the key exists and its value's text is not empty.
		/// </summary>
		public static bool AssertKey(Hashtable item, string keyName)
		{
			if (item == null)
				return false;
			if (item.ContainsKey(keyName) && item[keyName] != null && item[keyName].ToString().Length > 0)
				return true;
			return false;
		}

		public static bool AssertKeyValue(Hashtable item, string keyName, string keyValue)
		{
			return AssertKey(item, keyName) && item[keyName].ToString() == keyValue;
		}

		public static bool AssertRequiredKeys(Hashtable item, string[] keys)
		{
			try
			{
				foreach (string key in keys)
				{
					if (!item.ContainsKey(key) || item[key] == null)
						return false;
				}
				return true;
			}
			catch (Exception e)
			{
				Logger.Log("Hash.AssertRequiredKeys", e);
			}
			return false;
		}

		public static string GetCheckValue(Hashtable item)
		{
			//
			// no check for this type of object
			return null;
		}

		/// <summary>
		/// Uses the last Hashtable value found in input, then the last entry inside it. With no
		/// Hashtable value the result is a list holding one empty table; otherwise it is a one-item
		/// list or that entry's ArrayList.
		/// </summary>
		public static System.Collections.ArrayList GetParameters(System.Collections.Hashtable input)
		{
			DictionaryEntry parameterElement = new DictionaryEntry();
			// we expect to find a key/value pair whose value is a hashtable
			foreach (System.Collections.DictionaryEntry o in input)
			{
				if (o.Value is System.Collections.Hashtable)
				{
					parameterElement = o;
				}
			}

			ArrayList returner = new ArrayList();
			if (parameterElement.Key == null)
			{
				Hashtable tempReturner = new Hashtable();
				returner.Add(tempReturner);
				//We expect to get back an ArrayList of Hashtables
			}
			else
			{
				Hashtable temp = (Hashtable)parameterElement.Value;
				foreach (DictionaryEntry o in temp)
				{
					parameterElement = o;
				}
				//If we discover that each individual parameter is a single DictionaryEntry
				//I have noticed that SOME parameters are Hashtables, in which case the following if will evaluate
				//to true.  For these, we just return them as an ArrayList of 1, rather than what we get back, ArrayLists of 1
				if (parameterElement.Value is Hashtable)
				{
					returner.Add(parameterElement.Value);
				}
				else
				{
					//if it goes down this path, then we've got an ArrayList
					returner = (ArrayList)parameterElement.Value;
				}
			}
			return returner;
		}

        //*********************************************************************
        //* HashBuilder
        //*  This method creates a hash key/value pairs
        //*********************************************************************
        public static Hashtable HashBuilder(string content)
        {
            Hashtable h;
            string nextLine;
            string nextKey;

            try
            {
                // Read the file contents
                StringReader reader = new StringReader(content);
                h = new Hashtable();
                while (true)
                {
                    nextKey = reader.ReadLine();
                    nextLine = reader.ReadLine();

                    if (nextKey == null || nextLine == null)
                    {
                        break;
                    }
                    h[nextKey] = nextLine;
                }
                return h;
            }
            catch (Exception e)
            {
                Logger.Log("Utility.Hashbuilder", e);
            }
            return null;
        }

        public static Hashtable FromXmlFile(string filename)
		{
			try
			{
				if(System.IO.File.Exists(filename))
				{
					// read file contents
					StreamReader sr = System.IO.File.OpenText(filename);
					string data = sr.ReadToEnd();
					sr.Close();
			
					// convert to hashtable
					return FromXml(data);
				}
			}
			catch(Exception e)
			{
				// log and swallow error
				Logger.Log("Hash.FromXmlFile",e);
			}
			return null;
		}

		public static Hashtable FromXml(string input)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				// No resolver, so external entities and DTDs are not fetched while loading.
				doc.XmlResolver = null;
				doc.LoadXml(input);
				return Parse(doc.ChildNodes);
			}
			catch (Exception e)
			{
				Logger.Log("Hashtable.FromXml: "+input, e);
			}
			return null;
		}

		//
		// parse a hashtable from an xml document
		//
		public static Hashtable Parse(XmlNodeList xml)
		{
			Hashtable response = new Hashtable();
			foreach (XmlNode n in xml)
			{
				// skip comments
				if (n.NodeType != XmlNodeType.Comment)
				{
					// add parms to hashtable
					string key = n.Name;
					Object value = null;
					if (n.HasChildNodes && n.FirstChild.Name != "#text")
					{
						//recurse
						value = Parse(n.ChildNodes);
					}
					else
					{
						value = n.InnerText;
					}
					if (response.Contains(key))
					{
						if (!(response[key] is ArrayList))
						{
							// promote to array list
							ArrayList al = new ArrayList();
							al.Add(response[key]);
							response[key] = al;
						}
						ArrayList o = (ArrayList)response[key];
						o.Add(value);
					}
					else
					{
						//add new ones
						response[key] = value;
					}
				}
			}
			return response;
		}

		//
		// given a hashtable, generate a check value for the object
		//
		public static string CreateCheckValue(Hashtable input)
		{
			try
			{
				String s = ToXml(input);
				return s.GetHashCode().ToString();
			}
			catch (Exception e)
			{
				Logger.Log("Hash.CreateCheckValue", e);
			}
			return null;
		}

		//
		// given a hashtable, return a concatenation of the values for the purpose
		// of a simple check value.  This is a hack to iterate over any item.
		//
		public static string ValuesToString(Hashtable input)
		{
			if (input == null)
				return ("");
			StringBuilder builder = new StringBuilder();
			try
			{
				Hash.ValuesToStringRecurse(builder, input);
			}
			catch (Exception e)
			{
				e.ToString();
			}
			return builder.ToString();
		}

		public static void ValuesToStringRecurse(StringBuilder builder, Object item)
		{
			if (item is string)
			{
				builder.Append(item.ToString());
				return;
			}

			if (item is Hashtable)
			{
				Hashtable h = (Hashtable)item;
				foreach (DictionaryEntry d in h)
				{
					if (d.Key != null && d.Key.ToString().Length > 0 &&
						d.Value != null && d.Value.ToString().Length > 0)
					{
						if (d.Value is Hashtable || d.Value is string)
						{
							Hash.ValuesToStringRecurse(builder, d.Value);
						}
						else if (d.Value is ArrayList)
						{
							ArrayList a = (ArrayList)d.Value;
							foreach (Object o in a)
							{
								Hash.ValuesToStringRecurse(builder, o);
							}
						}
					}
				}
			}
		}

		//
		// iterate over a hashtable generating Xml from it.
		//
		public static string ToXml(Hashtable input)
		{
			if (input == null)
				return ("");
			StringBuilder builder = new StringBuilder();
			try
			{
				StringWriter stKeyWriter = new StringWriter(builder);
				XmlTextWriter writer = new XmlTextWriter(stKeyWriter);

				Hash.RecurseToXml(writer, input);
			}
			catch (Exception e)
			{
				e.ToString();
			}
			return builder.ToString();
		}

		/// <summary>
		/// Entries with empty keys or values are left out, and so are "module" entries. Each list
		/// item is written as a separate element with the list's key.
		/// </summary>
		public static void RecurseToXml(XmlTextWriter writer, Object item)
		{
			if (item is string)
			{
				writer.WriteString(item.ToString());
				return;
			}

			if (item is Hashtable)
			{
				Hashtable h = (Hashtable)item;
				foreach (DictionaryEntry d in h)
				{
					if (d.Key != null && d.Key.ToString().Length > 0 &&
						d.Value != null && d.Value.ToString().Length > 0)
					{
						// filter magic dash attributres
						if ((string)d.Key == "module")
						{
							continue;
						}
						if (d.Value is Hashtable)
						{
							writer.WriteStartElement(d.Key.ToString());
							Hash.RecurseToXml(writer, d.Value);
							writer.WriteEndElement();
						}
						else if (d.Value is ArrayList)
						{
							ArrayList a = (ArrayList)d.Value;
							foreach (Object o in a)
							{
								writer.WriteStartElement(d.Key.ToString());
								Hash.RecurseToXml(writer, o);
								writer.WriteEndElement();
							}
						}
						else
						{
							writer.WriteElementString(d.Key.ToString(), d.Value.ToString());
						}
					}
				}
			}
		}
	}
}
