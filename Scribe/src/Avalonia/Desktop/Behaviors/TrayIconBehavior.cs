using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common;

namespace Scribe.Avalonia.Desktop.Behaviors;

/// <summary>
/// Runs Command when the tray icon is clicked, adds the workflow-mapping section to the tray menu
/// (a Pause item for each offered duration and a Resume item, shown as the flags say) and, on a
/// tray icon without a menu of its own (macOS), makes the menu and ends it with Exit.
/// </summary>
public class TrayIconBehavior : Behavior
{
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<TrayIconBehavior, ICommand?>(nameof(Command));

    public static readonly StyledProperty<ICommand?> ExitCommandProperty =
        AvaloniaProperty.Register<TrayIconBehavior, ICommand?>(nameof(ExitCommand));

    public static readonly StyledProperty<bool> IsPauseSectionVisibleProperty =
        AvaloniaProperty.Register<TrayIconBehavior, bool>(nameof(IsPauseSectionVisible));

    public static readonly StyledProperty<bool> IsPauseVisibleProperty =
        AvaloniaProperty.Register<TrayIconBehavior, bool>(nameof(IsPauseVisible));

    public static readonly StyledProperty<bool> IsResumeVisibleProperty =
        AvaloniaProperty.Register<TrayIconBehavior, bool>(nameof(IsResumeVisible));

    public static readonly StyledProperty<ICommand?> PauseCommandProperty =
        AvaloniaProperty.Register<TrayIconBehavior, ICommand?>(nameof(PauseCommand));

    public static readonly StyledProperty<ICommand?> ResumeCommandProperty =
        AvaloniaProperty.Register<TrayIconBehavior, ICommand?>(nameof(ResumeCommand));

    private readonly NativeMenuItem pauseItem = new() { Menu = new NativeMenu() };
    private readonly NativeMenuItem resumeItem = new();
    private readonly NativeMenuItemSeparator separator = new();

    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public ICommand? ExitCommand { get => GetValue(ExitCommandProperty); set => SetValue(ExitCommandProperty, value); }

    public bool IsPauseSectionVisible { get => GetValue(IsPauseSectionVisibleProperty); set => SetValue(IsPauseSectionVisibleProperty, value); }

    public bool IsPauseVisible { get => GetValue(IsPauseVisibleProperty); set => SetValue(IsPauseVisibleProperty, value); }

    public bool IsResumeVisible { get => GetValue(IsResumeVisibleProperty); set => SetValue(IsResumeVisibleProperty, value); }

    public ICommand? PauseCommand { get => GetValue(PauseCommandProperty); set => SetValue(PauseCommandProperty, value); }

    public ICommand? ResumeCommand { get => GetValue(ResumeCommandProperty); set => SetValue(ResumeCommandProperty, value); }

    private TrayIcon? TrayIcon => AssociatedObject as TrayIcon;

    protected override void OnAttached()
    {
        if (TrayIcon == null)
        {
            return;
        }

        var isOwnMenu = TrayIcon.Menu == null;

        TrayIcon.Clicked += OnClicked;
        TrayIcon.Menu ??= new NativeMenu();

        pauseItem.Header = TranslationService.Instance.GetTranslatedValue("Pause workflow mapping");
        resumeItem.Header = TranslationService.Instance.GetTranslatedValue("Resume workflow mapping");

        foreach (var hours in ApplicationState.PauseHours)
        {
            var item = new NativeMenuItem { Header = AgenticCaptureService.BuildLabel(hours), CommandParameter = hours };
            item.Bind(NativeMenuItem.CommandProperty, this.GetObservable(PauseCommandProperty));
            pauseItem.Menu!.Items.Add(item);
        }

        resumeItem.Bind(NativeMenuItem.CommandProperty, this.GetObservable(ResumeCommandProperty));

        // The section goes before the given menu's last item, its Exit.
        var items = TrayIcon.Menu.Items;
        var index = isOwnMenu ? 0 : Math.Max(items.Count - 1, 0);
        items.Insert(index, resumeItem);
        items.Insert(index, pauseItem);
        items.Insert(index, separator);

        if (isOwnMenu)
        {
            var exitItem = new NativeMenuItem { Header = TranslationService.Instance.GetTranslatedValue("Exit") };
            exitItem.Bind(NativeMenuItem.CommandProperty, this.GetObservable(ExitCommandProperty));
            items.Add(exitItem);
        }

        UpdateVisibility();
    }

    protected override void OnDetaching()
    {
        if (TrayIcon != null)
        {
            TrayIcon.Clicked -= OnClicked;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsPauseSectionVisibleProperty || change.Property == IsPauseVisibleProperty || change.Property == IsResumeVisibleProperty)
        {
            UpdateVisibility();
        }
    }

    private void OnClicked(object? sender, EventArgs e)
    {
        if (Command?.CanExecute(null) == true)
        {
            Command.Execute(null);
        }
    }

    private void UpdateVisibility()
    {
        separator.IsVisible = IsPauseSectionVisible;
        pauseItem.IsVisible = IsPauseSectionVisible && IsPauseVisible;
        resumeItem.IsVisible = IsPauseSectionVisible && IsResumeVisible;
    }
}
