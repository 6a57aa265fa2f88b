/*
 * Runs HTTP downloads through a static two-list scheduler. Callers queue Download objects, and
 * Next moves them from the waiting queue to the running list and starts them until two are
 * running. Each download's completion event takes it off the running list and schedules Next
 * again. A Download fetches its url asynchronously, chaining reads of up to 8192 bytes into a
 * file, or into a memory stream that can be handed back through a Hashtable callback object.
 * Initialize must run before any other manager call, since both lists start null. Locks are always
 * taken queue first, then running list.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Threading;
using AlvoVik;

namespace AlvoVik.Communications
{
	public class DownloadManager2
	{
		private static ArrayList downloadQueue;
		private static ArrayList CurrentlyDownloading;
		/// <summary>
		/// Next stops filling once the running list holds this many. For example, with three queued
		/// and one running, one more starts and two stay queued.
		/// </summary>
		private static int MaxConcurrentDownloads = 2;
		/// <summary>
		/// When false, Next starts nothing and queued downloads wait; downloads already running
		/// carry on.
		/// </summary>
		public static bool Active=true;
		public static bool Initialize()
		{
			downloadQueue = new ArrayList();
			CurrentlyDownloading = new ArrayList();
			return true;
		}

        /// <summary>
        /// Drops the first download with a matching url, searching the queue before the running
        /// list; a queued match ends the search. A running match is taken off the list and stopped,
        /// so its later completion event removes nothing. Returns false when there is no match or
        /// when Initialize has not run, because locking a null list throws and the error is logged.
        /// </summary>
        public static bool Remove(string url)
        {
            try
            {
                lock (downloadQueue)
                {
                    for (int i = 0; i < downloadQueue.Count; i++)
                    {
                        Download download = (Download)downloadQueue[i];
                        if (download.url == url)
                        {
                            downloadQueue.RemoveAt(i);
                            return true;
                        }
                    }
                }

                lock(CurrentlyDownloading)
                    for (int i=0; i < CurrentlyDownloading.Count; i++)
                    {
                        Download download = (Download) CurrentlyDownloading[i];
                        if (download.url == url)
                        {
                            CurrentlyDownloading.RemoveAt(i);
                            download.Stop();
                            return true;
                        }
                    }
            }
            catch(Exception e)
            {
                Logger.Log("DownloadManager2.Remove",e);
            }
            return false;
        }
		/// <summary>
		/// Same as Add, but the download goes in at index 0, so it is the next one started.
		/// </summary>
		public static void AddAtFront(Download download)
		{
			try
			{
				lock(downloadQueue)
				{
					download.DownloadCompleted+=new DownloadEventHandler(download_DownloadCompleted);
					downloadQueue.Insert(0,download);
					Next();
				}
			}
			catch(Exception e)
			{
				Logger.Log("DownloadManager2.AddAtFront",e);
			}
		}
		/// <summary>
		/// Subscribes the manager to the download's completion before queuing it, then calls Next,
		/// which may start it at once.
		/// </summary>
		public static void Add(Download download)
		{
			try
			{
				lock(downloadQueue)
				{
					download.DownloadCompleted+=new DownloadEventHandler(download_DownloadCompleted);
					downloadQueue.Add(download);
					Next();
				}
			}
			catch(Exception e)
			{
				Logger.Log("DownloadManager2.Add",e);
			}
		}

        /// <summary>
        /// Empties the queue without stopping the downloads in it, then stops every running
        /// download and empties the running list; any failure is ignored.
        /// </summary>
        public static void Clear()
        {
            try
            {
                Logger.Log("[UI] DM2.CLEAR");
                downloadQueue.Clear();
                lock (CurrentlyDownloading)
                {
                    for (int i = 0; i < CurrentlyDownloading.Count; i++)
                    {
                        Download download = (Download)CurrentlyDownloading[i];
                        download.Stop();
                    }
                    CurrentlyDownloading.Clear();
                }
            }
            catch
            { }
        }

		private static void download_DownloadCompleted(object sender, DownloadEventArgs e)
		{
			try
			{
				// The finished download itself leaves the running list; a waiting copy of the same url
				// keeps its place in the queue.
				lock(CurrentlyDownloading)
					CurrentlyDownloading.Remove(sender);
				// Next runs on a pool thread, so a download that fails inside Start, which is
				// called from Next's loop, does not run Next again from within that loop.
				ThreadPool.QueueUserWorkItem(new WaitCallback(Next));
			}
			catch(Exception ex)
			{
				Logger.Log("DownloadManager2.completed",ex);
			}
		}
		private static void Next(object parameter)
		{
			Next();
		}
		/// <summary>
		/// Fills free slots from the queue head while holding the queue lock, so Add and Remove
		/// wait. Each download is put on the running list before Start, so a synchronous failure in
		/// Start finds it there and removes it.
		/// </summary>
		public static void Next()
		{
			try
			{
				if(!Active || State.exitApplication)
					return;

				lock(downloadQueue)
				{
					while(downloadQueue.Count>0 && CurrentlyDownloading.Count<MaxConcurrentDownloads)
					{
						Download download = ((Download)downloadQueue[0]);
						downloadQueue.RemoveAt(0);
						lock(CurrentlyDownloading)
						{
							CurrentlyDownloading.Add(download);
						}
						download.Start();
					}
				}
			}
			catch(Exception e)
			{
				Logger.Log("DownloadManager2.Next",e);
			}
		}
		public static void Close()
		{
		}
	}

	/// <summary>
	/// One HTTP fetch: Start sends the request, ResponseReceived opens the output and begins
	/// reading, DataReceived writes each chunk and reads again until a zero-byte read, and
	/// OnComplete raises DownloadCompleted.
	/// </summary>
	public class Download
	{
		const int bufferSize = 8192;
		private DownloadEventHandler downloadCompleted;
		/// <summary>
		/// Set true only after a read chain ends normally; every failure path leaves it false.
		/// </summary>
		private bool success=false;
		/// <summary>
		/// True only from the url-and-callback constructor; the body then goes to a MemoryStream
		/// instead of filename.
		/// </summary>
		private bool InMemory=false;
		private bool Aborted=false;
		private byte[] buffer;
		public string url;
		public string filename;
		private Object callbackObject;
		private HttpWebRequest request;
		private HttpWebResponse response;
		private Stream OutputStream;

		/// <summary>
		/// Both accessors are synchronized on the instance, so handlers can be added or removed
		/// from several threads.
		/// </summary>
		public event DownloadEventHandler DownloadCompleted
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add 
			{
				downloadCompleted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove 
			{
				this.downloadCompleted -= value;
			}
		}

		public Download(string urlIn, string fileInFullyQualified)
		{
			url = urlIn;
			filename = fileInFullyQualified;
			callbackObject = null;
			InMemory=false;
		}

		public Download(string urlIn, string fileInFullyQualified, object callback)
		{
			url = urlIn;
			filename = fileInFullyQualified;
			callbackObject = callback;
			InMemory=false;
		}

		public Download(string urlIn, object callback)
		{
			url = urlIn;
			callbackObject=callback;
			InMemory=true;
		}
		
		/// <summary>
		/// Returns as soon as the request is sent; the result arrives through ResponseReceived.
		/// False means the request could not be created; the completion event has then fired as
		/// failed, so a manager frees the download's slot.
		/// </summary>
		public bool Start()
		{
			try
			{
				request = (HttpWebRequest) HttpWebRequest.Create(url);
				request.BeginGetResponse(new AsyncCallback(ResponseReceived), this);
				return true;
			}
			catch(Exception e)
			{
				Logger.Log("Download.Start",e);
				OnComplete(this);
			}
			return false;
		}

		/// <summary>
		/// Marks the download aborted and failed; it does not close the request or the streams.
		/// </summary>
		public void Stop()
		{
			Aborted=true;
			success=false;
		}

		/// <summary>
		/// AsyncState is the Download passed by Start. Any failure closes what was opened and
		/// reports completion as failed.
		/// </summary>
		private void ResponseReceived(IAsyncResult result)
		{
			Download downloader=null;
			try
			{
				downloader = (Download) result.AsyncState;
				if(downloader ==null)
					throw new Exception("Download.ResponseReceived downloader is null");
				Utility.Yield();
				downloader.response = (HttpWebResponse) downloader.request.EndGetResponse(result);
				if(downloader.response==null)
					throw new Exception("Download.ResponseReceived response is null");
				Utility.Yield();
				String content_length = downloader.response.Headers["Content-Length"];
				// A response without a Content-Length header, such as a chunked one, gives -1.
				int fileSize = content_length == null ? -1 : int.Parse(content_length);
				downloader.buffer = new byte[bufferSize];
				Utility.Yield();
				Utility.Yield();
				downloader.response.GetResponseStream();
				Utility.Yield();
				if(downloader.InMemory)
				{
					downloader.OutputStream = new MemoryStream(8192);
				}
				else
				{
					downloader.OutputStream = new FileStream(downloader.filename, FileMode.Create);
				}
				Utility.Yield();
				downloader.response.GetResponseStream().BeginRead(downloader.buffer,0, bufferSize, new AsyncCallback(downloader.DataReceived), downloader);
				Utility.Yield();
			}
			catch(Exception e)
			{
				try
				{
					downloader.success=false;
				
					Logger.Log("Download.ResponseReceived " + downloader.filename,e);
					if(downloader !=null && downloader.response!=null)
						downloader.response.Close();
					if(downloader.OutputStream != null)
						downloader.OutputStream.Close();
				}
				catch
				{}
				try
				{
					downloader.OnComplete(downloader);
				}
				catch
				{
					Logger.Log("Download.ResponseReceived trying to call OnComplete", e);
				}
			}
		}

		/// <summary>
		/// A bytesRead of 0 means the body is finished; any other count is written and followed by
		/// another read into the same buffer.
		/// </summary>
		private void DataReceived(IAsyncResult result)
		{
			Download downloader=null;
			int bytesRead;
			try
			{
				downloader = (Download) result.AsyncState;
				bytesRead = downloader.response.GetResponseStream().EndRead(result);
				Thread.Sleep(1);
				downloader.OutputStream.Write(downloader.buffer, 0, bytesRead);
				Thread.Sleep(1);
				if (bytesRead > 0)
				{
					Thread.Sleep(1);
					downloader.response.GetResponseStream().BeginRead(downloader.buffer, 0, bufferSize, new AsyncCallback(downloader.DataReceived), downloader);
					Thread.Sleep(1);
				}
				else
				{
					// A finished in-memory download whose callback object is a Hashtable gets its
					// stream rewound and stored under memory-stream, left open for the handler;
					// any other stream is closed here.
					if(downloader.OutputStream is MemoryStream && downloader.callbackObject is Hashtable)
					{
						Hashtable h = (Hashtable) downloader.callbackObject;
						downloader.OutputStream.Seek(0, SeekOrigin.Begin);
						h["memory-stream"] = downloader.OutputStream;
					}
					else
					{
						downloader.OutputStream.Close();
						downloader.OutputStream=null;
					}
					try
					{
						Utility.Yield();
						downloader.response.Close();
					}
					catch
					{ }
					downloader.success=true;
					downloader.OnComplete(downloader);
				}
			}
			catch(Exception e)
			{
				try
				{
					Logger.Log("Download.DataReceived",e);
					// The file and the connection are released before the failure is reported.
					try
					{
						downloader.OutputStream.Close();
						downloader.response.Close();
					}
					catch
					{ }
					downloader.OnComplete(downloader);
				}
				catch(Exception e2)
				{
					Logger.Log("Download.DataReceived2",e2);
				}
			}
		}

		/// <summary>
		/// Exceptions thrown by handlers are logged here, so they never reach the read callbacks.
		/// </summary>
		private void OnComplete(Download downloader)
		{
			try
			{
				DownloadEventArgs e = new DownloadEventArgs(downloader.callbackObject, downloader.success);

				if(downloader.downloadCompleted!=null)
				{
					downloader.downloadCompleted(downloader,e);
					Utility.Yield();
				}
			}
			catch(Exception e)
			{
				Logger.Log("Download.OnComplete",e);
			}
		}
		
		private void OnError()
		{
		}
	}
	
	/// <summary>
	/// Item is the Download's callback object; success is whether the read chain finished normally.
	/// </summary>
	public class DownloadEventArgs :EventArgs
	{
		public object item;
		public bool success;

		public DownloadEventArgs(object itemIn, bool successIn)
		{
			item = itemIn;
			success = successIn;
		}
	}
}
