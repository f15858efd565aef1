using System;
using System.Net.PeerToPeer.Collaboration;
using System.Windows.Forms;

namespace Scribe
{
    /// <summary>The side bar's "Contacts" panel: the people this user added to People Near Me contacts.</summary>
    public class ContactsControl : ScribeControl
    {
        private TreeView ContactTree;

        public ContactsControl()
        {
            ContactTree = new TreeView();
            ContactTree.Dock = DockStyle.Fill;
            ContactTree.Name = "ContactTree";
            ImageList images = new ImageList();
            images.Images.Add(Scribe.Properties.Resources.NormPNM);
            images.Images.Add(Scribe.Properties.Resources.SelectedPNM);
            ContactTree.ImageList = images;
            Controls.Add(ContactTree);
            Name = "ContactsControl";
            PeerCollaboration.ContactManager.CreateContactCompleted += new EventHandler<CreateContactCompletedEventArgs>(ContactManager_CreateContactCompleted);
            FillContacts();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PeerCollaboration.ContactManager.CreateContactCompleted -= new EventHandler<CreateContactCompletedEventArgs>(ContactManager_CreateContactCompleted);
            }
            base.Dispose(disposing);
        }

        private void FillContacts()
        {
            ContactTree.Nodes.Clear();
            foreach (PeerContact c in PeerCollaboration.ContactManager.GetContacts())
                ContactTree.Nodes.Add(c.Nickname, c.Nickname, 0, 1);
        }

        private void ContactManager_CreateContactCompleted(object sender, CreateContactCompletedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<CreateContactCompletedEventArgs>(ContactManager_CreateContactCompleted), sender, e);
                return;
            }
            if (e.Error != null)
                MessageBox.Show(e.Error.Message, "Add To Contacts");
            FillContacts();
        }
    }
}
