/*
 * Holds one photo or video item's picture in up to three forms: a decoded full image, a square
 * thumbnail and the stream it was decoded from. Each form is kept or dropped according to its own
 * Keep flag. GetImage decides whether anything must be loaded, then does one of three things:
 * decodes a stream it already holds, loads from a file or from a stream the cached item has
 * persisted, or queues a download. All decoding goes through CreateImagesFromStream, which builds
 * the image, shrinks it if it is large, builds the thumbnail and raises Changed. Downloads finish
 * on a thread-pool thread and hand their data to the cached item. Like every GetImage call, they
 * end in Purge, which frees whatever is not marked to keep.
 */
using System;
using System.IO;
using AlvoVik;
using AlvoVik.Communications;

using System.Drawing;
using System.Collections;
using Microsoft.WindowsCE.Forms;
using System.Threading;

namespace Prilevio
{
    public class MediaItem : IDisposable
    {
        public const string keyMemoryStream = "memory-stream";
        /// <summary>
        /// Limit on width times height above which a decoded image is shrunk by CreateFullView; 640
        /// by 480 gives 307200, which exceeds it.
        /// </summary>
        private const int MaxPixelsInImage = 102400;

        /// <summary>
        /// Describes the item: GetImage reads its "file" and "url" keys, and Purge clears its
        /// keyMemoryStream entry when dropping the backing stream.
        /// </summary>
        public Hashtable Properties;
        public Size ImageSize;
        /// <summary>
        /// Shared by every item and must be set before decoding, because CreateThumbnail and
        /// CreateFullView size their new bitmaps from these values.
        /// </summary>
        public static Size ThumbnailSize;
        public static Size FullViewSize;
        public Image Image;
        private Stream BackingStream;
        public Image Thumbnail;
        /// <summary>
        /// Cleared after a failed load; once false, GetImage stops trying the "file" source, though
        /// it still tries the "url" source.
        /// </summary>
        private bool OkToGet = true;
        /// <summary>
        /// These flags tell Purge which of the three forms to retain, and GetImage treats a missing
        /// kept form as a reason to load.
        /// </summary>
        public bool KeepImage;
        public bool KeepBackingStream;
        public bool KeepThumbnail;
        internal PersistentItem CachedItem;
        public bool Retrieving = false;
        private int CachedPriority = 0;

        public int CachePriority
        {
            get { return CachedPriority; }
            set { CachedPriority = value; }
        }

