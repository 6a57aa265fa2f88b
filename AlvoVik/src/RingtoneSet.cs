/*
 * Collects ringtone audio for sync. GetAllClient has File.NodeList find case-insensitive wav, wma
 * or mp3 names in My Ringtones and \Windows, and returns tagged directory nodes, or null on
 * failure.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Microsoft.WindowsCE.Forms;
using OpenNETCF;
using Microsoft.WindowsMobile.PocketOutlook;

namespace AlvoVik
{
	public class RingtoneSet : Module
	{
		public const string keyTimeout	= "timeout";
		public const string name		= "ringtone-set";
		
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
				parameters[File.keyRegex]	= @"(?i).*\.(wav|wma|mp3)$";

				directories.Add(EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.MyDocuments) + @"\My Ringtones");
				// Only files directly in \Windows are found, since NodeRecurse skips directories
				// whose parent is named Windows.
				directories.Add(@"\Windows");
				parameters[File.keyDirectory]	= directories;
				parameters[File.keyNodeName]	= name;
				return File.NodeList(parameters);
			}
			catch(Exception e)
			{
				Logger.Log("RingtoneSet.GetAllClient", e);
			}
			return null;
		}

		public void Reconcile()
		{
			Reconcile(true, true);
		}

	}
}
