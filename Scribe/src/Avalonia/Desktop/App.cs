/*
 * Builds the desktop application in code: a resource dictionary of palette colors, brushes, tray
 * icon path data, a corner radius and font paths, then a platform-specific native menu and tray
 * icon. Every tray icon, menu item and tray behavior binds through ApplicationBinding to a path
 * under SystemTray on the application's DataContext, so they track whatever object is assigned
 * there. Names and headers pass through SetTranslated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Scribe.Avalonia.Desktop.Behaviors;
using Scribe.Avalonia.Desktop.MarkupExtensions;

namespace Scribe.Avalonia.Desktop;
/// <summary>
/// Avalonia desktop application instance hosting the Scribe shell.
/// </summary>
public partial class App : Application
{
    public override void Initialize()
    {

        // All resources, menus and tray icons are created inside InitializeComponent.
        InitializeComponent();
    }
    

    /// <summary>
    /// On macOS the app gets both a native menu and a tray icon; on Windows only a tray with its
    /// own menu; any other platform gets neither.
    /// </summary>
    private void InitializeComponent()
    {
        SetTranslated(this, NameProperty, "Scribe Desktop");
        this.Resources = new ResourceDictionary
    {
        {
            "WinTrayRecordingIconPathData",
            "M464 256A208 208 0 1 0 48 256a208 208 0 1 0 416 0zM0 256a256 256 0 1 1 512 0A256 256 0 1 1 0 256zm256-96a96 96 0 1 1 0 192 96 96 0 1 1 0-192z"
        },
        {
            "WinTrayPauseIconPathData",
            "M48 64C21.5 64 0 85.5 0 112L0 400c0 26.5 21.5 48 48 48l32 0c26.5 0 48-21.5 48-48l0-288c0-26.5-21.5-48-48-48L48 64zm192 0c-26.5 0-48 21.5-48 48l0 288c0 26.5 21.5 48 48 48l32 0c26.5 0 48-21.5 48-48l0-288c0-26.5-21.5-48-48-48l-32 0z"
        },
        {
            "Brand50Color",
            Color.FromUInt32(4294179324u)
        },
        {
            "Brand100Color",
            Color.FromUInt32(4293128696u)
        },
        {
            "Brand200Color",
            Color.FromUInt32(4291027438u)
        },
        {
            "Brand300Color",
            Color.FromUInt32(4288006111u)
        },
        {
            "Brand400Color",
            Color.FromUInt32(4285903313u)
        },
        {
            "Brand500Color",
            Color.FromUInt32(4283472065u)
        },
        {
            "Brand600Color",
            Color.FromUInt32(4281827758u)
        },
        {
            "Brand700Color",
            Color.FromUInt32(4280838287u)
        },
        {
            "Brand800Color",
            Color.FromUInt32(4280110189u)
        },
        {
            "Brand900Color",
            Color.FromUInt32(4279448653u)
        },
        {
            "Slate50Color",
            Color.FromUInt32(4294572796u)
        },
        {
            "Slate100Color",
            Color.FromUInt32(4294178038u)
        },
        {
            "Slate200Color",
            Color.FromUInt32(4293323244u)
        },
        {
            "Slate300Color",
            Color.FromUInt32(4291678419u)
        },
        {
            "Slate400Color",
            Color.FromUInt32(4289573043u)
        },
        {
            "Slate500Color",
            Color.FromUInt32(4286875789u)
        },
        {
            "Slate600Color",
            Color.FromUInt32(4286217600u)
        },
        {
            "Slate700Color",
            Color.FromUInt32(4283849310u)
        },
        {
            "Slate800Color",
            Color.FromUInt32(4281875263u)
        },
        {
            "Slate900Color",
            Color.FromUInt32(4280427557u)
        },
        {
            "Slate950Color",
            Color.FromUInt32(4279045908u)
        },
        {
            "Red50Color",
            Color.FromUInt32(4294832369u)
        },
        {
            "Red100Color",
            Color.FromUInt32(4294696928u)
        },
        {
            "Red200Color",
            Color.FromUInt32(4294361282u)
        },
        {
            "Red300Color",
            Color.FromUInt32(4293827229u)
        },
        {
            "Red400Color",
            Color.FromUInt32(4293225584u)
        },
        {
            "Red500Color",
            Color.FromUInt32(4292557632u)
        },
        {
            "Red600Color",
            Color.FromUInt32(4291240745u)
        },
        {
            "Red700Color",
            Color.FromUInt32(4288813597u)
        },
        {
            "Red800Color",
            Color.FromUInt32(4286453272u)
        },
        {
            "Red900Color",
            Color.FromUInt32(4283699730u)
        },
        {
            "Orange50Color",
            Color.FromUInt32(4294965229u)
        },
        {
            "Orange100Color",
            Color.FromUInt32(4294962645u)
        },
        {
            "Orange200Color",
            Color.FromUInt32(4294891434u)
        },
        {
            "Orange300Color",
            Color.FromUInt32(4294818420u)
        },
        {
            "Orange400Color",
            Color.FromUInt32(4294938437u)
        },
        {
            "Orange500Color",
            Color.FromUInt32(4294931750u)
        },
        {
            "Orange600Color",
            Color.FromUInt32(4293548044u)
        },
        {
            "Orange700Color",
            Color.FromUInt32(4290920716u)
        },
        {
            "Orange800Color",
            Color.FromUInt32(4288295954u)
        },
        {
            "Orange900Color",
            Color.FromUInt32(4286328082u)
        },
        {
            "Orange950Color",
            Color.FromUInt32(4282586119u)
        },
        {
            "Yellow50Color",
            Color.FromUInt32(4294900460u)
        },
        {
            "Yellow100Color",
            Color.FromUInt32(4294833102u)
        },
        {
            "Yellow200Color",
            Color.FromUInt32(4294765222u)
        },
        {
            "Yellow300Color",
            Color.FromUInt32(4294761587u)
        },
        {
            "Yellow400Color",
            Color.FromUInt32(4294889787u)
        },
        {
            "Yellow500Color",
            Color.FromUInt32(4294556432u)
        },
        {
            "Yellow600Color",
            Color.FromUInt32(4291858187u)
        },
        {
            "Yellow700Color",
            Color.FromUInt32(4288701709u)
        },
        {
            "Yellow800Color",
            Color.FromUInt32(4286006797u)
        },
        {
            "Yellow900Color",
            Color.FromUInt32(4283575818u)
        },
        {
            "Green50Color",
            Color.FromUInt32(4293917429u)
        },
        {
            "Green100Color",
            Color.FromUInt32(4292342758u)
        },
        {
            "Green200Color",
            Color.FromUInt32(4289653199u)
        },
        {
            "Green300Color",
            Color.FromUInt32(4286504116u)
        },
        {
            "Green400Color",
            Color.FromUInt32(4283159194u)
        },
        {
            "Green500Color",
            Color.FromUInt32(4281054848u)
        },
        {
            "Green600Color",
            Color.FromUInt32(4280388972u)
        },
        {
            "Green700Color",
            Color.FromUInt32(4279724119u)
        },
        {
            "Green800Color",
            Color.FromUInt32(4279193159u)
        },
        {
            "Green900Color",
            Color.FromUInt32(4278793008u)
        },
        {
            "Blue50Color",
            Color.FromUInt32(4294179324u)
        },
        {
            "Blue100Color",
            Color.FromUInt32(4293128696u)
        },
        {
            "Blue200Color",
            Color.FromUInt32(4291027438u)
        },
        {
            "Blue300Color",
            Color.FromUInt32(4288006111u)
        },
        {
            "Blue400Color",
            Color.FromUInt32(4285903313u)
        },
        {
            "Blue500Color",
            Color.FromUInt32(4283472065u)
        },
        {
            "Blue600Color",
            Color.FromUInt32(4281827758u)
        },
        {
            "Blue700Color",
            Color.FromUInt32(4280838287u)
        },
        {
            "Blue800Color",
            Color.FromUInt32(4280110189u)
        },
        {
            "Blue900Color",
            Color.FromUInt32(4279448653u)
        },
        {
            "PrimaryTranslucentBrush",
            Color.FromUInt32(0xff004cff).ToUInt32()
                .ToBrushUsingNamedResource<ISolidColorBrush>("Brand800Color")
                .ToTranslucentBrush(0.1)
        },
        {
            "DangerTranslucentBrush",
            Color.FromUInt32(0xfff9031d).ToUInt32()
                .ToBrushUsingNamedResource<ISolidColorBrush>("Red700Color")
                .ToTranslucentBrush(0.1)
        },
        {
            "GhostBrush",
            Color.FromUInt32(0xff004cff).ToUInt32()
                .ToBrushUsingNamedResource<ISolidColorBrush>("Brand800Color")
                .ToTranslucentBrush(0.1)
        },
        {
            "GhostHighlightBrush",
            Color.FromUInt32(0xff004cff).ToUInt32()
                .ToBrushUsingNamedResource<ISolidColorBrush>("Brand800Color")
                .ToTranslucentBrush(0.05)
        },
        {
            "GhostDarkBrush",
            Color.FromUInt32(0x90ffffff).ToSolidColorBrush()
        },
        {
            "GhostHighlightDarkBrush",
            Color.FromUInt32(0x1fffffff).ToSolidColorBrush()
        },
        {
            "RecordingBoundaryActiveStartColor",
            Color.FromUInt32(4285903313u)
        },
        {
            "RecordingBoundaryActiveEndColor",
            Color.FromUInt32(4281827758u)
        },
        {
            "RecordingBoundaryPausedStartColor",
            Color.FromUInt32(4289573043u)
        },
        {
            "RecordingBoundaryPausedEndColor",
            Color.FromUInt32(4286217600u)
        },
        {
            "ScribeGradientStartColor",
            Color.FromUInt32(4279703091u)
        },
        {
            "ScribeGradientMidColor",
            Color.FromUInt32(4282725887u)
        },
        {
            "ScribeGradientEndColor",
            Color.FromUInt32(4294924190u)
        },
        {
            "LivePreviewHaloStartColor",
            Color.FromUInt32(4291027438u)
        },
        {
            "LivePreviewHaloEndColor",
            Color.FromUInt32(4294179324u)
        },
        {
            "ActionIndexBadgeBackgroundBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange100Color")
        },
        {
            "TargetEllipseFillBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange100Color")
        },
        {
            "TargetEllipseStrokeBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange600Color")
        },
        {
            "TransparentWhiteColor",
            Color.FromUInt32(0xffffff)
        },
        {
            "HalfWhiteColor",
            Color.FromUInt32(0x80ffffff)
        },
        {
            "WarningIconForegroundBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange800Color")
        },
        {
            "WarningButtonBackgroundBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange50Color")
        },
        {
            "WarningButtonForegroundBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange900Color")
        },
        {
            "WarningButtonBorderBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange100Color")
        },
        {
            "WarningButtonHoverBackgroundBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange100Color")
        },
        {
            "WarningButtonHoverBorderBrush",
            Color.FromUInt32(0xffffffff).ToBrushUsingNamedResource<ISolidColorBrush>("Orange200Color")
        },
        {
            "BrandPrimaryBrush",
            Color.FromUInt32(0xff004cff).ToSolidColorBrush()
        },
        {
            "DropShadowDefaultColor",
            Color.FromUInt32(2160842209u)
        },
        {
            "HandStopBackgroundBrush",
            Color.FromUInt32(0xff9e2168).ToSolidColorBrush()
        },
        {
            "ProgressBarColor",
            Color.FromUInt32(4294728043u)
        },
        {
            "OverlayCornerRadius",
            new CornerRadius(12)
        },
        {
            "FragmentMonoFont",
            "Fonts/FragmentMono-Regular.woff2#Fragment Console"
        },
        {
            "PublicSansFont",
            "Fonts/Pub Sans_Regular.woff2#Public Sans"
        }
    };

        if (OnPlatformExtension.ShouldProvideOption("OSX"))
        {
            NativeMenu.SetMenu(this,
                new NativeMenu
                {
                    Items =
                    {
                        CreateMenuItem("ResetPermissionsCommand", "Reset Permissions")
                    }
                }
            );
        }

        if (OnPlatformExtension.ShouldProvideOption("OSX"))
        {
            var trayIcon = CreateTrayIcon();
            MacOSProperties.SetIsTemplateIcon(trayIcon, true);

            var behavior = new TrayIconBehavior();
            behavior.Bind(TrayIconBehavior.CommandProperty, ApplicationBinding("SystemTray.RestoreCommand"));
            behavior.Bind(TrayIconBehavior.ExitCommandProperty, ApplicationBinding("SystemTray.ExitCommand"));
            BindPauseSection(behavior);
            Interaction.GetBehaviors(trayIcon).Add(behavior);

            TrayIcon.SetIcons(this,
                new TrayIcons
                {
                    trayIcon
                }
            );
        }
        else if (OnPlatformExtension.ShouldProvideOption("WINDOWS"))
        {
            var trayIcon = CreateTrayIcon();
            trayIcon.ToolTipText = "Scribe Desktop";
            trayIcon.Menu = new NativeMenu
            {
                Items =
                {
                    CreateMenuItem("SystemTray.CompleteCaptureCommand", "Complete Scribe",
                        "SystemTray.IsActiveCapture"),
                    CreateMenuItem("SystemTray.PauseCaptureCommand", "Pause",
                        "SystemTray.IsCapturingNotPaused"),
                    CreateMenuItem("SystemTray.ResumeCaptureCommand", "Resume",
                        "SystemTray.IsPausedCapture"),
                    CreateMenuItem("SystemTray.MuteCaptureCommand", "Mute",
                        "SystemTray.IsUnmutedCapture"),
                    CreateMenuItem("SystemTray.UnmuteCaptureCommand", "Unmute",
                        "SystemTray.IsMutedCapture"),
                    CreateMenuItem("SystemTray.DiscardCaptureCommand", "Discard",
                        "SystemTray.IsActiveCapture"),
                    CreateMenuItem("SystemTray.ShowLivePreviewCommand", "Show live preview",
                        "SystemTray.IsActiveCaptureNotShowingLivePreview"),
                    CreateMenuItem("SystemTray.HideLivePreviewCommand", "Hide live preview",
                        "SystemTray.IsActiveCaptureShowingLivePreview"),
                    CreateMenuItem("SystemTray.ExitCommand", "Exit")
                }
            };

            var behavior = new TrayIconBehavior();
            behavior.Bind(TrayIconBehavior.CommandProperty, ApplicationBinding("SystemTray.RestoreCommand"));
            BindPauseSection(behavior);
            Interaction.GetBehaviors(trayIcon).Add(behavior);

            TrayIcon.SetIcons(this,
                new TrayIcons
                {
                    trayIcon
                }
            );
        }
    }

    /// <summary>
    /// Icon and visibility bind by path to SystemTray on the data context; a missing path leaves
    /// the icon unset rather than failing here.
    /// </summary>
    private static TrayIcon CreateTrayIcon()
    {
        var trayIcon = new TrayIcon();
        trayIcon.Bind(TrayIcon.IconProperty, ApplicationBinding("SystemTray.ApplicationIcon"));
        trayIcon.Bind(TrayIcon.IsVisibleProperty, ApplicationBinding("SystemTray.IsTrayVisible"));
        return trayIcon;
    }

    /// <summary>
    /// Shared by the macOS and Windows tray setups so both expose the same pause and resume section
    /// on the tray behavior.
    /// </summary>
    private static void BindPauseSection(TrayIconBehavior behavior)
    {
        behavior.Bind(TrayIconBehavior.IsPauseSectionVisibleProperty,
            ApplicationBinding("SystemTray.IsTrayPauseSectionVisible"));
        behavior.Bind(TrayIconBehavior.IsPauseVisibleProperty,
            ApplicationBinding("SystemTray.IsTrayPauseVisible"));
        behavior.Bind(TrayIconBehavior.IsResumeVisibleProperty,
            ApplicationBinding("SystemTray.IsTrayResumeVisible"));
        // The tray behavior's pause and resume bind to the agentic capture commands, not to the
        // PauseCaptureCommand and ResumeCaptureCommand used by the Windows menu items.
        behavior.Bind(TrayIconBehavior.PauseCommandProperty,
            ApplicationBinding("SystemTray.PauseAgenticCaptureCommand"));
        behavior.Bind(TrayIconBehavior.ResumeCommandProperty,
            ApplicationBinding("SystemTray.ResumeAgenticCaptureCommand"));
    }

    /// <summary>
    /// When isVisiblePath is null the item has no visibility binding and stays visible, as the Exit
    /// item does.
    /// </summary>
    private static NativeMenuItem CreateMenuItem(string commandPath, string header, string? isVisiblePath = null)
    {
        var item = new NativeMenuItem();
        item.Bind(NativeMenuItem.CommandProperty, ApplicationBinding(commandPath));
        // Translated headers may be bindings, so the label can change with the language.
        SetTranslated(item, NativeMenuItem.HeaderProperty, header);
        if (isVisiblePath != null)
        {
            item.Bind(NativeMenuItem.IsVisibleProperty, ApplicationBinding(isVisiblePath));
        }

        return item;
    }

    /// <summary>
    /// The tray icon, its menu and its behavior have no data context of their own: they bind to
    /// the application's.
    /// </summary>
    private static ReflectionBinding ApplicationBinding(string path) => new("DataContext." + path) { Source = Current };

    /// <summary>
    /// ProvideValue gets a null service provider because this runs outside XAML.
    /// </summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        // The translator may return either a binding (live-updating text) or a plain value; both
        // cases are handled so headers follow language changes when a binding is supplied.
        var value = new TranslatorExtension(text).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            // A plain value is set once and does not follow later language changes.
            target.SetValue(property, value);
        }
    }

}
