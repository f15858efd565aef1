using System.Drawing;

namespace Scribe
{
    /// <summary>
    /// The margin beside the page: it shows the page's margin notes, and in Text mode a click on free
    /// space starts a margin note in the local user's layer.
    /// </summary>
    public class MarginView : DocumentEditView
    {
        public MarginView()
        {
            BackColor = SystemColors.GradientActiveCaption;
        }

        protected override bool IsMargin
        {
            get { return true; }
        }
    }
}
