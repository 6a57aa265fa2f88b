/*
 * Scans device folders for files whose names match a regular expression. NodeList groups matches
 * per directory, each group with a hash-based uid and a summed sync code; all returns a flat list
 * of file records instead. Both walks return what they have once State.stopSyncing is set.
 * download queues a Download with DownloadManager and, if the item carries a completion delegate,
 * calls it back with the item and the success flag.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using AlvoVik.Communications;

namespace AlvoVik
{
	//Enumerates files of interest on device.
	public class File : Module
	{
		public const string keyRegex					= "regex";
		public const string keyDirectory				= "directory";
		public const string keyDownloadCompleteDelegate	= "delegate";	//Delegate to call when data has been downloaded.
		public const string keyPath						= "path";
		public const string keyNodeName					= "node-name";
		
		public const string name				= "file";

		public override string moduleName
		{
			get
			{
				return name;
			}
		}

		public static bool Initialize()
		{
			try
			{
				return DownloadManager.Initialize();
			}
			catch(Exception e)
			{
				Logger.Log("File.Initialize", e);
			}
			return false;
		}

		public void Close()
		{
			DownloadManager.Close();
		}

		/// <summary>
		/// Returns null when directory, regex or node-name is missing. The directory value may be
		/// one path or an ArrayList of paths; paths that don't exist are logged and skipped.
		/// </summary>
		public static ArrayList NodeList(Hashtable item)
		{
			string[]	keys		= {keyDirectory, keyRegex, keyNodeName};
			if(!Hash.AssertRequiredKeys(item, keys))
				return null;
			Regex		expression	= new Regex(item[keyRegex].ToString());
			ArrayList	result		= new ArrayList();

			ArrayList directories	= new ArrayList();
			if(item[keyDirectory] is ArrayList)
				directories		= (ArrayList)item[keyDirectory];
			else
				directories.Add(item[keyDirectory]);
			foreach(string dir in directories)
			{
				DirectoryInfo		directory		= new DirectoryInfo(dir);
				if(!directory.Exists)
				{
					Logger.Log("File.all no such directory");
					continue;
				}

				// Each root directory becomes one node holding the names of its directly matching
				// files. NodeRecurse adds nested directories to the same result list as their own
				// nodes, ahead of the root's node.
				FileSystemInfo[]	fileSystemInfo	= directory.GetFileSystemInfos();
				Hashtable			newItem			= new Hashtable();
				newItem[keyPath]	= directory;
				newItem[keyUid]		= newItem[keyPath].ToString().GetHashCode().ToString();
				ArrayList			results			= NodeRecurse(fileSystemInfo, expression, result);

				//No point in including empty directories.
				if(results.Count > 0)
				{
					// The sync code is the sum of the name hash codes, held in a long, so adding,
					// removing or renaming a file usually changes it.
					long	totalCode	= 0;
					foreach(string fileName in results)
						totalCode	+= fileName.GetHashCode();

					newItem[keySyncCode]	= totalCode.ToString();
					
					newItem[name]	= results;
					result.Add(newItem);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns only the names, not the paths, of matching files directly under FSInfo. It
		/// appends a node to items for each subdirectory that has matches of its own; a directory
		/// whose matches lie only deeper gets no node, though those deeper directories do.
		/// </summary>
		private static ArrayList NodeRecurse(FileSystemInfo[] FSInfo, Regex expression, ArrayList items)
		{
			ArrayList		results		= new ArrayList();
			if(FSInfo == null)
				throw new ArgumentNullException("FSInfo");
			foreach(FileSystemInfo fsi in FSInfo)
			{
				try
				{
					System.Threading.Thread.Sleep(1);

					//If downloading is in progress, just skip the recursion to make way
					if(AlvoVik.State.stopSyncing)
						return results;

					if(fsi is DirectoryInfo)
					{
						DirectoryInfo		di		= (DirectoryInfo)fsi;
						//I'd like to exclude files in the windows contents such as scrollbar.gif, but leave the main windows directory
						//because we want to allow windows as a root directory sometimes.
						if(di.Parent.Name == "Windows")
							continue;
						Hashtable newItem	= new Hashtable();
						newItem[keyPath]	= fsi.FullName;
						newItem[keyUid]		= newItem[keyPath].ToString().GetHashCode().ToString();
						newItem[keySyncCode]= "TellSamToAddSyncCodes";	//For tracking changing sub directories
						ArrayList	recursion	= NodeRecurse(di.GetFileSystemInfos(), expression, items);

						//Append non-empty lists
						if(recursion.Count > 0)
						{
							long	totalCode	= 0;
							foreach(string fileName in recursion)
								totalCode	+= fileName.GetHashCode();

							newItem[keySyncCode]	= totalCode.ToString();
							newItem[name]	= recursion;
							items.Add(newItem);

						}

					}
									
					if(fsi is FileInfo)
					{
						if(expression.IsMatch(fsi.Name))
						{
							//	verify that we are not uploading files that are too large.
							FileInfo	theFile		= new FileInfo(fsi.FullName);
							// Files of State.maxUploadedFileSize bytes or more are logged and left
							// out.
							if(theFile.Length < State.maxUploadedFileSize)
							{
								results.Add(fsi.Name);
							}
							else
							{
								Logger.Log("File.NodeRecurse skipping large file " + fsi.FullName);
							}
						}	
					}
				}
				catch(Exception e)
				{
					Logger.Log("File.Recurse exception: ", e);
				}
			}
			return results;
		}
	
		//"all" returns a list of all files
		public static Result all(Hashtable item)
		{
			// Unlike NodeList, this returns a false Result when a key is missing. It flattens
			// every tree into one list of records holding the full path, name, epoch creation time
			// and uid.
			string[]	keys		= {keyDirectory, keyRegex};
			if(!Hash.AssertRequiredKeys(item, keys))
				return new Result(false);
			Regex		expression	= new Regex(item[keyRegex].ToString());
			ArrayList	results		= new ArrayList();

			ArrayList directories	= new ArrayList();
			if(item[keyDirectory] is ArrayList)
				directories		= (ArrayList)item[keyDirectory];
			else
				directories.Add(item[keyDirectory]);
			foreach(string dir in directories)
			{
				DirectoryInfo		directory		= new DirectoryInfo(dir);
				if(!directory.Exists)
				{
					Logger.Log("File.all no such directory " + directory.FullName);
					continue;
				}

				FileSystemInfo[]	fileSystemInfo	= directory.GetFileSystemInfos();
				ArrayList			result			= new ArrayList();
				results.AddRange(Recurse(fileSystemInfo, expression, result));
			}
			
			Result returnValue	= new Result(true, name);
			returnValue.AddResults(results);
			return returnValue;
		}

		public static void SetUniqueId(Hashtable item)
		{
			try
			{
				if(!Hash.AssertRequiredKeys(item, new string[]{name}))
					throw new Exception();
				// The uid joins the name's hash, the seconds past the hour of the creation time,
				// and the length. A file whose name hashes to 812, created at 10:02:07 and 500
				// bytes long, gets "812.127.500", since 7 + 2*60 = 127.
				FileInfo				theFile		= new FileInfo(item[name].ToString());

				int sec	= theFile.CreationTime.Second + theFile.CreationTime.Minute*60;
				item[keyUid]	= theFile.Name.GetHashCode().ToString()
								+ "." + sec.ToString()
								+ "." + theFile.Length.ToString();
			}
			catch(Exception e)
			{
				// Recurse catches this rethrow and logs it, so that file is dropped from the list.
				Logger.Log("File.SetUniqueId", e);
				throw new Exception("SetUniqueId failed");
			}
		}

		/// <summary>
		/// Adds a record to items for each matching file anywhere below FSInfo and returns items.
		/// An exception on one entry is logged, and the walk moves on to the next entry.
		/// </summary>
		private static ArrayList Recurse(FileSystemInfo[] FSInfo, Regex expression, ArrayList items)
		{
			if(FSInfo == null)
				throw new ArgumentNullException("FSInfo");
			foreach(FileSystemInfo fsi in FSInfo)
			{
				try
				{
					//If downloading is in progress, just skip the recursion to make way
					if(AlvoVik.State.stopSyncing)
						return items;

					if(fsi is DirectoryInfo)
					{
						DirectoryInfo		di		= (DirectoryInfo)fsi;
						items	= Recurse(di.GetFileSystemInfos(), expression, items);
					}
									
					if(fsi is FileInfo)
					{
						if(expression.IsMatch(fsi.Name))
						{
							Hashtable		newItem	= new Hashtable();
							newItem[name]		= fsi.FullName;
							newItem[keyName]	= fsi.Name;
							newItem[keyTime]	= Utility.Epoch(fsi.CreationTime).ToString();
							SetUniqueId(newItem);
							items.Add(newItem);
						}
					}
				}
				catch(Exception e)
				{
					Logger.Log("File.Recurse exception: ", e);
				}
			}
			return items;
		}

		private bool AddUidToItem(Hashtable item)
		{
			return true;
		}

		public static bool get(Hashtable item)
		{
			return false;
		}

		public static void download(Hashtable item)
		{
			string[]	keys	= {name, keyUrl};
			if(!Hash.AssertRequiredKeys(item, keys))
				return;
			Download	theDownload	= new Download(item[keyUrl].ToString(), item[name].ToString(), item);
			// The handler is attached only when the item holds a completion delegate; the handler
			// reads it back from the same Hashtable carried by the event.
			if(item.ContainsKey(keyDownloadCompleteDelegate))
				theDownload.DownloadCompleted	+= new DownloadEventHandler(theDownload_DownloadCompleted);
			DownloadManager.Add(theDownload);
		}

		private static void theDownload_DownloadCompleted(object sender, DownloadEventArgs e)
		{
			if(e.item != null)
			{
				Hashtable	table				= (Hashtable)e.item;
				if(table.ContainsKey(keyDownloadCompleteDelegate))
				{
					FileDownloadCompleteDelegate	fdcd	= (FileDownloadCompleteDelegate)table[keyDownloadCompleteDelegate];
					fdcd(table, e.success);
				}
			}
		}
	}
}
