/*
 * Collects JPEG wallpapers for sync. GetAllClient has File.NodeList find case-insensitive ".jpg"
 * names throughout My Documents and \Application Data, and returns directory nodes tagged with
 * this module's name, or null on failure.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Microsoft.WindowsCE.Forms;
using OpenNETCF;
using Microsoft.WindowsMobile.PocketOutlook;

namespace AlvoVik
{
	public class WallpaperSet : Module
	{
		public const string name		= "wallpaper-set";
		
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
				parameters[File.keyRegex]	= @"(?i).*\.(jpg)$";
				directories.Add(EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.MyDocuments));
				directories.Add(@"\Application Data");
				parameters[File.keyDirectory]	= directories;
				parameters[File.keyNodeName]	= name;
				return File.NodeList(parameters);
			}
			catch(Exception e)
			{
				Logger.Log("wallpaper-set.all", e);
			}
			return null;
		}

		/// <summary>
		/// Runs the inherited reconciliation with both flags set to true.
		/// </summary>
		public void Reconcile()
		{
			Reconcile(true, true);
		}
	}
}
