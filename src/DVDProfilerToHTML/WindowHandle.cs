namespace MelviLin.DVDProfiler
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    /// <summary>
    /// The program's own window (the console window on Windows) as owner of its dialogs.
    /// </summary>
    public class WindowHandle : IWin32Window
    {
        public IntPtr Handle
        {
            get
            {
                // Read anew on each access, and zero when the process has no main window.
                return Process.GetCurrentProcess().MainWindowHandle;
            }
        }
    }
}
