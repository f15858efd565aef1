/*
 * Bundles a Graphics surface, an optional ink Renderer and a margin flag into one read-only object
 * that a document receives when it renders itself; the values are fixed at construction.
 */
using System.Drawing;
using Microsoft.Ink;
using Renderer = Microsoft.Ink.Renderer;

namespace Scribe.Data
{
    /// <summary>
    /// Simple class for coveying args into a document when it is told to
    /// render itself.
    /// </summary>
    public class DocumentRenderArgs
    {
        private Graphics _Graphics;
        private Renderer _InkRenderer;
        private bool _RenderingMargin;

        /// <summary>
        /// Leaves the ink renderer unset, so InkRenderer returns null for objects built with this
        /// constructor.
        /// </summary>
        public DocumentRenderArgs(Graphics g, bool renderingMargin)
        {
            _Graphics = g;
            _RenderingMargin = renderingMargin;
        }

        public DocumentRenderArgs(Graphics g, Renderer inkRenderer, bool renderingMargin)
        {
            _Graphics = g;
            _InkRenderer = inkRenderer;
            _RenderingMargin = renderingMargin;
        }

        public Graphics Graphics { get { return _Graphics; } }

        public Renderer InkRenderer { get { return _InkRenderer; } }

        public bool RenderingMargin { get { return _RenderingMargin; } }
    }
}
