/*
 * Code-behind for a user control whose content is built from its XAML markup at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scribe.Avalonia.Desktop.DevTools.Views
{
    public partial class ExternalCommandSenderView : UserControl
    {
        public ExternalCommandSenderView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Loads this class's XAML into the instance, creating the child controls it declares.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
