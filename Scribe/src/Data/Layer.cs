using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Ink;
using Microsoft.Office.Interop.PowerPoint;
using System.Runtime.Serialization;


namespace Scribe.Data
{
	/// <summary>  
	/// A layer is unique for each user, a way for multiple users to draw/write on the same document.
    /// </summary>
    [Serializable]
    public class Layer : IDeserializationCallback {

        #region Member Variables

        [NonSerialized]
        private Page _Parent;

        [NonSerialized]
        private bool _Rendered;

        [NonSerialized]
        private bool _Enabled;

        private ArrayList _TextBlocks = new ArrayList();

        [NonSerialized]
        private ArrayList _Strokes = new System.Collections.ArrayList();

        private string _Guid = "";

        #endregion

        #region Constructors

        /// <summary>
        /// The Guid identifies the owning user. It is compared against GlobalInfo.Guid to decide
        /// which layer is local and editable.
        /// </summary>
        public Layer(Page parent, string Guid) {
            _Parent = parent;
            _Guid = Guid;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///  Gets the Id of the user this layer is associated with.
        /// </summary>
        public string Guid {
            get { return _Guid; }
            set { _Guid = value; }
        }

        /// <summary>
        ///  Gets or sets the TextBlocks Collection for this layer.
        /// </summary>
        public ArrayList TextBlocks {
            get { return _TextBlocks; }
            set { _TextBlocks = value; }
        }

        /// <summary>
        ///  Gets or sets the Strokes Collection for this layer.
        /// </summary>
        public ArrayList Strokes {
            get { return _Strokes; }
            set { _Strokes = value; }
        }

        /// <summary>
        /// Gets or sets the Page that this Layer is a part of.
        /// </summary>
        public Page Parent {
            get { return _Parent; }
            set { _Parent = value; }
        }

        /// <summary>
        /// Gets or sets whether is the Layer has been rendered or not.
        /// <para>"Rendered" indicates whether the Layer has been drawn to the users screen or not.</para>
        /// <para>While a Layer will always actually render, marking it as being rendered or not facilitates efficient rendering for when you need it, distance scrolling.</para>
        /// </summary>
        public bool Rendered {
            get { return _Rendered; }
            set { _Rendered = value; }
        }

        /// <summary>
        /// Gets or sets whether to user interact with the underlying data structure for this layer.
        /// <para>This value is set automatically when rendering, so you shouldn't really need to set it.</para>
        /// </summary>
        public bool Enabled {
            get { return _Enabled; }
            set { _Enabled = value;

            foreach (TextBlock tb in _TextBlocks) {
                tb.Enabled = value;
            }

            }

        }

         #endregion

        #region Public Methods

        /// <summary>
        /// Performs a PageRender on all the elements of the layer.
        /// </summary>
        /// <param name="e">The <seealso cref="Data.DocumentRenderArgs">DocumentRenderArgs</seealso> to use.</param>
        public void Render(DocumentRenderArgs e) {
            _Rendered = true;


            // Only the layer owned by this instance's user is made editable; every other user's
            // layer is rendered read-only. Setting Enabled also cascades to each TextBlock.
            if (this.Guid == Scribe.Info.GlobalInfo.Guid) {
                Enabled = true;
            } else {
                Enabled = false;
            }


            // Ink is drawn only on the main pass, never on the margin pass, and only when a
            // renderer has been supplied.
            if (e.InkRenderer != null && e.RenderingMargin == false) {
                foreach (Scribe.Data.StrokeWrapper s in _Strokes) {
                    e.InkRenderer.Draw(e.Graphics, s.Stroke);
                }
            }


            // Each TextBlock is painted on exactly one of the two passes: margin blocks on the
            // margin pass, all others on the main pass.
            foreach (TextBlock tb in _TextBlocks) {
                if (e.RenderingMargin) {
                    if (tb.IsMargin)
                        tb.Paint(e.Graphics);
                } else {
                    if (tb.IsMargin == false)
                        tb.Paint(e.Graphics);
                }
            }
        }

        /// <summary>
        /// Sets all the elements of the layer to not being edittable.
        /// <para>This is useful if you have multiple layers and want more than one to be visible at any given time without running a risk of accidentally editing any of the specific elements.</para>
        /// </summary>
        public void DisableEditting() {
            foreach (TextBlock tb in _TextBlocks) {
                tb.IsEditMode = false;
            }
        }

        /// <summary>
        /// Removes a Textblock based on a <seealso cref="Scribe.TextBlock"/> object.
        /// <para>It's actually much more efficient to remove a <seealso cref="Scribe.TextBlock"/> object based on the Id of it than it is to send it.</para>
        /// </summary>
        /// <param name="tb">The <seealso cref="Scribe.TextBlock"/> to remove from the <seealso cref="Scribe.Data.Layer"/></param>
        public void RemoveTextBlock(TextBlock tb) {
            _TextBlocks.Remove(tb);
            tb = null;
        }

        /// <summary>
        /// Removes a Textblock based on its Id (Guid).
        /// </summary>
        /// <param name="Guid">The Textblock Id (Guid) to search for and remove.</param>
        public void RemoveTextBlock(string Guid) {
            TextBlock foundTextBlock = null;
            // The loop does not break, so if Guids are duplicated the last match is the one
            // removed, and only that one.
            foreach (TextBlock tb in _TextBlocks) {
                if (tb.Guid == Guid) {
                    foundTextBlock = tb;                    
                }
            }
            if (foundTextBlock != null) {
                _TextBlocks.Remove(foundTextBlock);
            }

            foundTextBlock = null;
        }

        #endregion

        #region IDeserializationCallback Members

        void IDeserializationCallback.OnDeserialization(object sender) {
            // Strokes are never serialized, so a deserialized layer starts with an empty stroke
            // list rather than null. Ink has to arrive again separately through AddNetworkObject.
            _Strokes = new ArrayList();
            // TextBlocks are serialized, but their Parent back-reference has to be restored here
            // because Layer._Parent is not serialized.
            foreach (TextBlock block in _TextBlocks) {
                block.Parent = this;
            }
        }

        #endregion

        /// <summary>
        /// A simple "update method" for updating changes. 
        /// <para>The system will update Layers, but it does it in a way in which individual elements of the Layer can be updated. </para>
        /// </summary>
        /// <param name="newItem">The new item to add or update existing data with.</param>
        public void AddNetworkObject(TextBlock newItem) {
            // This acts as an upsert keyed by Guid. Any existing block with the same Guid is
            // replaced, so a resent block never shows up twice, and the replacement moves to the
            // end of the list.
            TextBlock remove = null;
            foreach (TextBlock tb in _TextBlocks) {
                if (tb.Guid == newItem.Guid) {
                    remove = tb;
                    break;
                }
            }

            if (remove != null) {
                _TextBlocks.Remove(remove);
            }

            // The incoming block was built elsewhere, so its Parent has to be pointed at this
            // layer before it is stored.
            newItem.Parent = this;
            _TextBlocks.Add(newItem);            
        }

        /// <summary>
        /// Adds a new Stroke to the public _Strokes collections.
        /// </summary>
        /// <param name="newStroke">The Stroke to add.</param>
        public void AddNetworkObject(StrokeWrapper newStroke) {
            
            // Strokes are only appended. There is no Guid check, so receiving the same stroke
            // twice stores it twice.
            _Strokes.Add(newStroke);
        }




    }
}
