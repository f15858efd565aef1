using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;

namespace Scribe.Data
{
	/// <summary>
	/// A collection of Layers comprises a Page.  
    /// <para>This is also the actual unit used within a <seealso cref="Data.PagedDocument"/>, you may add and remove them as you wish.</para>
	/// </summary>
    [Serializable]
    public class Page : IDeserializationCallback
    {

        #region Member Variables

        // should be set to nothing, not serialized.
        [NonSerialized]
        private Layer _LocalLayer;

        /// <summary>
        /// The image is serialized along with the page. The network path can also carry it as bytes
        /// through BackImageByte.
        /// </summary>
        private Image _BackImage;
        private String _Name = "";
        private ArrayList _Layers = new ArrayList();

        // should be set to nothing, not serialized.
        [NonSerialized]
        private PagedDocument _Parent;

        #endregion

        #region Constructors

        public Page(PagedDocument owner) {
            Setup(owner, "", null);
        }

        public Page(PagedDocument owner, String name) {
            Setup(owner, name, null);
        }

        public Page(PagedDocument owner, Image backImage) {
            Setup(owner, "", backImage);
        }

        public Page(PagedDocument owner, String name, Image backImage) {
            Setup(owner, name, backImage);
        }
        private void Setup(PagedDocument owner, String name, Image backImage) {
            _BackImage = backImage;
            _Name = name;
            _Parent = owner;

            // Every new page starts with a layer for the local user, so LocalLayer is non-null for
            // a freshly built page.
            _Layers.Add(new Layer(this, Scribe.Info.GlobalInfo.Guid));

        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A background image for a page, will draw on the Document as a background layer.
        /// <para>This is not required.</para>
        /// </summary>
        public Image BackImage {
            get {
                return _BackImage;
            }
            set {
                _BackImage = value;
            }
        }

        /// <summary>
        /// A way to get and set the background image with byte data only.  
        /// This is more efficient for the network since its more predicatable size, and easier to set blindly.
        /// </summary>
        public Byte[] BackImageByte {
            get {
                if (_BackImage != null) {
                    // The image's TypeConverter is used to turn it into encoded bytes, which the
                    // setter reads back as a Bitmap.
                    System.ComponentModel.TypeConverter conv = TypeDescriptor.GetConverter(_BackImage.GetType());
                    return (Byte[])conv.ConvertTo(_BackImage, typeof(Byte[]));
                } else {
                    return null;
                }
            }

            set {
                if (value != null) {
                    // The MemoryStream is not disposed here. A Bitmap created from a stream
                    // generally needs that stream kept open for as long as the image lives.
                    _BackImage = new Bitmap(new System.IO.MemoryStream(value));
                } else {
                    _BackImage = null;
                }
            }
        }

        /// <summary>
        ///  Gets or sets the collection of Layers that make up a Page.
        /// </summary>
        public ArrayList Layers {
            get { return _Layers; }
            set { _Layers = value; }
        }

        /// <summary>
        /// A Name for the page, not required.
        /// </summary>
        public String Name {
            get {
                return _Name;
            }
            set {
                _Name = value;

            }
        }

        /// <summary>
        /// In peer-2-peer networking the Page will have one layer that is associated with this instance of the program in use, this property returns that specific layer.
        /// </summary>
        public Layer LocalLayer {
            // The local layer is cached on first lookup. If Layers is later replaced or the local
            // layer is removed, the cached reference goes stale.
            get {
                if (_LocalLayer != null)
                    return _LocalLayer;

                foreach (Layer l in _Layers) {
                    if (l.Guid == Scribe.Info.GlobalInfo.Guid) {
                        _LocalLayer = l;
                        return _LocalLayer;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A reference to the Document this Page is a part of.
        /// </summary>
        public PagedDocument Parent {
            get {
                return _Parent;
            }
            set {
                _Parent = value;
            }
        }

        /// <summary>
        /// Gets a collection containing all the Strokes in a Page.
        /// </summary>
        public ArrayList AllStrokes {
            get {
                ArrayList all = new ArrayList();
                foreach (Layer l in _Layers) {
                    foreach (StrokeWrapper s in l.Strokes) {
                        all.Add(s);
                    }
                }
                return all;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Renders all the Layers that are defined in a collection of string that are the Guid(s) of the user
        /// </summary>
        /// <param name="e">The DocumentRenderArgs to be used.</param>
        /// <param name="guids">A collection of string objects that contain the Guids of the Layer objects.</param>
        public void Render(DocumentRenderArgs e, ArrayList guids) {
            Layer local = null;

            // Layers whose Guid is not in the list are marked unrendered and disabled, so they
            // take no input while hidden.
            foreach (Layer l in _Layers) {
                bool refreshed = false;
                foreach (string k in guids) {
                    if (l.Guid == k) {
                        // The local layer is held back and drawn last, so it paints over every
                        // other user's layer.
                        if (l.Guid == Scribe.Info.GlobalInfo.Guid) {
                            local = l;
                            refreshed = true;
                        } else {
                            l.Render(e);
                            refreshed = true;
                        }
                    }
                }
                if (!refreshed) {
                    l.Enabled = false;
                    l.Rendered = false;
                }
                    
            }

            // this just makes sure we don't render the local layer if there isn't one, in the case of Paged documents, there may not be.
            if (local != null){
                local.Render(e);
            }

        }

        /// <summary>
        /// Renders all the layers for a page.
        /// <para>It is more efficient in a network environment to use <seealso cref="Scribe.Data.Page.Render(DocumentRenderArgs e, ArrayList guids)"> Render(DocumentRenderArgs e, ArrayList guids) </seealso>if you won't need to render all of them.</para>
        /// </summary>
        /// <param name="e">The DocumentRenderArgs to be used</param>
        public void Render(DocumentRenderArgs e) {
            
            Layer local = null;

            // The same ordering applies as in the filtered render: other layers are drawn first,
            // then the local layer on top.
            foreach (Layer l in _Layers) {
                if (l.Guid == Scribe.Info.GlobalInfo.Guid) {
                    local = l;
                } else {
                    l.Render(e);
                }
            }

            // this just makes sure we don't render the local layer if there isn't one, in the case of Paged documents, there may not be.
            if (local != null) {
                local.Render(e);
            }

        }


        /// <summary>
        /// Removes editing capibilities of all Objects within all the Layers that comprise a page.
        /// </summary>
        public void DisableEditting() {
            foreach (Layer l in _Layers) {
                l.DisableEditting();
            }
        }

        /// <summary>
        /// Finds a <seealso cref="Scribe.Data.Layer"/> object with a corresponding Id (Guid)
        /// </summary>
        /// <param name="guid">The string that is the Id (Guid) to look for.</param>
        /// <returns>A reference to a valid <seealso cref="Scribe.Data.Layer"/> object that has the corresponding Id (Guid).</returns>
        public Layer FindLayer(string guid) {
            // The cached local layer is checked first, which avoids a scan in the common case of
            // looking up this user's own layer.
            if (LocalLayer != null && LocalLayer.Guid == guid)
                return LocalLayer;

            foreach (Layer l in _Layers) {
                if (l.Guid == guid)
                    return l;
            }

            return null;
        }
        #endregion

        #region IDeserializationCallback Members

        /// <summary>
        /// The Parent back-references are restored first. A local layer is then added if the
        /// received page had none, so that this user always has a layer to draw on.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender) {
            foreach (Layer l in _Layers) {
                l.Parent = this;
            }

            if (LocalLayer == null)
                _Layers.Add(new Layer(this, Scribe.Info.GlobalInfo.Guid));

        }

        #endregion

        /// <summary>
        /// Adds an networked updated object, or a new object to the Page data structure
        /// </summary>
        /// <param name="layerGuid">The Id (Guid) of the layer owner.</param>
        /// <param name="item">The TextBlock to add or update.</param>
        public void AddNetworkObject(string layerGuid, TextBlock item) {
            AddNetObject(layerGuid, item);
        }

        /// <summary>
        /// Adds an networked updated object, or a new object to the Page data structure
        /// </summary>
        /// <param name="layerGuid">The Id (Guid) of the layer owner.</param>
        /// <param name="item">The StrokeWrapper to add or update.</param>
        public void AddNetworkObject(string layerGuid, StrokeWrapper item) {
            AddNetObject(layerGuid, item);
        }

        private void AddNetObject(string layerGuid, object item) {
            Layer toAddTo = FindLayer(layerGuid);

            // A layer is created on demand for a sender that has no layer on this page yet. This
            // is how layers from other users first appear.
            if (toAddTo == null) {
                toAddTo = new Layer(this, layerGuid);
                _Layers.Add(toAddTo);
            }

            // Items that are neither a TextBlock nor a StrokeWrapper are ignored, though the layer
            // may already have been created by then.
            if (item is TextBlock) {
                toAddTo.AddNetworkObject((TextBlock)item);
            } else if (item is StrokeWrapper) {
                toAddTo.AddNetworkObject((StrokeWrapper)item);
            }

        }
	

    }
}
