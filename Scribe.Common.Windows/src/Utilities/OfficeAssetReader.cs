using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Reads the open Office document out of its window. The title is what we always have; this 
/// adds the file path, the same way a browser gets the page's URL.
/// </summary>
internal class OfficeAssetReader
{
    private readonly OfficeAssetCache cache;
    private (nint, string, Task<Dictionary<string, string>>)? inFlight;
    private OfficeComThread? stuckThread;
    private OfficeComThread? thread;
    private const uint ObjectIDNativeObjectModel = 0xFFFFFFF0;

    private const int WordActiveEndPageNumber = 3; // wdActiveEndPageNumber

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(nint hwnd, uint dwObjectID, ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object? ppvObject);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint hWndParent, WindowUtilities.WindowCallback lpEnumFunc, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    private readonly object syncObject = new();

    public static OfficeAssetReader Instance { get; } = new(TimeProvider.System);

    // How long a read is waited for before it's given up on.
    private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(1);
    private static readonly Guid IDispatchID = new("00020400-0000-0000-C000-000000000046");
    internal OfficeAssetReader(TimeProvider timeProvider) => cache = new OfficeAssetCache(timeProvider);

    /// <summary>
    /// What the Office window's document is. The title is always answered, even while the last 
    /// read is catching up.
    /// </summary>
    internal AssetInformation? Read(nint frame, string processName)
    {
        var type = OfficeUtilities.GetAssetType(processName);
        // Null for a process that isn't a known Office application, or for no frame.
        if (type == null || frame == nint.Zero) return null;
        var documentWindow = FindChildWindow(frame, OfficeUtilities.GetDocumentWindowClass(processName));
        if (documentWindow == nint.Zero) return null;
        var title = WindowUtilities.GetWindowTitle(frame);
        lock (syncObject)
        {
            // With nothing cached, the caller gets an entry with no ID and a name taken from the
            // title.
            var known = cache.Get(documentWindow, title) ?? AssetInformation.Create(null, OfficeUtilities.GetDocumentName(title, processName), type);

            // One read per title. When one is already running for this exact title, the caller gets the same task as the caller who asked first.
            if (inFlight is var (window, read, pending) && window == documentWindow && read == title) return new AssetInformation(known, pending);

            // Windows that have since closed are dropped from the cache.
            cache.RemoveClosedWindows(IsWindow);

            // Another read is running, an earlier one is stuck, or this window isn't due a read yet: answer with what's known.
            if (inFlight != null || stuckThread != null || !cache.IsReadDue(documentWindow, title)) return new AssetInformation(known, null);

            // An STA thread of our own, so a stuck read never blocks the caller.
            var comThread = thread ??= new OfficeComThread();
            // Task.Run is used so that even queuing work onto the COM thread happens off the
            // caller's thread.
            var task = Task.Run(() => ReadAsync(comThread, documentWindow, title, processName, type));
            inFlight = (documentWindow, title, task);
            task.ContinueWith(t =>
            {
                lock (syncObject)
                {
                    // Only clear the slot if it still holds this task. By the time this runs, a
                    // newer read may already have taken it, and clearing that one would allow a
                    // second concurrent read.
                    if (inFlight is var (_, _, run) && ReferenceEquals(run, t)) inFlight = null;
                }
            }, TaskScheduler.Default);
            return new AssetInformation(known, task);
        }
    }

    private Dictionary<string, string>? CacheRead(nint documentWindow, string title, string processName, string type, (string FullName, string Name, (string Key, string Value)? Position) document)
    {
        var inTitle = OfficeUtilities.IsDocumentInTitle(document.Name, title, processName);
        var asset = inTitle ? AssetInformation.Create(OfficeUtilities.GetDocumentID(document.FullName), document.Name, type) : AssetInformation.Create(null, OfficeUtilities.GetDocumentName(title, processName), type);
        // The position is kept only when the read document matches the title, so a stale page,
        // sheet or slide is never attached to another document.
        if (inTitle && document.Position is var (key, value) && !string.IsNullOrEmpty(value)) asset[key] = value;
        lock (syncObject)
        {
            cache.Add(documentWindow, title, asset);
        }
        // Null means the title no longer names the document that was read, so the document changed
        // during the read. The cache still gets the title-based entry, so the window isn't read
        // again for the same title.
        return inTitle ? asset : null;
    }

