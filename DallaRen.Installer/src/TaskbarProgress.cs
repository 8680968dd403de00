/*
 * Mirrors progress and attention requests on a window's taskbar button through a driver that holds
 * the wanted state. The driver applies that state to a sink, by default the shell taskbar list
 * object. The window is subclassed so the shell's TaskbarButtonCreated message reaches the driver.
 * Missing native entry points leave the object quietly inert instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace DallaRen.Installer;

/// <summary>
/// Mirrors install progress on the taskbar button: determinate while a share is known,
/// indeterminate while work has no determinate meter, cleared at rest, and a flash for attention
/// while the window is in the background. Inert wherever the native calls are unavailable.
/// </summary>
internal sealed partial class TaskbarProgress : IDisposable
{
    private const int FlashTray = 0x000002;
    private const int FlashTimerNoForeground = 0x00C;
    private readonly nint window;
    private readonly TaskbarProgressDriver driver;
    private readonly uint buttonCreated;
    /// <summary>
    /// The delegate is kept in a field so it stays alive for as long as native code holds it as the
    /// subclass procedure.
    /// </summary>
    private readonly SubclassProc procedure;
    private bool subclassed;

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
    private static extern bool SetWindowSubclass(nint window, SubclassProc procedure, nuint id, nuint data);

    [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
    private static extern bool RemoveWindowSubclass(nint window, SubclassProc procedure, nuint id);

    [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
    private static extern nint DefSubclassProc(nint window, uint message, nint wParam, nint lParam);

    /// <summary>The sink is injectable so tests observe requested states without native calls; a
    /// null sink opens the shell one. The window is subclassed to notice TaskbarButtonCreated.</summary>
    public TaskbarProgress(nint window, Func<ITaskbarProgressSink>? sink = null)
    {
        this.window = window;
        driver = new TaskbarProgressDriver(sink ?? (() => new ShellSink(window)));
        procedure = Procedure;
        try
        {
            buttonCreated = RegisterWindowMessage("TaskbarButtonCreated");
            // Subclass id 1 must match the one passed to RemoveWindowSubclass in Dispose. A zero
            // window is never subclassed.
            subclassed = window != 0 && SetWindowSubclass(window, procedure, 1, 0);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    public TaskbarProgressState Wanted => driver.Wanted;

    public bool Applied => driver.Applied;

    public void Set(TaskbarProgressState state)
        => driver.Set(state);

    /// <summary>Flashes the taskbar button only while the window is not in the foreground.</summary>
    public void FlashIfBackground()
    {
        try
        {
            // With a zero window the foreground check is skipped, so the flash is always
            // requested.
            if (window != 0 && GetForegroundWindow() == window)
                return;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return;
        }
        driver.Flash();
    }

    /// <summary>Whether the window is in the foreground; true where that cannot be asked.</summary>
    public bool IsForeground
    {
        get
        {
            try
            {
                return GetForegroundWindow() == window;
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
            {
                // When the foreground cannot be asked, the window counts as foreground.
                return true;
            }
        }
    }

    private nint Procedure(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (buttonCreated != 0 && message == buttonCreated)
            driver.ButtonCreated();
        // Every message, the button-created one included, still goes on to the default subclass
        // processing.
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        // The flag makes Dispose idempotent and skips removal when subclassing never succeeded.
        if (!subclassed)
            return;
        subclassed = false;
        try
        {
            RemoveWindowSubclass(window, procedure, 1);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    private sealed class ShellSink : ITaskbarProgressSink
    {
        private const int NoProgress = 0x0;
        private const int Indeterminate = 0x1;
        private const int Normal = 0x2;
        private const int Error = 0x4;
        private const int Paused = 0x8;
        private readonly nint window;
        private readonly ITaskbarList3 list;

        /// <summary>Creates and initializes the shell object itself rather than assuming it is agile.</summary>
        public ShellSink(nint window)
        {
            this.window = window;
            list = (ITaskbarList3)new TaskbarListClass();
            list.HrInit();
        }

        public void Set(TaskbarProgressState state)
        {
            // None and Indeterminate set only the state. Every other mode sets a value out of 100
            // first, so Percent 40 with Paused shows a paused bar at 40 of 100.
            switch (state.Mode)
            {
                case TaskbarProgressMode.None:
                    list.SetProgressState(window, NoProgress);
                    break;
                case TaskbarProgressMode.Indeterminate:
                    list.SetProgressState(window, Indeterminate);
                    break;
                default:
                    list.SetProgressValue(window, (ulong)state.Percent, 100);
                    list.SetProgressState(
                        window,
                        state.Mode == TaskbarProgressMode.Error
                            ? Error
                            : state.Mode == TaskbarProgressMode.Paused
                                ? Paused
                                : Normal);
                    break;
            }
        }

        public void Flash()
        {
            FlashInfo info = new()
            {
                Size = (uint)Marshal.SizeOf<FlashInfo>(),
                Window = window,
                Flags = 0x2 | FlashTray | FlashTimerNoForeground,
                Count = uint.MaxValue,
                Timeout = 0,
            };
            FlashWindowEx(ref info);
        }
    }

    /// <summary>
    /// The fields follow the native FLASHWINFO layout, and Size must carry the marshaled size of
    /// this struct.
    /// </summary>
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>Declares the vtable in order up to SetProgressState.</summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        /// <summary>
        /// The methods must keep this exact order, because calls go by vtable slot. Reordering or
        /// removing one would invoke the wrong native method.
        /// </summary>
        void HrInit();

        void AddTab(nint hwnd);

        void DeleteTab(nint hwnd);

        void ActivateTab(nint hwnd);

        void SetActiveAlt(nint hwnd);

        void MarkFullscreenWindow(
            nint hwnd,
            [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

        void SetProgressValue(nint hwnd, ulong completed, ulong total);

        void SetProgressState(nint hwnd, int flags);
    }

    /// <summary>
    /// The parameters mirror the native subclass procedure, so the id and data values passed to
    /// SetWindowSubclass arrive here.
    /// </summary>
    private delegate nint SubclassProc(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data);
}
