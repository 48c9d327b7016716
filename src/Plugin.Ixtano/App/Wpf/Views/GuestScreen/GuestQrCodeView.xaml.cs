/*
 * Shows the QR-code payment window on a guest screen. ShowGuestPaymentView runs on its own
 * background STA thread and creates the window there through Generator, but only when a
 * non-primary screen exists. The caller waits until that attempt ends, and the thread then keeps
 * its own dispatcher loop running until the window closes.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Awesome.Iiko.ViewSession.Helpers;
using Plugin.Ixtano.App.Helpers;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.Models.GuestScreen;
using Plugin.Ixtano.App.Wpf.ViewModels;
using Plugin.Ixtano.App.Wpf.ViewModels.GuestScreen;
using Serilog;

namespace Plugin.Ixtano.App.Wpf.Views.GuestScreen
{
    public partial class GuestQrCodeView
    {
        /// <summary>
        /// Model needs DataContext to be a GuestQrCodeViewModel; otherwise the cast yields null and
        /// reading Model throws.
        /// </summary>
        public GuestQrCodeViewModel DataContext => base.DataContext as GuestQrCodeViewModel;
        public GuestQrCodeModel Model => DataContext.Model;
        
        public GuestQrCodeView()
        {
            InitializeComponent();

            Loaded += (sender, e) =>
            {
                WindowState = WindowState.Normal;
                WindowHelper.LeftWindow(this, ScreenHelper.GetScreenWithNumber(1));
            };
        }

        public static Window Generator()
        {
            var view = new GuestQrCodeView();
            var model = new GuestQrCodeModel();
            var viewModel = new GuestQrCodeViewModel();
            return MvvmFactory.CreateWindow(model, viewModel, view);
        }
        
        /// <summary>
        /// Открыть окно оплаты на гостевом экране
        /// </summary>
        public static GuestQrCodeView ShowGuestPaymentView()
        {
            GuestQrCodeView resultWindow = null;
            var shown = new ManualResetEventSlim();
            
            var thread = new Thread(() =>
            {
                try
                {
                    if (ScreenHelper.GetScreen(item => !item.Primary) != null)
                    {
                        resultWindow = Generator() as GuestQrCodeView;
                        // Closing the window shuts down its dispatcher, so Dispatcher.Run below
                        // returns and the thread ends.
                        resultWindow.Closed += (sender, e) => resultWindow.Dispatcher.InvokeShutdown();
                        resultWindow.Show();

                    }
                    else
                        Log.Information("There is no guest screen, a second monitor is required to display the QR-code");
                }
                catch (Exception e)
                {
                    Log.Information("Гостевое окно не удалось вывести: {ErrorMEssage}", e.Message);   
                }

                // Signalled before the dispatcher loop because Dispatcher.Run blocks until the
                // window closes; the caller gets null when no window was made.
                shown.Set();
                if (resultWindow != null)
                    Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.Wait();

            return resultWindow;
        }
    }
}
