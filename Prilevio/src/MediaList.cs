using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.WindowsCE.Forms;

using AlvoVik;
using AlvoVik.Communications;

namespace Prilevio {
	/// <summary>
	/// Keeps media items newest-first by timestamp, mirrors each one in an on-disk cache, and runs
	/// a background thread that requests images outward from the item being viewed.
	/// </summary>
	public class MediaList : System.Collections.CollectionBase, IDisposable {

		private int CachePriority = 0;
		private int CurrentCenter = 0;
		private int RequestedCenter = 0;
		private bool Disposed = false;
		public bool Zoomed = false;

		public event MediaItemChangedEventHandler ItemChanged {
			// Both accessors lock this instance, so concurrent subscribe and unsubscribe calls
			// cannot lose a handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemChanged -= value; }
		}
		private MediaItemChangedEventHandler itemChanged;

		private PersistentItemCollection CachedItems;
		private int maxItems;
		private bool recenter = false;
		public bool Recenter {
			get {return recenter;}
			set {
				// Going from false to true wakes the centering thread. Before Initialize creates
				// the event, a request to set true is dropped and the flag stays false.
				if (!recenter && value == true) {
					if (CenterEvent != null) {
						recenter = true;
						CenterEvent.Set();
						return;
					}
				} else {
					recenter = value;
					return;
				}
			}
		}

		public bool Centering = false;
		public object CenterLock = new object();

		private Thread CenterThread;
		private AutoResetEvent CenterEvent;

		public string Location;
		public int MaxItems {
			get {return maxItems;}
			set {
				if (maxItems < value) {
					maxItems = value;
				} else
					maxItems = value;
			}
		}

		/// <summary>
		/// The event must exist before the thread starts because Centerer waits on it at once. Any
		/// failure is logged, and the list is then left without a centering thread.
		/// </summary>
		public void Initialize() {
			try {
				CachedItems = new PersistentItemCollection();
				if (Location == null)
					CachedItems.Location = "\\Application Data\\Prilevio\\Cache";
				else
					CachedItems.Location = Location;
				CachedItems.Extension = "jpg";

				CachedItems.Read();
				for (int i = 0; i < CachedItems.Count; i++) {
					if (CachedItems[i].Properties != null) {
						MediaItem m = new MediaItem();
						m.Properties = CachedItems[i].Properties;
						m.CachedItem = CachedItems[i];
						Add(m);
					}
					Utility.Yield();
				}
				CenterEvent = new AutoResetEvent(false);
				CenterThread = new Thread(new ThreadStart(Centerer));
				CenterThread.Priority = ThreadPriority.BelowNormal;
				CenterThread.Start();
			} catch (Exception x) {
				Logger.Log("MediaList.Initialize", x);
			}
		}

		public void NeedImage(int index) {
			try {
				if (index >= Count)
					return;

				// this is a magical algorithm that tries to keep some minimum amount
				// of memory available at all times.  it steps up and down in "thirds"
				// because calling the GC just slows everything down too much
				int multiplier = 1 + Utility.AvailableMemory / 10000000;
				multiplier = Math.Min(4, multiplier);
				int thirdmax = 100 * multiplier;
				int thirdhalfmax = 10 * multiplier;
				int thirdhalfmin = (multiplier - 1) * 2;

				// CachePriority is this item's rank in the current centering pass, where 0 is the
				// center, so items further out keep less.
				MediaItem m = this[index];
				m.Retrieving = false;
				// The four ranges do not overlap. With multiplier 1, only rank 0 reaches the
				// "everything" tier.
				if (CachePriority >= thirdmax) { // nothing cached
					m.KeepThumbnail = false;
					m.KeepBackingStream = false;
					m.KeepImage = false;
				}
				if (CachePriority > thirdhalfmax && CachePriority < thirdmax) { // thumbnails only
					m.KeepThumbnail = true;
					m.KeepBackingStream = false;
					m.KeepImage = false;
				}
				if (CachePriority <= thirdhalfmax && CachePriority > thirdhalfmin) { // downloads held back
					m.KeepThumbnail = true;
					m.KeepImage = false;
					if (Zoomed)
						m.KeepBackingStream = true;
					else
						m.KeepBackingStream = false;
				}
				if (CachePriority <= thirdhalfmin) { // everything continues
					m.KeepThumbnail = true;
					if (Zoomed) {
						m.KeepBackingStream = true;
						m.KeepImage = true;
					} else {
						m.KeepBackingStream = false;
						m.KeepImage = false;
					}
				}
				// Post-increment gives the next requested item the next rank. Centerer resets the
				// counter to 0 for each pass.
				m.CachePriority = CachePriority++;

				m.GetImage();
			} catch (Exception x) {
				Logger.Log("MediaList.NeedImage", x);
			}
		}

