/*
 * Keeps an in-memory list of log entries and can also append each entry as a text line to a file
 * beside the executing assembly. Each entry is a Hashtable of memory, battery, time, level and
 * message, and the list is trimmed to about the newest 300. Every Log overload ends in the
 * three-argument Log, which first calls EnsureSetup. That rolls an oversized file into an
 * OldLogfiles folder, caps the old files and trims the list. EntryAdded on State.logger fires for
 * each stored entry, and upload submits the current and old files as device_log create actions.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;

namespace AlvoVik
{
	public class LoggerEventArgs : EventArgs
	{
		public Hashtable	item;
		
		public LoggerEventArgs(Hashtable itemIn)
		{
			item		= itemIn;
		}
	}

	//Used for debugging device-side.
	public class Logger : Module
	{
		public const string keyEntries			= "entries";
		public const string keyMessage			= "entry";
		public const string keyMemory			= "memory";
		public const string keyBattery			= "battery";
		public const string keyDateTime			= "date-time";
		public const string keyException		= "exception";
		public const string keyWorkingSet		= "working-set";
		public const string keyDeviceLogFile	= "device-log-file";
		public const string keyLogging			= "logging";

		/// <summary>
		/// At most this many old .txt logs remain after a capping pass. A current file larger than
		/// maxLogfileSize bytes is rolled over.
		/// </summary>
		public const int maxLogfiles	= 3;
		public const int maxLogfileSize	= 250000; 

		public const string name		= "logger";

		public enum DebugLevel
		{ Info, Error, Critical, NOTICEABLE };

		public static DebugLevel	m_debugLevel;
		public static string		logfile			= @"\PrilevioDebugLog.txt";	// overwritten in EnsureSetup
		private const string		baseFilename	= @"\PrilevioDebugLog.txt";
		private const string		oldLogfiles		= "OldLogfiles";

		private const int			maxEntries	= 300;

		public event LoggerEventHandler	EntryAdded;
		public static bool				forceFileLogging		= false;
		
		public override string moduleName
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Critical and NOTICEABLE have no case here and fall through to the final return.
		/// </summary>
		public static string DebugLevelToString(DebugLevel level)
		{
			switch (level)
			{
				case DebugLevel.Error:
					return "- ERROR -";
				case DebugLevel.Info:
					return "info";
			}
			return "";
		}

		public static DebugLevel LoggingLevel
		{
			get
			{
				return m_debugLevel;
			}
			set
			{
				m_debugLevel	= value;
			}
		}

		//This method is the beginning of each logging event
		//so its the perfect place to trim the entries list to the szie we need
		public static bool EnsureSetup()
		{
			try
			{
				// All file work is skipped unless file logging is configured or forced; the
				// in-memory list is handled either way.
				if(Configuration.deviceLogfile || forceFileLogging)
				{
					bool	newFile	= false;
					string	codeBase	= Assembly.GetExecutingAssembly().GetName().CodeBase;
					logfile				= Path.GetDirectoryName(new Uri(codeBase).LocalPath) + baseFilename;
					if(System.IO.File.Exists(logfile))
					{
						//if a logfile is too big, copy it to the old logfiles directory and make a new one
						FileInfo	theFile	= new FileInfo(logfile);
						if(theFile.Length > maxLogfileSize)
						{
							string			oldLogfileDir= Path.GetDirectoryName(logfile) + @"\" + oldLogfiles;
							Directory.CreateDirectory(oldLogfileDir);
							// The rolled file takes the current name plus the UTC epoch time
							// before the extension, so "log.txt" at epoch 1000 would move to
							// "OldLogfiles\log1000.txt".
							StringBuilder	oldLogfile	= new StringBuilder(oldLogfileDir + @"\");
							oldLogfile.Append(Path.GetFileNameWithoutExtension(logfile));
							oldLogfile.Append(Utility.Epoch(DateTime.UtcNow).ToString());
							oldLogfile.Append(Path.GetExtension(logfile));
							System.IO.File.Move(logfile, oldLogfile.ToString());

							// erase extra files
							CapOldLogfiles(false);
							CapOldLogfiles(false);

							// use new file
							newFile	= true;
						}
					}
					else
					{
						newFile	= true;
					}

					if(newFile)
					{
						FileStream	stream	= System.IO.File.Create(logfile);
						stream.Close();
					}
				}
				if(entries == null)
				{
					entries		= new ArrayList();
				}
				// Trimming runs before the new entry is added, so the list can briefly hold
				// maxEntries + 1. With 305 entries, the first five, which are the oldest, are
				// removed.
				lock (entries)
				{
					if(entries.Count > maxEntries)
					{
						entries.RemoveRange(0, entries.Count - maxEntries);
					}
				}
				return true;
			}
			catch(Exception)
			{
			}
			// Any failure during setup makes Log drop the entry.
			return false;
		}

		private static void ClearAll()
		{
			try
			{
				CapOldLogfiles(true);

				// delete current logfile
				string	codeBase	= Assembly.GetExecutingAssembly().GetName().CodeBase;
				string	currentLogfile		= Path.GetDirectoryName(codeBase) + baseFilename;
				System.IO.File.Delete(currentLogfile);

				// delete directory
				string	oldLogfileDir		= Path.GetDirectoryName(currentLogfile) + @"\" + oldLogfiles;
				Directory.Delete(oldLogfileDir);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// With eraseAll, every .txt file in the old-log folder is deleted. Otherwise the files are
		/// counted, and only the one with the earliest creation time is deleted when there are more
		/// than maxLogfiles. A missing folder throws here and is ignored.
		/// </summary>
		private static void CapOldLogfiles(bool eraseAll)
		{
			try
			{
				string			oldLogfileDir	= Path.GetDirectoryName(logfile) + @"\" + oldLogfiles;
				DirectoryInfo	directory		= new DirectoryInfo(oldLogfileDir);
				FileSystemInfo[]	fileSystemInfo	= directory.GetFileSystemInfos();

				DateTime		oldest	= DateTime.Now;
				string			oldestFile = "";
				int				files	= 0;

				foreach(FileSystemInfo fsi in fileSystemInfo)
				{
					//only erase .txt files
					if(fsi is FileInfo && fsi.Name.EndsWith(".txt"))
					{
						if(eraseAll)
						{
							System.IO.File.Delete(fsi.FullName);
						}
						else
						{
							files++;
							if(fsi.CreationTime < oldest)
							{
								oldest		= fsi.CreationTime;
								oldestFile	= fsi.FullName;
							}
						}
					}
				}

				if(files > maxLogfiles)
				{
					System.IO.File.Delete(oldestFile);
				}
			}
			catch (Exception)
			{
			}
		}

		//Shortened log entry syntax
		public static void Log(string content)
		{
			Log(content, DebugLevel.Info, null);
		}

		public static void Log(System.Exception ex)
		{
			Log("EXCEPTION: ", DebugLevel.Error, ex);
		}

		public static void Log(string content, System.Exception ex)
		{
			// A null exception logs at Info, any other at Error.
			if(ex == null)
			{
				Log(content, DebugLevel.Info, ex);
				return;
			}
			Log(content, DebugLevel.Error, ex);
		}
		
		public static void Log(string content, DebugLevel level)
		{
			Log(content, level, null);
		}

		/// <summary>
		/// Builds "level [memory] battery% day-time: message", adding the exception text when
		/// present, e.g. "info [1024] 80% 5-10:02:07: started". A missing field makes it return
		/// null.
		/// </summary>
		private static string EntryToString(Hashtable item)
		{
			try
			{
				StringBuilder	sb	= new StringBuilder();
				sb.Append(item[keyType].ToString());
				sb.Append(" [");
				sb.Append(item[keyMemory].ToString());
				sb.Append("] ");
				sb.Append(item[keyBattery].ToString());
				sb.Append("% ");
				sb.Append(item[keyDateTime].ToString());
				sb.Append(": ");
				sb.Append(item[keyMessage]);
				if(item.ContainsKey(keyException))
				{
					sb.Append(" Exception: ");
					sb.Append(item[keyException].ToString());
				}
				return sb.ToString();
			}
			catch(Exception)
			{
			}

			return null;
		}

		public static void configure(Hashtable item)
		{
			try
			{
				// The flag changes only when the key is present; any value other than valueTrue
				// turns file logging off.
				if(item.ContainsKey(keyDeviceLogFile))
				{
					if(item[keyDeviceLogFile].ToString() == valueTrue)
						Configuration.deviceLogfile		= true; 
					else
						Configuration.deviceLogfile		= false;
				}
			}
			catch(Exception)
			{
			}
		}

		public static void clean()
		{
			CapOldLogfiles(true);
		}

		/// <summary>
		/// Sends the current log file, then each .txt file in the old-log folder, each as its own
		/// device_log create action timed by the file's creation time. A failure is logged and
		/// stops the remaining uploads.
		/// </summary>
		public static void upload()
		{
			try
			{
				Hashtable		item		= new Hashtable();

				// get current logfile
				StreamReader	sr			= System.IO.File.OpenText(logfile);
				string			logData		= sr.ReadToEnd();
				sr.Close();

				item["log_data"]	= logData;
				item[keyTime]		= Utility.Epoch(System.IO.File.GetCreationTime(logfile)).ToString();
				Hashtable		action		= Action.BuildAction("device_log", "create", item);
				Action.ActionEventArgs	actionArgs	= new Action.ActionEventArgs(action);
				Action.Submit(null, actionArgs);

				// upload all old logs
				string			oldLogfileDir	= Path.GetDirectoryName(logfile) + @"\" + oldLogfiles;
				DirectoryInfo	directory		= new DirectoryInfo(oldLogfileDir);
				if(directory.Exists)
				{
					FileSystemInfo[]	fileSystemInfo	= directory.GetFileSystemInfos();
					foreach(FileSystemInfo fsi in fileSystemInfo)
					{
						//only upload .txt files
						if(fsi is FileInfo && fsi.Name.EndsWith(".txt"))
						{
							sr			= System.IO.File.OpenText(fsi.FullName);
							logData		= sr.ReadToEnd();
							sr.Close();

							item["log_data"]	= logData;
							item[keyTime]		= Utility.Epoch(fsi.CreationTime).ToString();
							action		= Action.BuildAction("device_log", "create", item);
							actionArgs	= new Action.ActionEventArgs(action);
							Action.Submit(null, actionArgs);
						}
					}
				}
			}
			catch(Exception e)
			{
				Log("Logger.upload", e);
			}
		}

		public static void Log(string content, DebugLevel level, System.Exception exception)
		{
			try
			{
				//This is a super special case to prevent the log progress
				//messge from getting easte around and then uploaded.  Do no fuk with this!
				if(content.StartsWith("[UI]"))
					return;

				// Such entries are neither stored, written nor announced.
				if(!EnsureSetup())
					return;

				lock (entries)
				{
					DateTime			now						= DateTime.Now;
					Hashtable			newEntry				= new Hashtable();

					newEntry[keyMemory]		= Utility.AvailableMemory.ToString();
					newEntry[keyBattery]	= Utility.BatteryPercentage.ToString();
					newEntry[keyTime]		= Utility.Epoch(now).ToString();
					newEntry[keyType]		= DebugLevelToString(level);
					newEntry[keyMessage]	= content;
					newEntry[keyDateTime]	= now.Day.ToString()+"-"+now.ToLongTimeString();
					if(exception != null)
					{
						newEntry[keyException]	= exception.ToString();
					}
					entries.Add(newEntry);
					string entry					= EntryToString(newEntry);
					// The file write happens only when formatting succeeded and file logging is
					// on; the entry stays in memory regardless.
					if(entry != null && (Configuration.deviceLogfile || forceFileLogging))
					{
						using(StreamWriter	sw			= System.IO.File.AppendText(logfile))
							sw.WriteLine(entry);
					}
					// Subscribers are reached through the shared State.logger instance, with a
					// null sender, while the entries lock is still held.
					if(State.logger.EntryAdded != null)
					{
						LoggerEventArgs	les		= new LoggerEventArgs(newEntry);
						State.logger.EntryAdded(null, les);
					}
				}
			}
			catch(Exception)
			{
			}
		}
		
		private static ArrayList	entries;

		public static Result get()
		{
			try
			{
				return new Result(entries);
			}
			catch(Exception)
			{
				return new Result(false);
			}
		}

		/// <summary>
		/// Returns only the newest maxSize characters. With 1000 characters and maxSize 400,
		/// characters 600 to 999 come back, which can start mid-entry.
		/// </summary>
		public static string GetAll(int maxSize)
		{
			try
			{
				StringBuilder			sb	= new StringBuilder();
				lock (entries)
				{
					foreach(Hashtable item in entries)
					{
						sb.Append(EntryToString(item));
						sb.Append("\n");
					}
				}
				if(sb.Length > maxSize)
					return sb.ToString(sb.Length - maxSize, maxSize);
				return sb.ToString();
			}
			catch(Exception e)
			{
				Log("Exception in Logger.GetAll", DebugLevel.Error, e);
			}
			return "";
		}
	}
}
