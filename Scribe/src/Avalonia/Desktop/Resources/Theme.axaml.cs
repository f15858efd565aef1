using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Scribe.Avalonia.Desktop.Resources;

/// <summary>
/// The app's style classes, added over the Fluent theme.
/// </summary>
public partial class Theme : Styles
{
    public Theme()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
