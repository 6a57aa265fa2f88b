using System.Collections;

namespace Prilevio
{
	/// <summary>
	/// Holds two property tables that are never filled here.
	/// </summary>
	public class Document
	{
		private Hashtable Properties;
		private Hashtable DisplayProperties;

		public Document()
		{
		}
	}
}
