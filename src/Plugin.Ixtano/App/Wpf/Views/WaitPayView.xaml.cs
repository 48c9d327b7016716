/*
 * Builds the payment-wait window from the view, a model holding the texts, the paid and cancel
 * callbacks and the checkPay test, and a new view model.
 */
using System;
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.ViewModels;

namespace Plugin.Ixtano.App.Wpf.Views
{
    public partial class WaitPayView
    {
        public WaitPayView()
        {
            InitializeComponent();
        }

        public static Window Generator(string title, string description, Action<Window> onStart, Action onPaid, Action onCancel, Func<bool> checkPay)
        {
            var view = new WaitPayView();
            var model = new WaitPayModel(title, description, onPaid, onCancel, checkPay);
            var viewModel = new WaitPayViewModel();
            // onStart receives the bare view before MvvmFactory.CreateWindow is called with it.
            onStart(view);
            return MvvmFactory.CreateWindow(model, viewModel, view);
        }
    }
}
