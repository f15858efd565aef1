/*
 * A tree node for one peer that keeps the peer's Guid and whether that peer's layer is shown. Its
 * context menu toggles the layer flag, which asks the mediator's selected workspace to redraw, and
 * shows the peer's properties in a message box. The node whose Guid matches the local user's
 * global Guid starts enabled and has " (Me)" appended to its text.
 */
using System;
using System.Windows.Forms;

namespace Scribe
{
    public class PeerTreeNode : TreeNode, IAssociateObject
    {
        private Guid _Guid;
        private bool _LayerEnabled;
        private MainForm _Mediator;
        private ContextMenuStrip _Context = new ContextMenuStrip();
        private ToolStripMenuItem _LayerEnabledMenuItem = new ToolStripMenuItem("Layer Enabled");
        private ToolStripMenuItem _PropsMenuItem = new ToolStripMenuItem("Properties...");
        public PeerTreeNode(Guid guid, bool layerEnabled)
        {
            this._Guid = guid;
            // The local user's own layer starts enabled whatever layerEnabled says.
            this._LayerEnabled = Info.GlobalInfo.Guid == guid.ToString() ? true : layerEnabled;
            this._LayerEnabledMenuItem.CheckOnClick = true;
            this._LayerEnabledMenuItem.Checked = _LayerEnabled;
            // The tag points back to this node, so a handler given only the menu item can reach
            // it.
            this._LayerEnabledMenuItem.Tag = this;
            this._PropsMenuItem.Tag = this;
            this._Context.Items.Add(_LayerEnabledMenuItem);
            this._Context.Items.Add(_PropsMenuItem);
            this.ContextMenuStrip = _Context;
            this._LayerEnabledMenuItem.CheckedChanged += new EventHandler(_LayerEnabledMenuItem_CheckedChanged);
            this._PropsMenuItem.Click += new EventHandler(_PropsMenuItem_Click);
        }

        private void _LayerEnabledMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateLayerEnabled(_LayerEnabledMenuItem.Checked);
        }

        private void _PropsMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show(string.Format("Guid: {0}\nLayer Enabled: {1}", this._Guid.ToString(), this._LayerEnabled.ToString()),
                this.Text + " User Properties", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public Guid Guid
        {
            get
            {
                return _Guid;
            }
            set
            {
                _Guid = value;
            }
        }

        public bool LayerEnabled
        {
            get
            {
                return _LayerEnabled;
            }
            set
            {
                _LayerEnabled = value;
                // Setting Checked raises CheckedChanged when the value changes, which calls
                // UpdateLayerEnabled and so redraws the workspace.
                _LayerEnabledMenuItem.Checked = value;
            }
        }

        #region IAssociateObject Members

        public MainForm Mediator
        {
            get
            {
                return _Mediator;
            }
            set
            {
                _Mediator = value;
            }
        }
        #region SideBarTreeNode Overrrides
        public bool isMe
        {
            get
            {
                // Compares parsed Guid values, so letter case in the stored string does not affect
                // the result.
                if (new Guid(Info.GlobalInfo.Guid) == _Guid)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// This hides TreeNode.Text, so the suffix is added only when the property is set through a
        /// PeerTreeNode reference. It also uses the Guid held at that moment, so the Guid should be
        /// assigned before the text.
        /// </summary>
        public new string Text
        {
            get { return base.Text; }
            set
            {
                value += Info.GlobalInfo.Guid == _Guid.ToString() ? " (Me)" : "";
                base.Text = value;
            }
        }
        #endregion //SideBarTreeNode Overrrides
        #endregion

        public void UpdateLayerEnabled(bool isEnabled)
        {
            _LayerEnabled = isEnabled;
            // Without a mediator the flag changes but nothing is redrawn.
            if (Mediator != null)
            {
                Mediator.SelectedWorkSpace.InvalidateDocument();
            }
        }
    }
}
