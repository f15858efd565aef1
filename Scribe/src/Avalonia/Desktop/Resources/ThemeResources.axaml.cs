using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Resources;

/// <summary>
/// The theme's brushes, icons and boundary brushes, merged into the application's resources.
/// </summary>
public partial class ThemeResources : ResourceDictionary
{
    public ThemeResources()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
