using System.Runtime.InteropServices;
using Scribe.Common.Models;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// The part of Windows UI Automation's COM client that the control capture calls, declared in
/// vtable order; the slots it doesn't call are placeholders.
/// </summary>
internal static class UIAutomation
{
    internal const int BoundingRectanglePropertyId = 30001;
    internal const int ControlTypePropertyId = 30003;
    internal const int DocumentControlTypeId = 50030;
    internal const int EditControlTypeId = 50004;
    internal const int IsPasswordPropertyId = 30019;
    internal const int NamePropertyId = 30005;
    internal const int ProcessIdPropertyId = 30002;
    internal const int ValueValuePropertyId = 30045;

    private const int FirstControlTypeId = 50000;

    /// <summary>
    /// The programmatic names of the control types, from 50000 (Button) on.
    /// </summary>
    private static readonly string[] ControlTypeNames =
    [
        "Button", "Calendar", "CheckBox", "ComboBox", "Edit", "Hyperlink", "Image", "ListItem", "List", "Menu", "MenuBar",
        "MenuItem", "ProgressBar", "RadioButton", "ScrollBar", "Slider", "Spinner", "StatusBar", "Tab", "TabItem", "Text",
        "ToolBar", "ToolTip", "Tree", "TreeItem", "Custom", "Group", "Thumb", "DataGrid", "DataItem", "Document",
        "SplitButton", "Window", "Pane", "Header", "HeaderItem", "Table", "TitleBar", "Separator", "SemanticZoom", "AppBar"
    ];

    internal static IUIAutomation Create() =>
        (IUIAutomation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E"), true)!)!;

    /// <summary>
    /// Depth-first search for the browser's address bar: the first edit control outside the
    /// page's document, at most maxDepth levels below the window.
    /// </summary>
    internal static T? FindAddressBar<T>(T window, Func<T, IEnumerable<T>> children, Func<T, int> controlType, int maxDepth) where T : class
    {
        foreach (var child in children(window))
        {
            var type = controlType(child);
            if (type == EditControlTypeId)
            {
                return child;
            }

            // The page's own fields are not the address bar, and its tree can be huge.
            if (type != DocumentControlTypeId && maxDepth > 1 && FindAddressBar(child, children, controlType, maxDepth - 1) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    internal static IEnumerable<IUIAutomationElement> GetChildren(IUIAutomationTreeWalker walker, IUIAutomationElement element)
    {
        for (walker.GetFirstChildElement(element, out var child); child != null; walker.GetNextSiblingElement(child, out child))
        {
            yield return child;
        }
    }

    internal static string? GetControlTypeName(int controlType) =>
        controlType - FirstControlTypeId is var index && index >= 0 && index < ControlTypeNames.Length ? ControlTypeNames[index] : null;

    internal static object? GetProperty(IUIAutomationElement element, int propertyId) =>
        element.GetCurrentPropertyValue(propertyId, out var value) == 0 ? value : null;

    /// <summary>
    /// A BoundingRectangle value (left, top, width, height), or null for an element off screen.
    /// </summary>
    internal static Rectangle? ToRectangle(object? value) =>
        value is double[] { Length: 4 } r && r[2] > 0 && r[3] > 0 ? new Rectangle((int)r[0], (int)r[1], (int)r[2], (int)r[3]) : null;

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomation
    {
        void CompareElements();
        void CompareRuntimeIds();
        void GetRootElement();
        [PreserveSig] int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
        [PreserveSig] int ElementFromPoint(POINT point, out IUIAutomationElement element);
        [PreserveSig] int GetFocusedElement(out IUIAutomationElement element);
        void GetRootElementBuildCache();
        void ElementFromHandleBuildCache();
        void ElementFromPointBuildCache();
        void GetFocusedElementBuildCache();
        void CreateTreeWalker();
        [PreserveSig] int GetControlViewWalker(out IUIAutomationTreeWalker walker);
        void GetContentViewWalker();
        void GetRawViewWalker();
        void GetRawViewCondition();
        void GetControlViewCondition();
        void GetContentViewCondition();
        void CreateCacheRequest();
        void CreateTrueCondition();
        void CreateFalseCondition();
        void CreatePropertyCondition();
        void CreatePropertyConditionEx();
        void CreateAndCondition();
        void CreateAndConditionFromArray();
        void CreateAndConditionFromNativeArray();
        void CreateOrCondition();
        void CreateOrConditionFromArray();
        void CreateOrConditionFromNativeArray();
        void CreateNotCondition();
        void AddAutomationEventHandler();
        void RemoveAutomationEventHandler();
        void AddPropertyChangedEventHandlerNativeArray();
        void AddPropertyChangedEventHandler();
        void RemovePropertyChangedEventHandler();
        void AddStructureChangedEventHandler();
        void RemoveStructureChangedEventHandler();
        [PreserveSig] int AddFocusChangedEventHandler(nint cacheRequest, IUIAutomationFocusChangedEventHandler handler);
        [PreserveSig] int RemoveFocusChangedEventHandler(IUIAutomationFocusChangedEventHandler handler);
    }

    [ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationElement
    {
        void SetFocus();
        void GetRuntimeId();
        void FindFirst();
        void FindAll();
        void FindFirstBuildCache();
        void FindAllBuildCache();
        void BuildUpdatedCache();
        [PreserveSig] int GetCurrentPropertyValue(int propertyId, [MarshalAs(UnmanagedType.Struct)] out object value);
    }

    [ComImport, Guid("4042C624-389C-4AFC-A630-9DF854A541FC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationTreeWalker
    {
        [PreserveSig] int GetParentElement(IUIAutomationElement element, out IUIAutomationElement parent);
        [PreserveSig] int GetFirstChildElement(IUIAutomationElement element, out IUIAutomationElement first);
        void GetLastChildElement();
        [PreserveSig] int GetNextSiblingElement(IUIAutomationElement element, out IUIAutomationElement next);
    }

    [ComImport, Guid("C270F6B5-5C69-4290-9745-7A7F97169468"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationFocusChangedEventHandler
    {
        [PreserveSig] int HandleFocusChangedEvent(IUIAutomationElement sender);
    }
}
