/*
 * Collects color scheme files for sync. GetAllClient asks File.NodeList for case-insensitive names
 * ending in ".scheme.xml" in two folders, and returns its directory nodes tagged with this
 * module's name, or null if building the list throws.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Microsoft.WindowsCE.Forms;
using OpenNETCF;
using Microsoft.WindowsMobile.PocketOutlook;

namespace AlvoVik
{
	public class ColorSet : Module
	{
		public const string keyTimeout	= "timeout";
		public const string name		= "color-set";
		
		public override string moduleName
		{
			get
			{
				return name;
			}
		}

		public override ArrayList GetAllClient()
		{
			try
			{
				ArrayList directories	= new ArrayList();
				Hashtable parameters	= new Hashtable();
				parameters[File.keyRegex]	= @"(?i).*\.scheme.xml$";

				directories.Add(EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.MyDocuments) + @"\My Ringtones");
				directories.Add(@"\Application Data");
				parameters[File.keyDirectory]	= directories;
				parameters[File.keyNodeName]	= name;
				return File.NodeList(parameters);
			}
			catch(Exception e)
			{
				Logger.Log("color-set.all", e);
			}
			return null;
		}

		/// <summary>
		/// Runs the inherited reconciliation with both of its flags set to true.
		/// </summary>
		public void Reconcile()
		{
			Reconcile(true, true);
		}

	}
}
