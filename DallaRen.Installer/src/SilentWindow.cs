/*
 * Creates a hidden popup window and pumps the calling thread's message queue until a quit message
 * is posted to that thread. Another thread ends the loop by passing the recorded thread id to
 * Quit. The window is destroyed on disposal.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DallaRen.Installer;

/// <summary>A hidden popup window with its own message loop, ended by posting a quit message.</summary>
internal sealed class SilentWindow : IDisposable
{
    private const uint PopupStyle = 0x80000000;
    private const uint QuitMessage = 0x0012;

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string name, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    private static extern int GetMessage(out Message message, nint window, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
    private static extern nint DispatchMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
    private static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    public nint Handle { get; }

    /// <summary>
    /// This is captured on the constructing thread. Run reads that same thread's queue, so
    /// construction and Run belong on one thread for Quit to reach the loop.
    /// </summary>
    public uint ThreadId { get; } = GetCurrentThreadId();

    public SilentWindow()
    {
        Handle = CreateWindowEx(0, "STATIC", "DallaRen Installer", PopupStyle, 0, 0, 0, 0, 0, 0, 0, 0);
        if (Handle == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>Pumps messages until a quit message arrives.</summary>
    public void Run()
    {
        int result;
        // GetMessage returns a positive value for an ordinary message and 0 for the quit message,
        // which ends the loop normally. It returns -1 on failure, which is reported below.
        while ((result = GetMessage(out Message message, 0, 0, 0)) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
        if (result < 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// A zero thread id is ignored, so a window that never recorded a thread cannot be targeted.
    /// </summary>
    public static void Quit(uint thread)
    {
        if (thread != 0)
            PostThreadMessage(thread, QuitMessage, 0, 0);
    }

    public void Dispose()
        => DestroyWindow(Handle);

    /// <summary>
    /// The fields are in the order of the native MSG structure. The two ints stand in for its point
    /// field.
    /// </summary>
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }
}