    private static nint FindChildWindow(nint parent, string className)
    {
        nint found = nint.Zero;
        // Class names longer than the buffer are truncated, so they won't equal className and are
        // skipped.
        var name = new StringBuilder(64);
        // The callback returns false at the first match, which ends the enumeration. Only the
        // first child of the class in enumeration order is returned, or zero if there is none.
        EnumChildWindows(parent, (child, _) =>
        {
            name.Clear();
            GetClassName(child, name, name.Capacity);
            if (name.ToString() != className) return true;
            found = child;
            return false;
        }, nint.Zero);
        return found;
    }

    // The answers Office gives a document window while it's doing something else: writing a cell, editing a field, running code. Not a failure, so not a strike.
    private static bool IsBusy(Exception ex)
    {
        // The cast to uint lets the negative HResult be compared against hex literals such as
        // 0x80010001.
        uint code = (uint)ex.HResult;
        return code is 0x80010001 // RPC_E_CALL_REJECTED
                           or 0x8001010A // RPC_E_SERVERCALL_RETRYLATER
                           or 0x800AC472; // VBA_E_IGNORE
    }

    /// <summary>
    /// Reads the document on its own COM thread, and lets go when its deadline passes rather than 
    /// waiting for a process that doesn't answer calls into it.
    /// </summary>
    private async Task<Dictionary<string, string>?> ReadAsync(OfficeComThread comThread, nint documentWindow, string title, string processName, string type)
    {
        var stopwatch = Stopwatch.StartNew();
        var read = comThread.Invoke(() => ReadDocument(documentWindow, processName));
        try
        {
            // The deadline applies from the start of this wait, so a call that queued behind
            // earlier work also counts against it.
            var document = await read.WaitAsync(ReadDeadline).ConfigureAwait(false);
            var result = CacheRead(documentWindow, title, processName, type, document);
            LoggingService.Instance.Debug(result == null ? $"{processName} document changed during the read; using the title." : $"Read {processName} document in {stopwatch.ElapsedMilliseconds}ms.");
            return result;
        }
        catch (TimeoutException)
        {
            // Give up on this thread: the next read gets a new one once the stuck call has returned.
            lock (syncObject)
            {
                if (ReferenceEquals(thread, comThread)) thread = null;
                // While this is set, Read starts no new reads at all (see the check above). The
                // old thread is still blocked inside Office, and a new thread could block on the
                // same process.
                stuckThread = comThread;
                cache.RecordFailure(documentWindow);
            }
            // WaitAsync only stops waiting; it doesn't cancel anything. The call keeps running on
            // the abandoned thread, and if it finishes, its answer is still cached for the next
            // caller.
            read.ContinueWith(t =>
            {
                comThread.Dispose();
                if (t.IsCompletedSuccessfully) CacheRead(documentWindow, title, processName, type, t.Result);
                lock (syncObject)
                {
                    if (ReferenceEquals(stuckThread, comThread)) stuckThread = null;
                }
            }, TaskScheduler.Default);
            LoggingService.Instance.Debug($"{processName} didn't answer within {ReadDeadline.TotalMilliseconds}ms; using the title.");
            return null;
        }
        catch (Exception ex) when (IsBusy(ex))
        {
            // Office is busy; the next read tries again.
            lock (syncObject)
            {
                cache.RecordBusy(documentWindow);
            }
            LoggingService.Instance.Debug($"{processName} is busy (0x{ex.HResult:X8}); using the last read.");
            return null;
        }
        catch (Exception ex)
        {
            // Goes through the locked helper, because the cache is shared with Read and with the
            // continuations.
            RecordFailure(documentWindow);
            LoggingService.Instance.Debug($"Could not read {processName} document in {stopwatch.ElapsedMilliseconds}ms (0x{ex.HResult:X8}); using the title.");
            return null;
        }
    }