        /// <summary>
        /// Decodes from the retained stream on a thread-pool thread and returns at once, so Changed
        /// is raised from that pool thread.
        /// </summary>
        public void EnsureLargeImage()
        {
            if (Image == null && BackingStream != null)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(CreateImagesFromStreamThreadStub), BackingStream);
            }
        }

        public void GetImage()
        {
            try
            {
                // Loading is needed when a form marked to keep is missing or the cached item
                // reports it is not cached; otherwise the method returns and only Purge runs.
                bool conditionsToGetImage = false;
                if (Image == null && KeepImage)
                {
                    conditionsToGetImage = true;
                }

                if (BackingStream == null && KeepBackingStream)
                {
                    conditionsToGetImage = true;
                }

                if (Thumbnail == null && KeepThumbnail)
                {
                    conditionsToGetImage = true;
                }

                if (!conditionsToGetImage && !CachedItem.Cached)
                {
                    conditionsToGetImage = true;
                }

                if (!conditionsToGetImage)
                {
                    return;
                }

                // A stream already held is decoded directly, without going back to the file or the
                // network.
                if (Image == null && BackingStream != null)
                {
                    CreateImagesFromStream(BackingStream);
                    return;
                }

                // The persisted stream is preferred, and the path is the fallback. No return
                // follows this branch, so if BackingStream is still null and a "url" key exists,
                // the URL branch runs as well.
                if (OkToGet && BackingStream == null && Hash.AssertKey(Properties, "file") && !Retrieving)
                {
                    CachedItem.GetStream();
                    if (Hash.AssertKey(CachedItem.Properties, "persisted-stream"))
                    {
                        LoadImage(CachedItem.Properties["persisted-stream"]);
                    }
                    else
                    {
                        LoadImage(Properties["file"].ToString());
                    }
                }

                if (BackingStream == null && Hash.AssertKey(Properties, "url") && !Retrieving)
                {
                    // DownloadImage only queues the request; the result arrives later through
                    // download_DownloadCompleted.
                    if (KeepThumbnail || KeepBackingStream || KeepImage || !CachedItem.Cached)
                    {
                        CachedItem.GetStream();
                        if (Hash.AssertKey(CachedItem.Properties, "persisted-stream"))
                        {
                            LoadImage(CachedItem.Properties["persisted-stream"]);
                        }
                        else
                        {
                            DownloadImage(Properties["url"].ToString());
                        }
                    }
                    return;
                }
            }
            catch
            {
                OkToGet = false;
            }
            finally
            {
                // Runs on every path, including the early returns, so any form not marked to keep
                // is released right after it is built.
                Purge();
            }
        }

        private void FreeImage()
        {
            if (Image != null)
            {
                Image.Dispose();
            }
        }

        public void DownloadImage(string url)
        {
            try
            {
                Download d = new Download(url, Properties);
                d.DownloadCompleted += new DownloadEventHandler(download_DownloadCompleted);
                DownloadManager2.Add(d);
            }
            catch
            {
            }
        }

        void CreateImagesFromStreamThreadStub(object parameter)
        {
            CreateImagesFromStream((Stream)parameter);
        }

        void CreateImagesFromStream(Stream input)
        {
            CreateImagesFromStream(input, true);
        }

        /// <summary>
        /// Builds only what is missing: the image if Image is null and the thumbnail if Thumbnail
        /// is null, yielding between steps. Changed is raised only when notify is true and there
        /// are subscribers. Failures such as running out of memory are logged, and whatever was
        /// already built is kept.
        /// </summary>
        void CreateImagesFromStream(Stream input, bool notify)
        {
            try
            {
                Logger.Log("[UI] CreateImagesFromStream enter");

                if (Image == null)
                {
                    Utility.Yield();
                    Image = new Bitmap(input);
                    // A photo larger than the screen is scaled to the screen's width.
                    if (Image.Width * Image.Height > MaxPixelsInImage)
                        CreateFullView();
                    Utility.Yield();
                }

                Utility.Yield();
                if (this.Thumbnail == null)
                {
                    CreateThumbnail();
                    Utility.Yield();
                }

                if (Changed != null)
                {
                    if (notify)
                    {
                        Logger.Log("[UI] MediaItem calling changed");
                        Changed(this, new MediaItemChangedEventArgs(Properties));
                    }
                }
                Logger.Log("[UI] CreateImagesFromStream exit");

            }
            catch (Exception ex)
            {
                Logger.Log("CreateImagesFromStream - probably not enough memory", ex);
            }
        }

        void LoadImage(object parameter)
        {
            try
            {
                if (parameter is Stream)
                {
                    if (parameter is FileStream)
                    {
                        // The file is copied whole into a read-only MemoryStream so the cached
                        // item's file stream can be released at once.
                        FileStream fs = (FileStream)parameter;
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, (int)fs.Length);
                        MemoryStream ms = new MemoryStream(buffer, false);
                        BackingStream = ms;
                        CachedItem.ReleaseStream();
                    }
                    else
                    {
                        BackingStream = (Stream)parameter;
                    }
                    CreateImagesFromStream(BackingStream);
                    return;
                }
                else
                {
                    string filename = (string)parameter;
                    Logger.Log("LoadImage " + filename);

                    FileInfo fi = new FileInfo(filename);
                    Stream fileStream = null;
                    // For files over 40000 bytes, Utility.GetJpgThumb is tried first; a result
                    // becomes the backing stream, and the full file is decoded only if no image
                    // came of it.
                    if (fi.Length > 40000)
                    {
                        MemoryStream thumb;
                        using (FileStream fs = new FileStream(filename, FileMode.Open))
                            thumb = Utility.GetJpgThumb(fs);
                        if (thumb != null)
                        {
                            BackingStream = thumb;
                            CreateImagesFromStream(thumb);
                        }
                    }
                    if (Image == null)
                    {
                        // This direct file stream is closed after decoding and is never kept as
                        // BackingStream.
                        fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                        this.CreateImagesFromStream(fileStream);
                        fileStream.Close();
                    }
                }
            }
            catch(Exception ex)
            {
                OkToGet = false;
                Logger.Log("MediaItem.LoadImage",ex);
            }
            finally
            {
                // Retrieving is reset whether loading succeeded or failed.
                Retrieving = false;
            }
        }

        void CreateThumbnail()
        {
            try
            {
                Logger.Log("[UI] CreateThumbnail enter");

                // Takes the largest centered square and scales it to ThumbnailSize; for 640 by 480
                // that square is 480 pixels wide, starting at x 80, y 0.
                int smallerSize = Math.Min(Image.Height, Image.Width);

                int xOffset = Image.Width / 2 - smallerSize / 2;
                int yOffset = Image.Height / 2 - smallerSize / 2;

                if (Thumbnail != null)
                {
                    Thumbnail.Dispose();
                }

                this.Thumbnail = new Bitmap(ThumbnailSize.Width, ThumbnailSize.Height);
                Graphics g = Graphics.FromImage(Thumbnail);
                Rectangle destRect = new Rectangle(0, 0, Thumbnail.Width, Thumbnail.Height);
                Rectangle sourceRect = new Rectangle(xOffset, yOffset, smallerSize, smallerSize);
                g.DrawImage(Image, destRect, sourceRect, GraphicsUnit.Pixel);
                g.Dispose();
                Thread.Sleep(1);
                Logger.Log("[UI] CreateThumbnail exit");
            }
            catch
            {
            }
        }

        void CreateFullView()
        {
            try
            {
                Logger.Log("[UI] CreateFullView enter");

                // The aspect ratio is kept: with a FullViewSize width of 240, a 640 by 480 image
                // has a ratio of about 2.67 and becomes 240 by 180, and the original is disposed.
                float shrinkRatio = (float)Image.Width / (float)FullViewSize.Width;
                Size newImageSize = new Size(FullViewSize.Width, (int)(Image.Height / shrinkRatio));

                Bitmap smallerImage = new Bitmap(newImageSize.Width, newImageSize.Height);
                Graphics g = Graphics.FromImage(smallerImage);
                Rectangle destRect = new Rectangle(0, 0, smallerImage.Width, smallerImage.Height);
                Rectangle sourceRect = new Rectangle(0, 0, Image.Width, Image.Height);
                g.DrawImage(Image, destRect, sourceRect, GraphicsUnit.Pixel);
                g.Dispose();
                Image.Dispose();
                this.Image = smallerImage;
                Thread.Sleep(1);
                Logger.Log("[UI] CreateFullView exit");
            }
            catch 
            {
            }
        }

        void download_DownloadCompleted(object sender, DownloadEventArgs e)
        {
            // Hands completion to a thread-pool thread so decoding does not run on the thread that
            // raised the event.
            ThreadPool.QueueUserWorkItem(new WaitCallback(DownloadCompleted), e);
        }

        void DownloadCompleted(object parameter)
        {
            try
            {
                DownloadEventArgs e = (DownloadEventArgs)parameter;
                if (e != null && e.item != null && e.item is Hashtable)
                {
                    Hashtable item = (Hashtable)e.item;
                    if (e.success)
                    {
                        Logger.Log("[UI] Media DownloadCompleted enter " + item["url"].ToString());
                        if (item.ContainsKey("thumber"))
                        {
                            // An item carrying "thumber" is rejected by throwing into the catch
                            // below. There it is logged, nothing is decoded, and the finally block
                            // still resets Retrieving.
                            throw new Exception();
                        }

                        // Takes the same lock as Purge; Purge's nested lock on the same thread is
                        // allowed because Monitor locks are re-entrant.
                        lock (this)
                        {
                            MemoryStream ms = (MemoryStream)item[keyMemoryStream];
                            CreateImagesFromStream(ms);
                            // Only the thumbnail is kept from a download; the full image is
                            // dropped once it has been decoded, unless a caller keeps it.
                            if (Image != null && !KeepImage)
                            {
                                Image.Dispose();
                                Image = null;
                            }
                            Thread.Sleep(1);

                            // Clears the download's own reference to the stream now that this item
                            // handles it.
                            item[keyMemoryStream] = null;

                            // The cached item is given this very Properties table, so the
                            // "persisted-stream" entry written next also appears in Properties.
                            // That entry exists only while Set runs and is cleared on both
                            // branches below.
                            CachedItem.Properties = Properties;
                            CachedItem.Properties["persisted-stream"] = ms;
                            CachedItem.Set();

                            // The stream is kept as BackingStream only when requested; otherwise
                            // it is closed here.
                            if (this.KeepBackingStream)
                            {
                                this.BackingStream = ms;
                                CachedItem.Properties["persisted-stream"] = null;
                            }
                            else
                            {
                                ms.Close();
                                CachedItem.Properties["persisted-stream"] = null;
                            }

                            Purge();
                        }
                    }
                    else
                    {
                        Logger.Log("[UI] Media DownloadCompleted failed " + item["url"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("MediaItem.DownloadComplete",ex);
            }
            finally
            {
                Retrieving = false;
                Logger.Log("[UI] Media DownloadCompleted exit");
            }
        }

        #region IDisposable Members

        public event MediaItemChangedEventHandler Changed;

        /// <summary>
        /// Under the item's lock, releases each form whose Keep flag is false. Dropping the backing
        /// stream also clears the keyMemoryStream entry and has the cached item release its stream.
        /// </summary>
        public void Purge()
        {
            try
            {
                lock (this)
                {
                    if (Image != null && !this.KeepImage)
                    {
                        Utility.Yield();
                        Image.Dispose();
                        Utility.Yield();
                        Image = null;
                    }
                    if (this.BackingStream != null && !this.KeepBackingStream)
                    {
                        Utility.Yield();
                        BackingStream.Close();
                        Properties[keyMemoryStream] = null;
                        CachedItem.ReleaseStream();
                        BackingStream = null;
                        Utility.Yield();
                        Logger.Log("[UI] MediaItem purging backing stream");
                    }
                    if (Thumbnail != null && !this.KeepThumbnail)
                    {
                        Utility.Yield();
                        Thumbnail.Dispose();
                        Utility.Yield();
                        Thumbnail = null;
                        Logger.Log("[UI] MediaItem purging thumbnail");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("MediaItem.Purge", ex);
            }
        }

        /// <summary>
        /// Explicit implementation, callable only through IDisposable; it disposes and clears both
        /// bitmaps regardless of the Keep flags.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                if (Image != null)
                {
                    Image.Dispose();
                    Image = null;
                }
                if (Thumbnail != null)
                {
                    Thumbnail.Dispose();
                    Thumbnail = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("MediaItem.Dispose",ex);
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries the item's Properties table as the same reference that was passed in, not a copy.
    /// </summary>
    public class MediaItemChangedEventArgs : EventArgs
    {
        public Hashtable item;

        public MediaItemChangedEventArgs(Hashtable itemIn)
        {
            item = itemIn;
        }
    }
}
