using System.Windows;
using System.Windows.Forms;

namespace Plugin.Ixtano.App.Helpers
{
    public static class WindowHelper
    {
        /// <summary>
        /// Развернуть окно на весь экран, начиная с его левого края
        /// </summary>
        public static void LeftWindow(Window window, Screen screen)
        {
            // WorkingArea excludes the taskbar, so the window fills the screen without covering
            // it.
            window.Left = screen.WorkingArea.Left;
            window.Top = screen.WorkingArea.Top;
            window.Width = screen.WorkingArea.Width;
            window.Height = screen.WorkingArea.Height;
        }
    }
}
