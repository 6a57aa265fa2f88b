using System;
using System.Collections;

namespace AlvoVik
{
	/// <summary>
	/// What a module method returns: whether it worked, the item it read (held in the table
	/// itself) and the list of items it found (results).
	/// </summary>
	public class Result : Hashtable
	{
		///<summary></summary>
		public bool Ok;
		///<summary></summary>
		public ArrayList results = new ArrayList();
		///<summary></summary>
		public Result(bool ok)
		{
			Ok = ok;
		}
		///<summary>The message tells why it failed, or what it is about.</summary>
		public Result(bool ok, string message) : this(ok)
		{
			this["message"] = message;
		}
		///<summary></summary>
		public Result(Hashtable item) : base(item)
		{
			Ok = true;
		}
		///<summary></summary>
		public Result(ArrayList items) : this(true)
		{
			results = items;
		}
		///<summary></summary>
		public void AddResults(ArrayList items)
		{
			results.AddRange(items);
		}
	}
}
