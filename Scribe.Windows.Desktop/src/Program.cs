/*
 * Windows desktop entry point that optionally starts crash reporting, routes process-wide
 * unhandled exceptions to the logger, and installs a Windows implementation of each platform
 * service on ApplicationManager. It then hands the Avalonia builder to ApplicationManager.Run.
 * Every service is assigned before Run is called. Exceptions escaping startup or the run are
 * logged and captured rather than rethrown.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Scribe.Avalonia.Desktop.Services;
using ReactiveUI.Avalonia;
using Scribe.Common;
using Scribe.Common.Services;
using Scribe.Common.Services.Products;
using Scribe.Common.Windows.Services;

namespace Scribe.Windows.Desktop;

public static class Program
{
	public static void Main(string[] args)
	{
		try
		{

			if (Configuration.IsSentryEnabled)
			{
				CrashReportingService.Instance.Initialize("https://REDACTED");
			}

			// Registered after crash reporting starts. The handler only logs and cannot stop the
			// runtime from terminating.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

			ApplicationManager.DevToolsService = new WindowsDevToolsService();
			ApplicationManager.AudioCaptureService = new WindowsAudioCaptureService();
			ApplicationManager.ApplicationUpdateService = new WindowsApplicationUpdateService();
			ApplicationManager.DialogService = new DialogService();
			ApplicationManager.AgenticCaptureService = new AgenticCaptureService();
			ApplicationManager.ControlCaptureService = new WindowsControlCaptureService();
			ApplicationManager.KeepAliveService = new WindowsKeepAliveService();
			ApplicationManager.PlatformSystemService = new WindowsSystemService();
			ApplicationManager.ScreenCaptureService = new WindowsScreenCaptureService();
			ApplicationManager.StartupService = new WindowsStartupService();
			ApplicationManager.InputHookService = new WindowsInputHookService();
			// Loads the sign-in broker's stand-in, so provider discovery finds it among the loaded assemblies.
			_ = typeof(SignInBroker.StandInAuthenticationProvider).Assembly;

			ApplicationManager.Run(BuildApplication, args);
		}
		catch (Exception e)
		{
			// Logging happens before capture, so the error is recorded even if capture throws.
			LoggingService.Instance.Error(
				"An unknown application error occurred.",
				nameof(Program), nameof(Main), e);

			CrashReportingService.Instance.Capture(e);
		}
	}

	// Avalonia configuration, don't remove; also used by visual designer.
	private static AppBuilder BuildApplication()
	{
		var options = new Win32PlatformOptions();
		// On Arm64, rendering is limited to WGL with a software fallback, tried in the listed
		// order. Other architectures keep Avalonia's default rendering modes.
		if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
		{
			options.RenderingMode =
			[
				Win32RenderingMode.Wgl,
				Win32RenderingMode.Software
			];
		}

		return AppBuilder.Configure<Avalonia.Desktop.App>()
			.UsePlatformDetect()
			.With(options)
			.LogToTrace()
			.UseReactiveUI(_ => { });
	}

	private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		// ExceptionObject may not be an Exception; in that case the cast yields null and the entry
		// has no exception details.
		LoggingService.Instance.Error(
			"A catastrophic error occurred.",
			nameof(Program), nameof(OnUnhandledException), e.ExceptionObject as Exception);
	}
}
