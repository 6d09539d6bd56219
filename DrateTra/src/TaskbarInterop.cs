/*
 * Declares the Windows shell taskbar COM interfaces, ITaskbarList and ITaskbarList3, for calling
 * through interop. With InterfaceIsIUnknown the methods bind by declaration order, so each
 * interface lists the native methods in vtable order, including the inherited ones.
 */
using System;
using System.Runtime.InteropServices;

namespace DrateTra
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("56FDF342-FD6D-11d0-958A-006097C9A090")]
    internal interface ITaskbarList
    {
        /// <summary>
        /// The shell expects HrInit before any other method on the same object.
        /// </summary>
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    internal interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        /// <summary>
        /// fullscreen is a Win32 BOOL passed as int: nonzero marks the window fullscreen.
        /// </summary>
        void MarkFullscreenWindow(IntPtr hwnd, int fullscreen);
        /// <summary>
        /// Progress is drawn as done out of total.
        /// </summary>
        void SetProgressValue(IntPtr hwnd, ulong done, ulong total);
        void SetProgressState(IntPtr hwnd, int state);
        /// <summary>
        /// Parameters use raw window handles; there is no managed wrapper.
        /// </summary>
        void RegisterTab(IntPtr tab, IntPtr window);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr before);
        void SetTabActive(IntPtr tab, IntPtr window, uint reserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr images);
        void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
    }
}
