using Scribe.Common.Models;
using System;

namespace Scribe.Common
{
    /// <summary>
    /// A capture source that represents a screen.
    /// </summary>
    public class ScreenCaptureSource : CaptureSource
    {
        /// <summary>
        /// Gets whether this source represents all screens.
        /// </summary>
        public bool IsAllScreens => this.Screen == null;

        /// <summary>
        /// Gets the screen representing this source.
        /// </summary>
        public Screen Screen { get; }

        /// <summary>
        /// Constructs a new <see cref="ScreenCaptureSource"/>.
        /// </summary>
        /// <param name="screen">The screen that represents this source.</param>
        public ScreenCaptureSource(Screen screen)
        {
            this.Screen = screen;
        }

        /// <inheritdoc />
        public override Rectangle GetBounds()
        {
            // A null screen means all screens, which report empty bounds; IsInBounds skips bounds
            // for this case.
            if (this.Screen == null)
            {
                return new Rectangle();
            }

            // With scaling other than 1.0 a new rectangle is built from the same four values, so
            // the result matches the unscaled path.
            if (Screen.Scaling != 1.0f)
            {
                return new Rectangle(this.Screen.Bounds.X,
                                     this.Screen.Bounds.Y,
                                     this.Screen.Bounds.Width,
                                     this.Screen.Bounds.Height);
            }

            return this.Screen.Bounds;
        }

        /// <inheritdoc />
        public override string GetName()
        {
            // Screen is null here, so its name cannot be read.
            if (this.IsAllScreens)
            {
                return "All Screens";
            }

            return this.Screen.Name;
        }

        /// <inheritdoc />
        public override bool IsInBounds(Point point)
        {
            if (this.IsAllScreens)
            {
                return true;
            }

            return this.GetBounds().Contains(point);
        }
    }
}