		/// <summary>
		/// This only records the target and wakes the thread. A pass runs only when the target
		/// differs from CurrentCenter or Recenter is set.
		/// </summary>
		public void Center(int index) {
			RequestedCenter = index;
			if (CenterEvent != null)
				CenterEvent.Set();
		}

		public void Centerer() {
			while (!Client.ExitApplication && !Disposed) {
				// Dispose sets the event, so the thread wakes here and leaves through the check
				// below.
				CenterEvent.WaitOne();
				if (Client.ExitApplication || Disposed)
					return;

				try {
					// This repeats while requests keep arriving, because a pass abandons itself as
					// soon as the target changes.
					while (CurrentCenter != RequestedCenter || Recenter) {
						// Add and the string indexer take the same lock, so neither runs while a
						// pass is in progress.
						lock (this.List) {
							Logger.Log("[UI] center start on " + RequestedCenter);
							int myCenter = RequestedCenter;
							Recenter = false;
							// Downloads are paused and the queue emptied so that the requests
							// below arrive in distance order. They are re-enabled after the loop.
							DownloadManager2.Active = false;
							DownloadManager2.Clear();
							// iterate in an orderly fashion on this thread
							int n = myCenter;
							int ctr = 1;
							CachePriority = 0;

							// always center first
							bool centered = false;
							NeedImage(n);

							// count iterations just so we know when we've exited for sure
							for (int i = List.Count; i > 0; i--) {
								if (Client.ExitApplication)
									return;
								if (myCenter != RequestedCenter || Recenter)
									break;
								centered = true;

								// go right, if we can
								if (n + ctr <= List.Count - 1) {
									NeedImage(n + ctr);
									centered = false;
								}
								// go left, if we can
								if (n - ctr >= 0) {
									NeedImage(n - ctr);
									centered = false;
								}

								if (centered)
									break;

								ctr++;
								Utility.Yield();
							}
							CurrentCenter = myCenter;
						}
					}
					Logger.Log("[UI] center stop");
					DownloadManager2.Active = true;
					DownloadManager2.Next();
				} catch (Exception c) {
					// The failed target is marked done so the loop does not retry it at once. The
					// sleep spaces out repeated failures.
					CurrentCenter = RequestedCenter;
					Logger.Log("Centerer", c);
					Thread.Sleep(5000);
				}
			}
		}


		/// <summary>
		/// Re-raises each item's Changed event with this list as the sender.
		/// </summary>
		private void item_Changed(object sender, MediaItemChangedEventArgs e) {
			if (itemChanged != null)
				itemChanged(this, e);
		}

		/// <summary>
		/// Takes object so it can be used as a thread callback. The parameter must be a Hashtable
		/// or the cast throws.
		/// </summary>
		public void UpdateThreadStub(object parameter) {
			Update((Hashtable) parameter);
		}
		/// <summary>
		/// Only items already in the list are updated. An unknown unique-id is ignored.
		/// </summary>
		public void Update(Hashtable item) {
			try {

				if (Client.ExitApplication) {
					return;
				}

				if (!Hash.AssertKey(item, "unique-id")) return;

				string uid = item["unique-id"].ToString();
				MediaItem mi = this[uid];
				if (mi != null) {
					if (item.ContainsKey("delete")) {
						if (mi.CachedItem != null)
							mi.CachedItem.Remove();
						Remove(mi);
						// The neighbours shift, so images are fetched again around the current
						// center.
						Recenter = true;
						return;
					} else if (Hash.AssertKey(item,"rotation") && Hash.AssertKey(mi.Properties,"rotation")
						&& mi.CachedItem != null && item["rotation"].ToString() != mi.Properties["rotation"].ToString()) {

						// this is a rotation request.  uncache and invalidate thumb, stream, and screen.
						mi.CachedItem.Remove();
						mi.KeepBackingStream = false;
						mi.KeepImage = false;
						mi.KeepThumbnail = false;
						mi.Purge();
						Recenter = true;
						mi.Properties = item;
					} else {
						mi.Properties = item;
					}

					// After the assignments above, item is the same table as mi.Properties.
					// Copying the open stream in keeps it from being dropped.
					if (mi.CachedItem != null) {
						if (mi.CachedItem.Properties.ContainsKey(
							PersistentItem.keyPersistedStream))
							item[PersistentItem.keyPersistedStream]
								= mi.CachedItem.Properties[PersistentItem.keyPersistedStream];

						// Both tables must carry modified-at. The xml file is rewritten only when
						// the value changes.
						if (item["modified-at"].ToString()
							!= mi.CachedItem.Properties["modified-at"].ToString()) {

							mi.CachedItem.Properties = item;
							mi.CachedItem.WriteProperties();
						}
					}
					item_Changed(this, new MediaItemChangedEventArgs(item));
				}
			} catch (Exception x) {
				Logger.Log("MediaList.Update", x);
			}
		}

