/*
 * A thumbnail strip control that draws Rows items of a MediaList side by side, starting at
 * StartIndex, and frames the focused item. Setting SubFocus clamps the index to the list, scrolls
 * StartIndex so the focused item stays visible, and starts a 200 ms timer. When that timer fires,
 * it asks the list to center on the focus and then repaints. Replacing Images, or a change to a
 * visible item, calls Invalidate through Invoke so the repaint runs on the control's thread.
 * AddImage sets Recenter, so the next SubFocus assignment restarts the timer even when the index
 * is unchanged.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Device = AlvoVik;

namespace Prilevio
{
  public class PictureStrip : EnhancedControl
  {
    /// <summary>
    /// Copied into ImageList.MaxItems only in the constructor, so changing it afterwards does not
    /// affect the existing list.
    /// </summary>
    public int MaxCachedImages = 20; 

    private MediaList ImageList;
    private Timer CenterTimer;

    /// <summary>
    /// Set by a successful AddImage and cleared when the timer fires.
    /// </summary>
    private bool Recenter = false;
    /// <summary>
    /// Holds the value passed to SetSubFocusSafe until SetSubFocusWorker applies it through Invoke.
    /// </summary>
    private int SubFocusSafe;
    /// <summary>
    /// Focus position relative to the first visible slot: with StartIndex 5 and FocusIndex 7 it
    /// reads 2. Assigning 1 requests SubFocus 6, which the setter then clamps.
    /// </summary>
    private int FocusIndex = 0;            public int VisualSubFocus
    {
      get
      {
        return FocusIndex - StartIndex;
      }
      set
      {
        SubFocus = StartIndex + value;
      }
    }

    public int Rows = 1;
    /// <summary>
    /// The SubFocus setter keeps FocusIndex within StartIndex to StartIndex + Rows - 1 whenever the
    /// list is non-empty.
    /// </summary>
    public int StartIndex = 0;

    public Size ImageSize;
    private Image defaultImage;
    public Image DefaultImage
    {
      get
      {
        return defaultImage;
      }
      set
      {
        defaultImage = value;
      }
    }

    public MediaList Images
    {
      get
      {
        return ImageList;
      }
      set
      {
        ImageList = value;
        // A newly assigned list gets no ItemChanged handler here; only the constructor's list is
        // subscribed.
        this.Invoke(new EventHandler(this.InvalidateInvoke));
      }
    }

    public PictureStrip()
    {
      try
      {
        ImageList = new MediaList();
        // Item changes cause a repaint only when the changed item is in a visible slot (see
        // ImageList_ItemChanged).
        ImageList.ItemChanged += new MediaItemChangedEventHandler(ImageList_ItemChanged);
        ImageList.MaxItems = MaxCachedImages;

        CenterTimer = new System.Windows.Forms.Timer();
        CenterTimer.Enabled = false;
        CenterTimer.Tick += new EventHandler(CenterTimer_Tick);
      }
      catch (Exception e)
      {
        throw new Exception("Cannot constuct PictureStrip", e);
      }
    }

    private void CenterTimer_Tick(object sender, EventArgs e)
    {
      try
      {
        // Disabling first makes each focus change produce a single tick.
        CenterTimer.Enabled = false;
        Recenter = false;
        ImageList.Center(FocusIndex);
        Invalidate();
      }
      catch { }
    }

    private void ImageList_ItemChanged(object sender, MediaItemChangedEventArgs e)
    {
      try
      {
        Hashtable medium = e.item;
        // Only visible slots are checked, and items are matched by reference to their Properties
        // table, so changes to items off-screen trigger no repaint.
        for (int i = StartIndex; i < StartIndex + Rows; i++)
        {
          if (ImageList[i].Properties == medium)
          {
            this.Invoke(new EventHandler(this.InvalidateInvoke));
            break;
          }
        }
      }
      catch { }
    }

    public void InvalidateInvoke(object sender, EventArgs e)
    {
      Invalidate();
    }

    public int AddImage(MediaItem item)
    {
      try
      {
        int ret = ImageList.Add(item);

        // A return value of -1 is treated as a failed Add, and Recenter is left unchanged.
        if (ret != -1)
        {
          Recenter = true;
        }
        return ret;
      }
      catch { }
      // An exception yields -1, as a failed Add does.
      return -1;
    }

    /// <summary>
    /// The field is written before Invoke, so the worker on the control's thread reads the new
    /// value.
    /// </summary>
    public void SetSubFocusSafe(int value)
    {
      SubFocusSafe = value;
      this.Invoke(new EventHandler(this.SetSubFocusWorker));
    }

    private void SetSubFocusWorker(object sender, EventArgs e)
    {
      SubFocus = SubFocusSafe;
    }

    public int SubFocus
    {
      get
      {
        return FocusIndex;
      }

      set
      {
        // With no items, the value is stored unclamped, StartIndex is left as is and no timer
        // starts.
        if (ImageList == null || ImageList.Count == 0)
        {
          FocusIndex = value;
          return;
        }

        Device.Logger.Log("[UI] PictureStrip.SubFocus enter");

        // Clamp example: with Count 10, the value 12 becomes 9 and the value -3 becomes 0.
        value = Math.Max(0, value);
        value = Math.Min(value, ImageList.Count - 1);

        if (FocusIndex != value || Recenter)
        { 
          CenterTimer.Enabled = false;

          FocusIndex = value;

          // Scroll example: with Rows 3, StartIndex 0 and focus 4, StartIndex becomes 2, which
          // shows items 2 to 4. A focus below StartIndex becomes the first slot.
          if (FocusIndex >= StartIndex + Rows) StartIndex = FocusIndex - Rows + 1;
          if (FocusIndex < StartIndex) StartIndex = FocusIndex;

          // Disabling and then re-enabling restarts the interval, so fast focus changes center
          // only once, 200 ms after the last change.
          CenterTimer.Interval = 200;
          CenterTimer.Enabled = true;
          
          Invalidate();
        }

        Device.Logger.Log("[UI] PictureStrip.SubFocus exit");
      }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
      try
      {
        if (!this.Visible) return;

        // Black when the control has focus, dim gray otherwise.
        if (this.Focused)
        {
          SolidBrush bgFill = new SolidBrush(Color.Black);
          e.Graphics.FillRectangle(bgFill, 0, 0, this.Width, this.Height);
          bgFill.Dispose();
        }
        else
        {
          SolidBrush bgFill = new SolidBrush(Color.DimGray);
          e.Graphics.FillRectangle(bgFill, 0, 0, this.Width, this.Height);
          bgFill.Dispose();
        }
      }
      catch { }
    }
    
    protected override void OnPaint(PaintEventArgs e)
    {
      try
      {
        if (!this.Visible) return;

        // With an empty list, a text placeholder is drawn in place of thumbnails.
        if (this.ImageList == null || ImageList.Count == 0)
        {
          using (Font font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold))
          using (SolidBrush brush = new SolidBrush(this.Focused ? Color.DimGray : Color.DarkGray))
            e.Graphics.DrawString(
                "syncing",
                font,
                brush,
                50,
                1);

          return;
        }

            // Width is split into Rows equal slots, with each image centered in its slot. Example:
            // Width 248, padding 4, Rows 3 gives imageArea 80. With ImageSize.Width 64, images
            // start at x 12, 92 and 172.
            int padding = Client.Hires ? 8 : 4;
            int imageArea = ((Width - padding * 2) / Rows);
            int imageStart = (imageArea - ImageSize.Width) / 2 + padding;

            for (int i = StartIndex; i < ImageList.Count && i < StartIndex + Rows; i++)
            {
              Image thumb = null;

              if (i < ImageList.Count)
              {
                MediaItem item = ImageList[i];
                thumb = item.Thumbnail;
              }

              // Falls back to DefaultImage. If both are null, only the frame lines are drawn.
              if (thumb == null) thumb = DefaultImage;

              if (thumb != null)
              {
                  // In Hires mode the thumbnail is scaled to ImageSize; otherwise it is drawn at
                  // its own size.
                  if (Client.Hires)
                  {
                      e.Graphics.DrawImage(thumb, new Rectangle(imageStart, padding, ImageSize.Width, ImageSize.Height), new Rectangle(0, 0, thumb.Width, thumb.Height), GraphicsUnit.Pixel);
                  }
                  else
                  {
                    e.Graphics.DrawImage(thumb, imageStart, padding);
                  }
              }

                Rectangle outline = new Rectangle(imageStart, padding, ImageSize.Width - 1, ImageSize.Height - 1);
                Pen drawPen;

                // Without focus, each image gets a one-pixel shadow along its bottom and right
                // edges.
                if (!this.Focused)
                {
                    drawPen = new Pen(Color.Black);
                    e.Graphics.DrawLine(drawPen, imageStart + 1, ImageSize.Height + padding, imageStart + ImageSize.Width, ImageSize.Height + padding);
                    e.Graphics.DrawLine(drawPen, imageStart + ImageSize.Width, padding + 1, imageStart + ImageSize.Width, ImageSize.Height + padding);
                    drawPen.Dispose();
                }

                // The focused item gets two frames: light gray 2 px outside the image, then dark
                // gray 3 px outside it.
                if (this.Focused && this.Focusable && i == this.SubFocus)
                {
                    outline.Inflate(2, 2);
                    drawPen = new Pen(Color.LightGray);
                    e.Graphics.DrawRectangle(drawPen, outline);
                    drawPen.Dispose();

                    outline.Inflate(1, 1);
                    drawPen = new Pen(Color.DarkGray);
                    e.Graphics.DrawRectangle(drawPen, outline);
                    drawPen.Dispose();
                }

                imageStart += imageArea;
            }
      }
      catch { }
    }

  }
}
