using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

// The UI Automation client interfaces in their vtable order. Slots that nothing here calls keep
// their place as methods without parameters and are never called.

[ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    /// <summary>
    /// Each member is one vtable slot. Removing or reordering a placeholder shifts every later call
    /// onto the wrong native method. Trailing slots after the last used one may be left out.
    /// </summary>
    void CompareElements();
    void CompareRuntimeIds();
    void GetRootElement();
    /// <summary>
    /// These methods return HRESULTs under the hood; a failing one surfaces as a COMException,
    /// which callers catch as ExternalException.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement? ElementFromHandle(nint window);
    void ElementFromPoint();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement? GetFocusedElement();
    void GetRootElementBuildCache();
    void ElementFromHandleBuildCache();
    void ElementFromPointBuildCache();
    void GetFocusedElementBuildCache();
    void CreateTreeWalker();
    /// <summary>
    /// A property getter takes one slot, here the one right after CreateTreeWalker.
    /// </summary>
    IUIAutomationTreeWalker ControlViewWalker { [return: MarshalAs(UnmanagedType.Interface)] get; }
}

[ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    void SetFocus();
    void GetRuntimeId();
    void FindFirst();
    void FindAll();
    void FindFirstBuildCache();
    void FindAllBuildCache();
    void BuildUpdatedCache();
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetCurrentPropertyValue(int propertyId);
    void GetCurrentPropertyValueEx();
    void GetCachedPropertyValue();
    void GetCachedPropertyValueEx();
    void GetCurrentPatternAs();
    void GetCachedPatternAs();
    /// <summary>
    /// Returned as a plain IUnknown, so the caller casts it to the pattern interface it asked for.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object? GetCurrentPattern(int patternId);
}

[ComImport, Guid("4042c624-389c-4afc-a630-9df854a541fc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTreeWalker
{
    void GetParentElement();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element);
    void GetLastChildElement();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element);
}

[ComImport, Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextPattern
{
    void RangeFromPoint();
    void RangeFromChild();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRangeArray? GetSelection();
    void GetVisibleRanges();
    IUIAutomationTextRange? DocumentRange { [return: MarshalAs(UnmanagedType.Interface)] get; }
}

[ComImport, Guid("ce4ae76a-e717-4c98-81ea-47371d028eb6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRangeArray
{
    /// <summary>
    /// Valid indexes for GetElement run from 0 to Length - 1.
    /// </summary>
    int Length { get; }
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRange? GetElement(int index);
}

[ComImport, Guid("a543cc6a-f4ae-494b-8239-c814481187a8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRange
{
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRange Clone();
    void Compare();
    void CompareEndpoints();
    void ExpandToEnclosingUnit();
    void FindAttribute();
    void FindText();
    void GetAttributeValue();
    void GetBoundingRectangles();
    void GetEnclosingElement();
    [return: MarshalAs(UnmanagedType.BStr)]
    string? GetText(int maxLength);
    void Move();
    /// <summary>
    /// Returns how many units the endpoint actually moved, which can be fewer than count at the
    /// ends of the text.
    /// </summary>
    int MoveEndpointByUnit(int endpoint, int unit, int count);
    void MoveEndpointByRange(int sourceEndpoint, IUIAutomationTextRange range, int targetEndpoint);
}

[ComImport, Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationValuePattern
{
    void SetValue();
    string? CurrentValue { [return: MarshalAs(UnmanagedType.BStr)] get; }
}
