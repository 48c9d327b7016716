/*
 * Runs a view factory on its own STA thread and blocks the caller until the window it returns is
 * closed; ScreenHelper picks a monitor by a predicate or by index.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Serilog;

namespace Awesome.Iiko.ViewSession
{
    public interface IViewSession
    {
        /// <summary>
        /// Показать окно в своем STA потоке и дождаться его закрытия
        /// </summary>
        void ShowView(Func<object> createView);
    }

    public class ViewSession : IViewSession
    {
        /// <summary>
        /// Join blocks the calling thread until the dialog closes, so flags set by window callbacks
        /// are visible to the caller once ShowView returns. Failures inside the thread are only
        /// logged, so the caller never gets an exception.
        /// </summary>
        public void ShowView(Func<object> createView)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    Show(createView);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Окно не удалось показать: {ErrorMessage}", e.Message);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// If the factory returns anything that is not a Window, nothing is shown.
        /// </summary>
        private static void Show(Func<object> createView) => (createView() as Window)?.ShowDialog();
    }
}

namespace Awesome.Iiko.ViewSession.Helpers
{
    public static class ScreenHelper
    {
        public static Screen GetScreen(Func<Screen, bool> predicate) => Screen.AllScreens.FirstOrDefault(predicate);

        /// <summary>
        /// The index is zero-based; an index out of range, e.g. 3 with two monitors, or a negative
        /// one, falls back to the primary screen.
        /// </summary>
        public static Screen GetScreenWithNumber(int number) => Screen.AllScreens.ElementAtOrDefault(number) ?? Screen.PrimaryScreen;
    }
}
