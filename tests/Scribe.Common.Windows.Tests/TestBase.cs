using System.Reflection;
using Scribe.Common.Models;
using Scribe.Common.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scribe.Common.Windows.Tests;

/// <summary>
/// Each test gets fresh app folders, empty settings and no services.
/// </summary>
public abstract class TestBase : IDisposable
{
    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "scribe-windows-tests", Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        // Unlike the common tests, services are disposed and nulled both before and after each
        // test.
        SetApplicationManager(null);
        EventAggregator.Instance.Clear();
        // Reflection reaches a setter that isn't public.
        SetInternal(SystemService.Instance, nameof(SystemService.LocalApplicationDataPath), Path.Combine(DataPath, "local"));
        SetInternal(SystemService.Instance, nameof(SystemService.CommonApplicationDataPath), Path.Combine(DataPath, "common"));
        // Drops loaded settings so the next use reads from the new folder.
        typeof(Settings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // No arguments by default, so launch flags never leak between tests.
        SetArguments();
    }

    public virtual void Dispose()
    {
        SetApplicationManager(null);

        // Only tests that write files create the folder.
        if (Directory.Exists(DataPath))
        {
            Directory.Delete(DataPath, true);
        }
    }

    protected static void SetArguments(params string[] arguments) =>
        typeof(ApplicationManager).GetProperty(nameof(ApplicationManager.Arguments))!.SetValue(null, arguments);

    private static void SetApplicationManager(object? value)
    {
        foreach (var property in typeof(ApplicationManager).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(i => i.GetSetMethod() != null))
        {
            (property.GetValue(null) as IDisposable)?.Dispose();
            property.SetValue(null, value);
        }
    }

    private static void SetInternal(object target, string name, object value) =>
        target.GetType().GetProperty(name)!.SetValue(target, value);
}
