/*
 * Builds the close popup window: Generator creates the XAML view, a model holding the given title
 * and description, and a fresh view model, then passes all three to MvvmFactory.CreateWindow.
 */
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.ViewModels;

namespace Plugin.Ixtano.App.Wpf.Views
{
    public partial class ClosePopupView
    {
        public ClosePopupView()
        {
            InitializeComponent();
        }

        public static Window Generator(string title, string description)
        {
            var view = new ClosePopupView();
            var model = new ClosePopupModel(title, description);
            var viewModel = new ClosePopupViewModel();
            return MvvmFactory.CreateWindow(model, viewModel, view);
        }
    }
}
