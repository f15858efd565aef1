namespace Scribe.Common.Models
{
    using System;

    /// <summary>
    /// Represents an application <see cref="T:CaptureSource"/>.
    /// </summary>
    public class ApplicationCaptureSource : CaptureSource
    {
        /// <summary>
        /// Gets the application abstraction.
        /// </summary>
        public virtual IApplicationAbstraction ApplicationAbstraction { get; }

        /// <summary>
        /// Lets subclasses leave ApplicationAbstraction unset or override it.
        /// </summary>
        protected ApplicationCaptureSource() { }

        /// <summary>
        /// Constructs a new <see cref="T:ApplicationCaptureSource"/>.
        /// </summary>
        /// <param name="applicationAbstraction">Abstraction of the application.</param>
        public ApplicationCaptureSource(IApplicationAbstraction applicationAbstraction)
        {
            this.ApplicationAbstraction = applicationAbstraction;
        }

        /// <inheritdoc />
        public override Rectangle GetBounds()
        {
            // Without an abstraction the source reports empty bounds and a null name.
            return this.ApplicationAbstraction?.Bounds ?? new Rectangle();
        }

        /// <inheritdoc />
        public override String GetName()
        {
            return this.ApplicationAbstraction?.Name;
        }

        /// <inheritdoc />
        public override Boolean IsInBounds(Point point)
        {
            // Without an abstraction no point is in bounds, unlike an all-screens source where
            // every point is.
            return this.ApplicationAbstraction?.IsInBounds(point) ?? false;
        }

        /// <summary>
        /// Returns whether the target application is maximized.
        /// </summary>
        /// <returns><c>true</c> if maximized; <c>false</c> otherwise.</returns>
        public bool IsMaximized()
        {
            // No abstraction reads as neither maximized nor minimized.
            return this.ApplicationAbstraction?.IsMaximized ?? false;
        }

        /// <summary>
        /// Returns whether the target application is minimized.
        /// </summary>
        /// <returns><c>true</c> if minimized; <c>false</c> otherwise.</returns>
        public bool IsMinimized()
        {
            return this.ApplicationAbstraction?.IsMinimized ?? false;
        }
    }
}
