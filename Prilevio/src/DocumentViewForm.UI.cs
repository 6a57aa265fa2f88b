using System;
using System.Collections;
using System.Drawing;

namespace Prilevio
{
    public partial class DocumentViewForm
    {
        /// <summary>
        /// Shows the current photo, its title and whether it is public, and names the privacy
        /// action in the menus after the state the photo would change to. A photo not decoded yet
        /// is asked for; its Changed event brings the form back here.
        /// </summary>
        private void UpdateUI()
        {
            try
            {
                MediaItem item = CurrentMediaItem;
                if (item == null)
                    return;
                Hashtable p = item.Properties;

                if (item.Image == null)
                    item.EnsureLargeImage();
                Picture.Image = item.Image;

                ControlTitle.Text = AlvoVik.Hash.AssertKey(p, "title") ? p["title"].ToString() : "";
                ControlTitle.Top = ClientSize.Height - ControlTitle.Height;
                ControlTitle.Visible = !ControlTitleEdit.Visible;

                bool isPublic = AlvoVik.Hash.AssertKey(p, "private") && p["private"].ToString().ToLower() == "false";
                miLeft.Text = isPublic ? "Private" : "Public";
                PublicMenuControl.Text = isPublic ? "Set as Private" : "Set as Public";
                miLeft.Enabled = PublicMenuControl.Enabled = !p.ContainsKey("dashcast");
                PublicIcon.Location = new Point(Width - PublicIcon.Width - 2, 2);
                PublicIcon.Visible = isPublic;
                PublicIcon.BringToFront();
            }
            catch (Exception ex)
            {
                AlvoVik.Logger.Log("DocumentViewForm.UpdateUI", ex);
            }
        }

        /// <summary>
        /// Shows FadeLabel over the photo; FadeTimer hides it again after 2 s and one more 3 s
        /// period.
        /// </summary>
        private void FadeMessage()
        {
            FadeLabel.Visible = true;
            FadeLabel.BringToFront();
            FadeCount = 1;
            FadeTimer.Enabled = false;
            FadeTimer.Interval = 2000;
            FadeTimer.Enabled = true;
        }
    }
}
