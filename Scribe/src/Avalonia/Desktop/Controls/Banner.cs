using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Common.Models;

namespace Scribe.Avalonia.Desktop.Controls;

/// <summary>
/// A notice inside a page: a title, a message and a footer (such as a button), in the colours of
/// its user interface type (neutral for Default), with an optional icon and a dismiss button that
/// hides it.
/// </summary>
public class Banner : TemplatedControl
{
    public static readonly StyledProperty<object?> FooterProperty = AvaloniaProperty.Register<Banner, object?>(nameof(Footer));

    public static readonly StyledProperty<bool> IsDismissableProperty = AvaloniaProperty.Register<Banner, bool>(nameof(IsDismissable), true);

    public static readonly StyledProperty<bool> IsIconVisibleProperty = AvaloniaProperty.Register<Banner, bool>(nameof(IsIconVisible), true);

    public static readonly StyledProperty<string?> MessageProperty = AvaloniaProperty.Register<Banner, string?>(nameof(Message));

    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<Banner, string?>(nameof(Title));

    public static readonly StyledProperty<UserInterfaceType> UserInterfaceTypeProperty = AvaloniaProperty.Register<Banner, UserInterfaceType>(nameof(UserInterfaceType));

    public Banner() => Template = new FuncControlTemplate<Banner>((banner, _) => Build(banner));

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public bool IsDismissable
    {
        get => GetValue(IsDismissableProperty);
        set => SetValue(IsDismissableProperty, value);
    }

    public bool IsIconVisible
    {
        get => GetValue(IsIconVisibleProperty);
        set => SetValue(IsIconVisibleProperty, value);
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Read when the template is applied.
    /// </summary>
    public UserInterfaceType UserInterfaceType
    {
        get => GetValue(UserInterfaceTypeProperty);
        set => SetValue(UserInterfaceTypeProperty, value);
    }

    private static Control Build(Banner banner)
    {
        var keys = banner.UserInterfaceType.GetNoticeResourceKeys();
        var icon = new Path
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Stretch = Stretch.Uniform,
            Data = StreamGeometryExtensions.GetIcon(keys.Icon)
        };
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 1 };
        var message = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 1, [Grid.RowProperty] = 1 };
        var footer = new ContentPresenter { [Grid.ColumnProperty] = 1, [Grid.RowProperty] = 2 };
        var dismiss = new Button { Content = new Path { Width = 10, Height = 10, Stretch = Stretch.Uniform, Data = StreamGeometryExtensions.GetIcon("CloseIcon") }, VerticalAlignment = VerticalAlignment.Top, [Grid.ColumnProperty] = 2 };
        dismiss.Classes.AddRange(["Borderless", "Icon"]);
        dismiss.Click += (_, _) => banner.IsVisible = false;
        icon.Bind(Visual.IsVisibleProperty, banner.GetObservable(IsIconVisibleProperty));
        title.Bind(TextBlock.TextProperty, banner.GetObservable(TitleProperty));
        message.Bind(TextBlock.TextProperty, banner.GetObservable(MessageProperty));
        footer.Bind(ContentPresenter.ContentProperty, banner.GetObservable(FooterProperty));
        dismiss.Bind(Visual.IsVisibleProperty, banner.GetObservable(IsDismissableProperty));

        var border = new Border
        {
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), Children = { icon, title, message, footer, dismiss } }
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(keys.Background));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(keys.Border));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable(keys.Title));
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable(keys.Title));

        return border;
    }
}
