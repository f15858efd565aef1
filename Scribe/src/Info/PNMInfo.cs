/*
 * Exposes the local peer identity used by the collaboration features. PeerObject is built lazily
 * from the entry assembly's GuidAttribute with fixed application data and cached once it has been
 * built. The user name and contact come straight from the ContactManager local contact on every
 * read.
 */
using System;
using System.Reflection;
using System.Net.PeerToPeer.Collaboration;
using System.Text;
using System.Runtime.InteropServices;

namespace Scribe.Info
{
    public static class PNMInfo
    {
        private static PeerObject _PeerObject;

        /// <summary>
        /// Gets the Peer Near Me (PNM) peer object, built from the
        ///  entry assembly's GUID.
        /// </summary>
        /// <returns>Returns null if cannot get the desired an object
        ///           type.</returns>
        public static PeerObject PeerObject
        {
            get
            {
                // While the object is unset, each read retries the build, so an earlier failure or
                // a missing GuidAttribute is not cached.
                if (_PeerObject == null)
                {
                    try
                    {
                        // Get the entry assembly of the application.
                        object[] attributes =
                            Assembly.GetEntryAssembly().GetCustomAttributes(
                                typeof(GuidAttribute), false);

                        // If the entry assembly has no GuidAttribute, the property keeps returning
                        // null.
                        if (attributes.Length > 0)
                        {
                            // Get the GuidAttribute of the this application.
                            GuidAttribute guidAttribute =
                                (GuidAttribute)attributes[0];

                            // Get a new object type GUID.
                            Guid guid = new Guid(guidAttribute.Value);

                            // Register the object in all peer scopes.
                            byte[] application_data = Encoding.Unicode.GetBytes("Scribe");
                            if (application_data != null)
                                _PeerObject = new PeerObject(guid, application_data, PeerScope.All);
                        }
                    }
                    catch { /* Do nothing, the peer object stays unset */ }
                }
                return _PeerObject;
            }
        }

        public static string LocalUserName
        {
            // Read live on every access, so it reflects the current nickname; Group relies on this
            // to detect renames.
            get { return ContactManager.LocalContact.Nickname; }
        }
        
        public static PeerContact LocalPeerUser
        {
            get { return ContactManager.LocalContact;}
        }
        
    }
}