    /// <summary>Reads the window's document on the COM thread, and releases everything it touched on the way out.</summary>
    private static (string FullName, string Name, (string Key, string Value)? Position) ReadDocument(nint documentWindow, string processName)
    {
        // Released in reverse order. One forgotten reference keeps the Office process alive after it's quit.
        List<object> objects = [];
        try
        {
            // A static readonly field can't be passed by ref, so the GUID is copied into a local
            // first.
            var iDispatchID = IDispatchID;
            // A failing HRESULT becomes an exception here, so the busy and failure handlers in
            // ReadAsync see its code.
            Marshal.ThrowExceptionForHR(AccessibleObjectFromWindow(documentWindow, ObjectIDNativeObjectModel, ref iDispatchID, out var acc));
            if (acc == null) throw new COMException("Office returned no window object.");
            objects.Add(acc);
            dynamic window = acc;
            // Excel's window Parent is its workbook; PowerPoint and Word expose the document
            // directly.
            dynamic document = OfficeUtilities.Normalize(processName) switch
            {
                OfficeUtilities.Excel => window.Parent,
                OfficeUtilities.PowerPoint => window.Presentation,
                _ => window.Document
            };
            objects.Add(document);

            // FullName is where the file is, and Name is what the title shows, in every one of them.
            string fullName = document.FullName;
            string name = document.Name;
            return (fullName, name, ReadPosition(acc, processName, objects));
        }
        finally
        {
            // Release runs in reverse order of acquisition. The null check is there because a
            // dynamic property can come back null and still have been added.
            for (int i = objects.Count - 1; i >= 0; i--)
                if (objects[i] != null && Marshal.IsComObject(objects[i]))
                    _ = Marshal.FinalReleaseComObject(objects[i]);
        }
    }

    /// <summary>
    /// The page a document is open at, where the application has one. Every query has to be a 
    /// dynamic dispatch: statically bound they'd name Excel's Worksheet and Range, PowerPoint's 
    /// Slide and PowerPoint.SlideRange, and compile against one set of interop assemblies only.
    /// </summary>
    private static (string Key, string Value)? ReadPosition(dynamic window, string processName, List<object> objects)
    {
        try
        {
            switch (OfficeUtilities.Normalize(processName))
            {
                case OfficeUtilities.Excel:
                    {
                        // The active worksheet's name.
                        dynamic sheet = window.ActiveSheet;
                        objects.Add(sheet);
                        return (AssetInformation.SheetKey, (string)sheet.Name);
                    }
                case OfficeUtilities.PowerPoint:
                    {
                        // The slide shown in the window's view.
                        dynamic view = window.View;
                        objects.Add(view);
                        dynamic slide = view.Slide;
                        objects.Add(slide);
                        // Invariant culture keeps the slide number in plain digits whatever the
                        // user's locale.
                        return (AssetInformation.SlideKey, Convert.ToString((object)slide.SlideIndex, CultureInfo.InvariantCulture)!);
                    }
                default:
                    {
                        // The active end page is where the last character of the selection is, in any view.
                        dynamic selection = window.Selection;
                        objects.Add(selection);
                        // WordActiveEndPageNumber is passed to Selection.Information to ask for
                        // the page the selection ends on.
                        return (AssetInformation.PageKey, Convert.ToString((object)selection.Information(WordActiveEndPageNumber), CultureInfo.InvariantCulture)!);
                    }
            }
        }
        catch (Exception ex) when (!IsBusy(ex))
        {
            // An add-in that wraps the object model, a viewer that doesn't carry one of these. Not a failure.
            return null;
        }
    }

    // Counts a failed read against the window.
    private void RecordFailure(nint documentWindow)
    {
        lock (syncObject)
        {
            cache.RecordFailure(documentWindow);
        }
    }
}
