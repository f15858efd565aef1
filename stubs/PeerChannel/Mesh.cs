// Stand-in for the WCF peer channel (NetPeerTcpBinding resolved through PNRP), which Mono does not
// implement (PNRP throws NotImplementedException). PeerChannel.NetPeerTcpBinding is the real binding
// with its transport swapped for a loopback mesh, so ServiceHost, ChannelFactory and the proxies stay
// the real WCF ones. A mesh is named by its address (net.p2p://scribe/<group>); the first program to
// bind 127.0.0.1 on a port hashed from that name relays for it, and every node, the relay's included,
// connects to it. A node joins with the mesh password of its ChannelFactory credentials; the relay
// refuses a wrong one. Every message a node sends reaches every node of the mesh, the sender included.
// IOnlineStatus says Online while at least one other node is in the mesh. If the relay leaves, the
// remaining nodes elect a new one among themselves. A ServiceHost listening on the mesh receives what
// the next node opened in this process for the same address receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeerChannel
{
    public class NetPeerTcpBinding : System.ServiceModel.NetPeerTcpBinding
    {
        public override BindingElementCollection CreateBindingElements()
        {
            // Only the transport is built, so the binding's ReaderQuotas and
            // MaxReceivedMessageSize take no effect here, unlike WCF's own NetPeerTcpBinding.
            return new BindingElementCollection(new BindingElement[] { new MeshTransportBindingElement() });
        }
    }

    public class MeshTransportBindingElement : TransportBindingElement
    {
        public MeshTransportBindingElement() { }
        private MeshTransportBindingElement(MeshTransportBindingElement other) : base(other) { }

        public override string Scheme { get { return "net.p2p"; } }
        public override BindingElement Clone() { return new MeshTransportBindingElement(this); }
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IOutputChannel); }
        public override bool CanBuildChannelListener<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IInputChannel); }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            ClientCredentials credentials = context.BindingParameters.Find<ClientCredentials>();
            return (IChannelFactory<TChannel>)(object)new MeshChannelFactory(context.Binding, credentials == null ? null : credentials.Peer.MeshPassword);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)(object)new MeshListener(context.Binding, new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress));
        }
    }

    internal static class Codec
    {
        private static readonly MessageEncoder Encoder = CreateEncoder();

        private static MessageEncoder CreateEncoder()
        {
            BinaryMessageEncodingBindingElement e = new BinaryMessageEncodingBindingElement();
            e.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            return e.CreateMessageEncoderFactory().Encoder;
        }

        public static byte[] Write(Message m)
        {
            MemoryStream ms = new MemoryStream();
            Encoder.WriteMessage(m, ms);
            return ms.ToArray();
        }

        /// <summary>
        /// A message of any size is read here, where WCF checks MaxReceivedMessageSize and throws
        /// QuotaExceededException for a larger one.
        /// </summary>
        public static Message Read(byte[] data) { return Encoder.ReadMessage(new MemoryStream(data), int.MaxValue); }
    }

    /// <summary>Frames on a mesh connection: [int length][byte kind][payload].</summary>
    internal static class Frame
    {
        public const byte Join = 1, Accept = 2, Refuse = 3, Members = 4, Data = 5;

        public static void Send(Stream s, byte kind, byte[] payload)
        {
            byte[] buf = new byte[5 + payload.Length];
            BitConverter.GetBytes(payload.Length + 1).CopyTo(buf, 0);
            buf[4] = kind;
            payload.CopyTo(buf, 5);
            lock (s)
                s.Write(buf, 0, buf.Length);
        }

        public static byte[] Receive(Stream s, out byte kind)
        {
            int len = BitConverter.ToInt32(ReadExactly(s, 4), 0);
            byte[] body = ReadExactly(s, len);
            kind = body[0];
            byte[] payload = new byte[len - 1];
            Array.Copy(body, 1, payload, 0, payload.Length);
            return payload;
        }

        private static byte[] ReadExactly(Stream s, int n)
        {
            byte[] buf = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0)
                    throw new EndOfStreamException();
                got += r;
            }
            return buf;
        }
    }

    /// <summary>Relays every frame of a mesh to all its members; runs in the program that bound the port.</summary>
    internal class Relay
    {
        private readonly TcpListener _Listener;
        private readonly string _Password;
        private readonly List<Stream> _Members = new List<Stream>();

        public Relay(TcpListener listener, string password)
        {
            _Listener = listener;
            _Password = password ?? "";
            new Thread(AcceptLoop) { IsBackground = true, Name = "mesh relay" }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient c = _Listener.AcceptTcpClient();
                    new Thread(delegate() { Serve(c); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // stopped
        }

        private void Serve(TcpClient client)
        {
            Stream s = client.GetStream();
            try
            {
                byte kind;
                byte[] join = Frame.Receive(s, out kind);
                if (kind != Frame.Join || Encoding.UTF8.GetString(join) != _Password)
                {
                    Frame.Send(s, Frame.Refuse, Encoding.UTF8.GetBytes("The mesh password is wrong."));
                    client.Close();
                    return;
                }
                lock (_Members)
                    _Members.Add(s);
                Frame.Send(s, Frame.Accept, new byte[0]);
                Broadcast(Frame.Members, BitConverter.GetBytes(MemberCount));
                while (true)
                {
                    byte[] data = Frame.Receive(s, out kind);
                    if (kind == Frame.Data)
                        Broadcast(Frame.Data, data);
                }
            }
            catch (Exception) { }
            bool was;
            lock (_Members)
                was = _Members.Remove(s);
            client.Close();
            if (was)
                Broadcast(Frame.Members, BitConverter.GetBytes(MemberCount));
        }

        private int MemberCount { get { lock (_Members) return _Members.Count; } }

        private void Broadcast(byte kind, byte[] payload)
        {
            Stream[] members;
            lock (_Members)
                members = _Members.ToArray();
            foreach (Stream m in members)
            {
                try { Frame.Send(m, kind, payload); }
                catch (Exception) { } // its own thread removes it
            }
        }

        public void Stop()
        {
            _Listener.Stop();
            lock (_Members)
                foreach (Stream m in _Members)
                    m.Close();
        }
    }

    /// <summary>One node of a mesh: its connection to the relay, and its online status.</summary>
    internal class MeshNode : IOnlineStatus
    {
        private static readonly Dictionary<string, Queue<MeshListener>> Pending = new Dictionary<string, Queue<MeshListener>>();
        private readonly string _Mesh;
        private readonly string _Password;
        private MeshListener _Listener;
        private TcpClient _Client;
        private Relay _Relay;
        private volatile bool _Closed;
        private bool _Online;
        private DateTime _OpenedAt;
        private readonly Queue<bool> _Changes = new Queue<bool>();

        public MeshNode(Uri address, string password)
        {
            _Mesh = Key(address);
            _Password = password ?? "";
        }

        public event EventHandler Online;
        public event EventHandler Offline;
        public bool IsOnline { get { return _Online; } }

        internal static string Key(Uri address) { return address.AbsoluteUri.TrimEnd('/').ToLowerInvariant(); }

        /// <summary>The relay's port, from a stable hash of the mesh name.</summary>
        internal static int Port(string mesh)
        {
            uint h = 2166136261;
            foreach (char c in mesh)
                h = (h ^ c) * 16777619;
            return 20000 + (int)(h % 30000);
        }

        internal static void Listen(MeshListener l)
        {
            lock (Pending)
            {
                if (!Pending.ContainsKey(l.Mesh))
                    Pending[l.Mesh] = new Queue<MeshListener>();
                Pending[l.Mesh].Enqueue(l);
            }
        }

        internal static void Unlisten(MeshListener l)
        {
            lock (Pending)
                if (Pending.ContainsKey(l.Mesh))
                    Pending[l.Mesh] = new Queue<MeshListener>(Array.FindAll(Pending[l.Mesh].ToArray(), x => x != l));
        }

        public void Open(TimeSpan timeout)
        {
            Connect(DateTime.UtcNow + timeout);
            _OpenedAt = DateTime.UtcNow;
            lock (Pending)
                if (Pending.ContainsKey(_Mesh) && Pending[_Mesh].Count > 0)
                    _Listener = Pending[_Mesh].Dequeue();
            Thread t = new Thread(ReadLoop) { IsBackground = true, Name = "mesh node " + _Mesh };
            t.Start(_Client);
        }

        /// <summary>Becomes the relay if the port is free, then joins through the relay.</summary>
        private void Connect(DateTime deadline)
        {
            int port = Port(_Mesh);
            while (true)
            {
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, port);
                    l.Start();
                    _Relay = new Relay(l, _Password);
                }
                catch (SocketException) { } // another node relays
                try
                {
                    TcpClient c = new TcpClient();
                    c.Connect(IPAddress.Loopback, port);
                    Stream s = c.GetStream();
                    Frame.Send(s, Frame.Join, Encoding.UTF8.GetBytes(_Password));
                    byte kind;
                    byte[] answer = Frame.Receive(s, out kind);
                    if (kind == Frame.Refuse)
                    {
                        c.Close();
                        throw new CommunicationException(Encoding.UTF8.GetString(answer));
                    }
                    _Client = c;
                    return;
                }
                catch (Exception e)
                {
                    if (e is CommunicationException || DateTime.UtcNow > deadline)
                    {
                        StopRelay();
                        throw e as CommunicationException ?? new EndpointNotFoundException("No mesh at " + _Mesh, e);
                    }
                    Thread.Sleep(100); // the relay may be leaving
                }
            }
        }

        private void ReadLoop(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                Stream s = client.GetStream();
                while (true)
                {
                    byte kind;
                    byte[] payload = Frame.Receive(s, out kind);
                    if (kind == Frame.Members)
                        SetOnline(BitConverter.ToInt32(payload, 0) > 1);
                    else if (kind == Frame.Data && _Listener != null)
                        _Listener.Deliver(Codec.Read(payload));
                }
            }
            catch (Exception) { }
            if (_Closed)
                return;
            // The relay left: the remaining nodes elect a new one and join it.
            SetOnline(false);
            StopRelay();
            try
            {
                Connect(DateTime.UtcNow.AddSeconds(10));
                ReadLoop(_Client);
            }
            catch (Exception) { }
        }

        private void SetOnline(bool online)
        {
            lock (_Changes)
            {
                if (online == _Online)
                    return;
                _Online = online;
                _Changes.Enqueue(online);
                if (_Changes.Count == 1)
                    ThreadPool.QueueUserWorkItem(RaiseChanges);
            }
        }

        /// <summary>
        /// Raises Online and Offline in order, on a thread of their own; the first waits a moment after
        /// opening, so that the proxy that opened this node is open when a handler calls through it.
        /// </summary>
        private void RaiseChanges(object state)
        {
            TimeSpan wait = _OpenedAt.AddMilliseconds(200) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            while (true)
            {
                bool online;
                lock (_Changes)
                {
                    if (_Changes.Count == 0)
                        return;
                    online = _Changes.Peek();
                }
                EventHandler h = online ? Online : Offline;
                if (h != null)
                    h(this, EventArgs.Empty);
                lock (_Changes)
                {
                    _Changes.Dequeue();
                    if (_Changes.Count == 0)
                        return;
                }
            }
        }

        public void Send(Message m)
        {
            TcpClient c = _Client;
            if (c == null || _Closed)
                throw new CommunicationObjectFaultedException("The mesh node is not open.");
            try
            {
                Frame.Send(c.GetStream(), Frame.Data, Codec.Write(m));
            }
            catch (IOException e)
            {
                throw new CommunicationException("The mesh connection was lost.", e);
            }
        }

        private void StopRelay()
        {
            if (_Relay != null)
                _Relay.Stop();
            _Relay = null;
        }

        public void Close()
        {
            _Closed = true;
            if (_Client != null)
                _Client.Close();
            StopRelay();
            SetOnline(false);
        }
    }

    internal class MeshChannelFactory : ChannelFactoryBase<IOutputChannel>
    {
        private readonly string _Password;

        public MeshChannelFactory(IDefaultCommunicationTimeouts timeouts, string password) : base(timeouts) { _Password = password; }

        protected override IOutputChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new MeshOutputChannel(this, address, via ?? address.Uri, new MeshNode(address.Uri, _Password));
        }

        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Done(callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { }

        internal static IAsyncResult Done(AsyncCallback callback, object state) { return Run<object>(() => null, callback, state); }

        /// <summary>Runs work on the thread pool as an IAsyncResult carrying state, calling back when done.</summary>
        internal static Task<T> Run<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> t = Task<T>.Factory.StartNew(o => work(), state);
            if (callback != null)
                t.ContinueWith(x => callback(x));
            return t;
        }
    }

    internal class MeshOutputChannel : ChannelBase, IOutputChannel
    {
        private readonly EndpointAddress _Address;
        private readonly Uri _Via;
        private readonly MeshNode _Node;

        public MeshOutputChannel(ChannelManagerBase manager, EndpointAddress address, Uri via, MeshNode node) : base(manager)
        {
            _Address = address;
            _Via = via;
            _Node = node;
        }

        public EndpointAddress RemoteAddress { get { return _Address; } }
        public Uri Via { get { return _Via; } }

        public override T GetProperty<T>()
        {
            if (typeof(T) == typeof(IOnlineStatus))
                return (T)(object)_Node;
            return base.GetProperty<T>();
        }

        public void Send(Message message) { _Node.Send(message); }
        /// <summary>
        /// The timeout is ignored; WCF's Send throws TimeoutException when the send outlasts it.
        /// </summary>
        public void Send(Message message, TimeSpan timeout) { _Node.Send(message); }
        /// <summary>
        /// The message is sent before BeginSend returns, so the callback runs only after the send
        /// is done.
        /// </summary>
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { Send(message); return MeshChannelFactory.Done(callback, state); }
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return BeginSend(message, callback, state); }
        public void EndSend(IAsyncResult result) { }

        protected override void OnOpen(TimeSpan timeout) { _Node.Open(timeout); }
        protected override void OnClose(TimeSpan timeout) { _Node.Close(); }
        protected override void OnAbort() { _Node.Close(); }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { OnOpen(timeout); return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { OnClose(timeout); return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndClose(IAsyncResult result) { }
    }

    internal class MeshListener : ChannelListenerBase<IInputChannel>
    {
        private readonly Uri _Uri;
        private readonly MeshInputChannel _Channel;
        private readonly ManualResetEvent _ClosedEvent = new ManualResetEvent(false);
        private int _Accepted;

        public MeshListener(IDefaultCommunicationTimeouts timeouts, Uri uri) : base(timeouts)
        {
            _Uri = uri;
            _Channel = new MeshInputChannel(this);
        }

        internal string Mesh { get { return MeshNode.Key(_Uri); } }
        public override Uri Uri { get { return _Uri; } }
        internal void Deliver(Message m) { _Channel.Deliver(m); }

        /// <summary>The one input channel first; later accepts wait until the listener closes.</summary>
        protected override IInputChannel OnAcceptChannel(TimeSpan timeout)
        {
            if (Interlocked.Exchange(ref _Accepted, 1) == 0)
                return _Channel;
            _ClosedEvent.WaitOne(timeout < TimeSpan.FromDays(1) ? timeout : TimeSpan.FromMilliseconds(-1));
            return null;
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return MeshChannelFactory.Run(() => OnAcceptChannel(timeout), callback, state);
        }

        protected override IInputChannel OnEndAcceptChannel(IAsyncResult result) { return ((Task<IInputChannel>)result).Result; }
        protected override bool OnWaitForChannel(TimeSpan timeout) { return _Accepted == 0; }
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return MeshChannelFactory.Done(callback, state); }
        protected override bool OnEndWaitForChannel(IAsyncResult result) { return _Accepted == 0; }

        protected override void OnOpen(TimeSpan timeout) { MeshNode.Listen(this); }
        protected override void OnClose(TimeSpan timeout) { OnAbort(); }
        protected override void OnAbort()
        {
            MeshNode.Unlisten(this);
            _ClosedEvent.Set();
            _Channel.Close();
        }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { OnOpen(timeout); return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { OnClose(timeout); return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndClose(IAsyncResult result) { }
    }

    internal class MeshInputChannel : ChannelBase, IInputChannel
    {
        private readonly Queue<Message> _Inbox = new Queue<Message>();
        private bool _Done;

        public MeshInputChannel(ChannelManagerBase manager) : base(manager) { }

        /// <summary>
        /// This is always null, where WCF gives the address on which the channel receives messages.
        /// </summary>
        public EndpointAddress LocalAddress { get { return null; } }

        internal void Deliver(Message m)
        {
            lock (_Inbox)
            {
                _Inbox.Enqueue(m);
                Monitor.PulseAll(_Inbox);
            }
        }

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            DateTime end = timeout > TimeSpan.FromDays(1) ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (_Inbox)
            {
                while (_Inbox.Count == 0 && !_Done && DateTime.UtcNow < end)
                    Monitor.Wait(_Inbox, 1000);
                message = _Inbox.Count > 0 ? _Inbox.Dequeue() : null;
                return message != null || _Done;
            }
        }

        public Message Receive() { return Receive(DefaultReceiveTimeout); }
        public Message Receive(TimeSpan timeout)
        {
            Message m;
            if (!TryReceive(timeout, out m))
                throw new TimeoutException();
            return m;
        }

        public IAsyncResult BeginReceive(AsyncCallback callback, object state) { return BeginTryReceive(DefaultReceiveTimeout, callback, state); }
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { return BeginTryReceive(timeout, callback, state); }
        /// <summary>
        /// EndReceive gives null for a receive that timed out, where WCF's EndReceive throws
        /// TimeoutException, as Receive does here.
        /// </summary>
        public Message EndReceive(IAsyncResult result) { return ((Task<Message>)result).Result; }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return MeshChannelFactory.Run(() => { Message m; TryReceive(timeout, out m); return m; }, callback, state);
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            message = ((Task<Message>)result).Result;
            return message != null || _Done;
        }

        /// <summary>
        /// The timeout is ignored: this answers at once whether a message is queued, where WCF
        /// waits up to the timeout for one to arrive.
        /// </summary>
        public bool WaitForMessage(TimeSpan timeout) { lock (_Inbox) return _Inbox.Count > 0; }
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { return MeshChannelFactory.Done(callback, state); }
        public bool EndWaitForMessage(IAsyncResult result) { return WaitForMessage(TimeSpan.Zero); }

        protected override void OnOpen(TimeSpan timeout) { }
        protected override void OnClose(TimeSpan timeout) { OnAbort(); }
        protected override void OnAbort()
        {
            lock (_Inbox)
            {
                _Done = true;
                Monitor.PulseAll(_Inbox);
            }
        }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndOpen(IAsyncResult result) { }
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { OnClose(timeout); return MeshChannelFactory.Done(callback, state); }
        protected override void OnEndClose(IAsyncResult result) { }
    }
}
