/*
 * Raises another process's main window through two user32 functions declared by P/Invoke.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

public class ProcessManager
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ShowWindow(IntPtr handle, UInt32 nCmdShow);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowPos(IntPtr handle, IntPtr insertAfter
        , int x, int y, int width, int height, UInt32 flags);

    /// <summary>
    /// Shows the main window, then calls SetWindowPos with zero position and size; a process
    /// without a main window passes a zero handle.
    /// </summary>
    public static void SetProcessAlwaysTop(Process process)
    {
        
        ShowWindow(process.MainWindowHandle, 1);
        SetWindowPos(process.MainWindowHandle, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002);
    }


}