		public MediaItem this[int index] {
			get {
				return((MediaItem) List[index]);
			}
			set {
				List[index] = value;
			}
		}
		/// <summary>
		/// This is a linear scan that locks the list and then each item. It returns null when
		/// nothing matches or the scan throws.
		/// </summary>
		public MediaItem this[string key] {
			get {
				try {

					lock (List) {
						for (int i = 0; i < Count; i++) {
							MediaItem m = this[i];
							if (m != null) {
								lock (m) {
									if (Hash.AssertKey(m.Properties, "unique-id")
										&& key == m.Properties["unique-id"].ToString())
										return m;
								}
							}
						}
					}
				} catch (Exception x) {
					Logger.Log("MediaList.Update", x);
				}

				return null;
			}
		}

		/// <summary>
		/// Returns -1 for a duplicate unique-id. A missing unique-id throws. Items without either
		/// time key are appended as they are.
		/// </summary>
		public int Add(MediaItem value) {
			lock (List) {
				if (this[value.Properties["unique-id"].ToString()] != null)
					return -1;

				if (!Hash.AssertKey(value.Properties, "seconds") && !Hash.AssertKey(value.Properties, "timestamp"))
					return List.Add(value);

				// Both keys end up holding the same value, and "seconds" wins if both are present.
				if (Hash.AssertKey(value.Properties, "seconds"))
					value.Properties["timestamp"] = value.Properties["seconds"];
				else
					value.Properties["seconds"] = value.Properties["timestamp"];
				int mystamp = int.Parse(value.Properties["timestamp"].ToString());

				// The new cache entry shares this same Properties table.
				if (value.CachedItem == null) {
					value.CachedItem = new PersistentItem();
					value.CachedItem.Properties = value.Properties;
					this.CachedItems.Add(value.Properties["unique-id"].ToString(), value.CachedItem);
				}

				// sort in reverse by time
				int i = 0;
				foreach (MediaItem m in this) {
					if (!Hash.AssertKey(m.Properties, "timestamp"))
						i++;
					else {
						int thisstamp = int.Parse(m.Properties["timestamp"].ToString());
						if (thisstamp <= mystamp) {
							List.Insert(i, value);
							Recenter = true;
							value.Changed +=
								new MediaItemChangedEventHandler(item_Changed);
							return i;
						} else {
							i++;
						}
					}
				}

				// Reached only when every item is newer, so the new one goes at the end.
				value.Changed +=
					new MediaItemChangedEventHandler(item_Changed);
				int newindex = List.Add(value);
				Recenter = true;
				return newindex;
			}
		}

		public int IndexOf(MediaItem value) {
			// Find the 0 based index of the requested entry.
			return(List.IndexOf(value));
		}

		public void Insert(int index, MediaItem value) {
			// Insert a new entry into the list.
			List.Insert(index, value);
		}

		public void Remove(MediaItem value) {
			// Remove the entry from the list.
			List.Remove(value);
		}

		public bool Contains(MediaItem value) {
			// If true, the list contains the specified item.
			return(List.Contains(value));
		}

		protected override void OnInsert(int index, object value) {
			// You can intercept this to include an event handler for 
			// validating this Record is being inserted to a proper list.
		}

		protected override void OnRemove(int index, object value) {
			// You can intercept this to include an event handler for 
			// validating this Record is being removed from a proper list.
		}

		protected override void OnSet(int index, object oldValue, object newValue) {
			// You can intercept this to include an event handler for 
			// validating this Record is being changed from its old value.
		}

		/// <summary>
		/// This is an exact type match, so subclasses of MediaItem are rejected.
		/// </summary>
		protected override void OnValidate(object value) {
			// You can intercept this to include an event handler for 
			// validating the Record is valid for this list
			if (value.GetType() != Type.GetType("Prilevio.MediaItem"))
				throw new ArgumentException("value must be of type MediaItem.", "value");
		}

		/// <summary>
		/// Disposed is set before the event is signalled so the woken thread sees it. Nulling the
		/// event stops later Center and Recenter calls from signalling.
		/// </summary>
		public void Dispose() {
			try {
				if (!Disposed) {
					Disposed = true;
					if (CenterEvent != null) {
						CenterEvent.Set();
						CenterEvent.Close();
					}
					CenterEvent = null;
					GC.SuppressFinalize(this);
				}
			} catch {}
		}
	}
}
