// Stand-in for Microsoft.WindowsMobile.Forms.ChooseContactDialog: a dialog listing the contacts of
// the device's contact store (PocketOutlook stand-in) that have every required property; OK picks
// the selected one.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.Forms
{
	public class ChooseContactDialog
	{
		public ContactProperty[] RequiredProperties { get; set; }

		/// <summary>Whether to hide the choice of making a new contact; the stand-in offers none.</summary>
		public bool HideNew { get; set; }

		public Contact SelectedContact { get; private set; }

		public DialogResult ShowDialog()
		{
			List<Contact> contacts = new List<Contact>();
			using (OutlookSession session = new OutlookSession())
				for (int i = 0; i < session.Contacts.Items.Count; i++)
				{
					Contact contact = session.Contacts.Items[i];
					if (RequiredProperties == null || RequiredProperties.All(p => contact.Properties[p.ToString()] != null))
						contacts.Add(contact);
				}
			using (Form form = new Form())
			{
				ListBox list = new ListBox { Dock = DockStyle.Fill };
				foreach (Contact contact in contacts)
					list.Items.Add(contact.FileAs + " " + contact.Email1Address);
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
				list.DoubleClick += delegate { form.DialogResult = DialogResult.OK; };
				form.Text = "Choose Contact";
				form.Controls.AddRange(new Control[] { list, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				DialogResult result = form.ShowDialog();
				if (result != DialogResult.OK || list.SelectedIndex < 0)
					return DialogResult.Cancel;
				SelectedContact = contacts[list.SelectedIndex];
				return DialogResult.OK;
			}
		}
	}
}
