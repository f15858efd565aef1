// Stand-in for System.Net.PeerToPeer.Collaboration ("People Near Me", a Windows service that Mono lacks).
// "Near me" is this machine: each signed-in program publishes its presence as a file in a shared folder
// (PNM_DIR, default <temp>/PeopleNearMe): its process id, nickname and published objects. Ten times a
// second each program reads the folder and raises PeerNearMeChanged (Added, Deleted, Updated)
// for what changed; a file whose process has ended is removed. The local nickname, contacts and
// registered applications are kept per user in <ApplicationData>/PeopleNearMe; the nickname starts
// from PNM_NICKNAME (or the user name), and writing that "nickname" file renames the user, as the
// Windows setting did. PNM_OFF=1 leaves sign-in off. Only the members Scribe calls are here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Net.PeerToPeer
{
    public class PeerToPeerException : Exception
    {
        public PeerToPeerException(string message) : base(message) { }
        public PeerToPeerException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace System.Net.PeerToPeer.Collaboration
{
    public enum PeerScope { None = 0, NearMe = 1, Internet = 2, All = 3 }
    public enum PeerChangeType { Added, Deleted, Updated }
    public enum PeerApplicationRegistrationType { CurrentUser, AllUsers }

    public class PeerObject
    {
        public PeerObject() { Id = Guid.NewGuid(); PeerScope = PeerScope.All; }
        public PeerObject(Guid id, byte[] data, PeerScope peerScope) { Id = id; Data = data; PeerScope = peerScope; }
        public Guid Id { get; set; }
        public byte[] Data { get; set; }
        public PeerScope PeerScope { get; set; }
    }

    public class PeerObjectCollection : Collection<PeerObject> { }
    public class PeerNearMeCollection : Collection<PeerNearMe> { }
    public class PeerContactCollection : Collection<PeerContact> { }

    public class PeerApplication
    {
        public Guid Id { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
    }

    public class PeerApplicationLaunchInfo
    {
        public PeerApplication PeerApplication { get; internal set; }
        public byte[] Data { get; internal set; }
    }

    /// <summary>Someone's presence: nickname and published objects.</summary>
    public abstract class Peer
    {
        internal string Key;
        internal int Pid;
        internal List<PeerObject> Objects = new List<PeerObject>();

        internal string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Pid).Append('\n').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(Nickname))).Append('\n');
            lock (Objects)
                foreach (PeerObject o in Objects)
                    sb.Append(o.Id).Append(' ').Append(Convert.ToBase64String(o.Data ?? new byte[0])).Append('\n');
            return sb.ToString();
        }

        public string Nickname { get; internal set; }

        /// <summary>What the person publishes now.</summary>
        public PeerObjectCollection GetObjects()
        {
            PeerObjectCollection c = new PeerObjectCollection();
            List<PeerObject> objects = CurrentObjects();
            lock (objects)
                foreach (PeerObject o in objects)
                    c.Add(new PeerObject(o.Id, o.Data, o.PeerScope));
            return c;
        }

        internal virtual List<PeerObject> CurrentObjects() { return Objects; }

        public PeerObjectCollection GetObjects(Guid objectId)
        {
            PeerObjectCollection c = new PeerObjectCollection();
            foreach (PeerObject o in GetObjects())
                if (o.Id == objectId)
                    c.Add(o);
            return c;
        }
    }

    public class PeerNearMe : Peer
    {
        /// <summary>Asks the person: reads their presence as it is now.</summary>
        internal override List<PeerObject> CurrentObjects()
        {
            try { return Parse(Key, File.ReadAllText(Path.Combine(PeerCollaboration.Folder, Key + ".peer"))).Objects; }
            catch (Exception) { return Objects; } // gone, or being written
        }


        /// <summary>Raised on a timer thread; a null PeerNearMe means the local user changed.</summary>
        public static event EventHandler<PeerNearMeChangedEventArgs> PeerNearMeChanged;

        internal static void Raise(PeerNearMe peer, PeerChangeType type)
        {
            EventHandler<PeerNearMeChangedEventArgs> h = PeerNearMeChanged;
            if (h != null)
                h(null, new PeerNearMeChangedEventArgs(peer, type));
        }

        internal static PeerNearMe Parse(string key, string text)
        {
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            PeerNearMe p = new PeerNearMe { Key = key, Pid = int.Parse(lines[0]), Nickname = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1])) };
            for (int i = 2; i < lines.Length; i++)
            {
                string[] f = lines[i].Split(' ');
                p.Objects.Add(new PeerObject(new Guid(f[0]), Convert.FromBase64String(f[1]), PeerScope.NearMe));
            }
            return p;
        }
    }

    public class PeerContact : Peer
    {
        public string DisplayName { get { return Nickname; } }
    }

    public class PeerNearMeChangedEventArgs : EventArgs
    {
        internal PeerNearMeChangedEventArgs(PeerNearMe peer, PeerChangeType type) { PeerNearMe = peer; PeerChangeType = type; }
        public PeerNearMe PeerNearMe { get; private set; }
        public PeerChangeType PeerChangeType { get; private set; }
    }

    public class CreateContactCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal CreateContactCompletedEventArgs(PeerContact contact, Exception error, object token) : base(error, false, token) { PeerContact = contact; }
        public PeerContact PeerContact { get; private set; }
    }

    public class ContactManager
    {
        internal ContactManager() { }

        public event EventHandler<CreateContactCompletedEventArgs> CreateContactCompleted;

        /// <summary>The signed-in user, with the objects this program publishes.</summary>
        public static PeerContact LocalContact { get { return PeerCollaboration.Local; } }

        public PeerContactCollection GetContacts()
        {
            PeerContactCollection c = new PeerContactCollection();
            foreach (string line in PeerCollaboration.ReadLines("contacts"))
                c.Add(new PeerContact { Nickname = Encoding.UTF8.GetString(Convert.FromBase64String(line)) });
            return c;
        }

        /// <summary>Adds the person to this user's contacts on a worker thread.</summary>
        public void CreateContactAsync(PeerNearMe peerNearMe, object userToken)
        {
            if (peerNearMe == null)
                throw new ArgumentNullException("peerNearMe");
            ThreadPool.QueueUserWorkItem(delegate
            {
                PeerContact contact = new PeerContact { Nickname = peerNearMe.Nickname };
                Exception error = null;
                try
                {
                    string line = Convert.ToBase64String(Encoding.UTF8.GetBytes(contact.Nickname));
                    if (Array.IndexOf(PeerCollaboration.ReadLines("contacts"), line) >= 0)
                        throw new PeerToPeerException(contact.Nickname + " is already a contact.");
                    File.AppendAllText(PeerCollaboration.UserFile("contacts"), line + "\n");
                }
                catch (Exception e) { error = e; }
                EventHandler<CreateContactCompletedEventArgs> h = CreateContactCompleted;
                if (h != null)
                    h(this, new CreateContactCompletedEventArgs(error == null ? contact : null, error, userToken));
            });
        }
    }

    public static class PeerCollaboration
    {
        internal static readonly PeerContact Local = new PeerContact { Key = Guid.NewGuid().ToString("N"), Pid = System.Diagnostics.Process.GetCurrentProcess().Id };
        private static readonly ContactManager _Contacts = new ContactManager();
        private static Dictionary<string, PeerNearMe> _Seen = new Dictionary<string, PeerNearMe>();
        private static Timer _Timer;
        private static PeerScope _Scope = PeerScope.None;
        private const int PollMilliseconds = 100;

        static PeerCollaboration()
        {
            string nick = Environment.GetEnvironmentVariable("PNM_NICKNAME");
            if (!string.IsNullOrEmpty(nick) || !File.Exists(UserFile("nickname")))
                File.WriteAllText(UserFile("nickname"), string.IsNullOrEmpty(nick) ? Environment.UserName : nick);
            Local.Nickname = File.ReadAllText(UserFile("nickname")).Trim();
        }

        internal static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("PNM_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "PeopleNearMe");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal static string UserFile(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeopleNearMe");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        internal static string[] ReadLines(string name)
        {
            string f = UserFile(name);
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        public static PeerScope SignInScope { get { return _Scope; } }
        /// <summary>
        /// This stub always gives null, unlike the platform class, which gives the launch details
        /// when a peer's invitation started the program.
        /// </summary>
        public static PeerApplicationLaunchInfo ApplicationLaunchInfo { get { return null; } }
        public static ContactManager ContactManager { get { return _Contacts; } }

        public static void SignIn(PeerScope peerScope)
        {
            if (Environment.GetEnvironmentVariable("PNM_OFF") == "1" || peerScope == PeerScope.None)
                return;
            lock (Local)
            {
                _Scope = peerScope;
                Publish();
                if (_Timer == null)
                    _Timer = new Timer(delegate { Poll(); }, null, 0, PollMilliseconds);
            }
            // Signing in takes a moment to reach the others: they see this user before anything else
            // the program does after sign-in can reach them.
            Thread.Sleep(3 * PollMilliseconds);
        }

        /// <summary>
        /// The scope argument is ignored here: any call signs out completely, unlike the platform
        /// class, which signs out only of the scope it is given.
        /// </summary>
        public static void SignOut(PeerScope peerScope)
        {
            lock (Local)
            {
                _Scope = PeerScope.None;
                if (_Timer != null)
                    _Timer.Dispose();
                _Timer = null;
                File.Delete(Path.Combine(Folder, Local.Key + ".peer"));
            }
        }

        private static void CheckSignedIn()
        {
            if (_Scope == PeerScope.None)
                throw new PeerToPeerException("People Near Me is not signed in.");
        }

        public static PeerNearMeCollection GetPeersNearMe()
        {
            CheckSignedIn();
            Poll();
            PeerNearMeCollection c = new PeerNearMeCollection();
            lock (_Seen)
                foreach (PeerNearMe p in _Seen.Values)
                    c.Add(p);
            return c;
        }

        public static void SetObject(PeerObject peerObject)
        {
            CheckSignedIn();
            lock (Local.Objects)
            {
                Local.Objects.RemoveAll(delegate(PeerObject o) { return o.Id == peerObject.Id; });
                Local.Objects.Add(new PeerObject(peerObject.Id, peerObject.Data, peerObject.PeerScope));
            }
            Publish();
        }

        public static void DeleteObject(PeerObject peerObject)
        {
            CheckSignedIn();
            lock (Local.Objects)
                Local.Objects.RemoveAll(delegate(PeerObject o) { return o.Id == peerObject.Id; });
            Publish();
        }

        /// <summary>
        /// The registration type and description are ignored in this stub: each entry goes only to
        /// the current user's file. The platform class registers for all users when AllUsers is
        /// given.
        /// </summary>
        public static void RegisterApplication(PeerApplication application, PeerApplicationRegistrationType type)
        {
            string id = application.Id.ToString();
            foreach (string line in ReadLines("applications"))
                if (line.StartsWith(id))
                    throw new ArgumentException("The application is already registered.", "application");
            File.AppendAllText(UserFile("applications"), id + " " + application.Path + "\n");
        }

        private static void Publish()
        {
            string file = Path.Combine(Folder, Local.Key + ".peer");
            File.WriteAllText(file + ".tmp", Local.Serialize());
            File.Copy(file + ".tmp", file, true);
            File.Delete(file + ".tmp");
        }

        private static bool Alive(int pid)
        {
            try { return !System.Diagnostics.Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Reads the folder and the local nickname, and raises an event for each change.</summary>
        private static void Poll()
        {
            List<KeyValuePair<PeerNearMe, PeerChangeType>> changes = new List<KeyValuePair<PeerNearMe, PeerChangeType>>();
            lock (_Seen)
            {
                if (_Scope == PeerScope.None)
                    return;
                string nick = File.Exists(UserFile("nickname")) ? File.ReadAllText(UserFile("nickname")).Trim() : Local.Nickname;
                if (nick.Length > 0 && nick != Local.Nickname)
                {
                    Local.Nickname = nick;
                    Publish();
                    changes.Add(new KeyValuePair<PeerNearMe, PeerChangeType>(null, PeerChangeType.Updated));
                }
                Dictionary<string, PeerNearMe> now = new Dictionary<string, PeerNearMe>();
                foreach (string f in Directory.GetFiles(Folder, "*.peer"))
                {
                    string key = Path.GetFileNameWithoutExtension(f);
                    if (key == Local.Key)
                        continue;
                    PeerNearMe p;
                    try { p = PeerNearMe.Parse(key, File.ReadAllText(f)); }
                    catch (Exception) { continue; } // being written
                    if (!Alive(p.Pid))
                    {
                        try { File.Delete(f); } catch (IOException) { }
                        continue;
                    }
                    PeerNearMe old;
                    if (!_Seen.TryGetValue(key, out old))
                        changes.Add(new KeyValuePair<PeerNearMe, PeerChangeType>(p, PeerChangeType.Added));
                    else if (old.Serialize() != p.Serialize())
                        changes.Add(new KeyValuePair<PeerNearMe, PeerChangeType>(p, PeerChangeType.Updated));
                    now[key] = p;
                }
                foreach (KeyValuePair<string, PeerNearMe> old in _Seen)
                    if (!now.ContainsKey(old.Key))
                        changes.Add(new KeyValuePair<PeerNearMe, PeerChangeType>(old.Value, PeerChangeType.Deleted));
                _Seen = now;
            }
            foreach (KeyValuePair<PeerNearMe, PeerChangeType> c in changes)
                PeerNearMe.Raise(c.Key, c.Value);
        }
    }
}
