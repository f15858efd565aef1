using System;
using System.Drawing;

namespace Scribe.Data
{
	/// <summary>
	/// Non-Changable Struct for Holding drawing properties, required by the Writer and ReadableText classes.
	/// </summary>
    [Serializable]
    public struct DrawingProperties
    {
        /// <summary>
        /// Pen/Brush width
        /// </summary>
        public float Width;

        /// <summary>
        /// Pen/Brush Color
        /// </summary>
        public Color Color;

        /// <summary>
        /// Font to be used
        /// </summary>
        public Font Font;

        /// <summary>
        /// Make the objet use a custom color instead of its default color.
        /// </summary>
        public bool CustomColor;
    }
}
