/*
 * Builds the Uzum settings window: Generator joins the XAML view, an UzumConfiguratorModel given
 * the caller's IViewManager and a new view model through MvvmFactory.CreateWindow and returns the
 * resulting Window.
 */
using System.Windows;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.ViewModels.Configs;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    public partial class UzumConfiguratorView
    {
        public UzumConfiguratorView()
        {
            InitializeComponent();
        }

        public static Window Generator(IViewManager viewManager)
        {
            var view = new UzumConfiguratorView();
            var model = new UzumConfiguratorModel(viewManager);
            var viewModel = new UzumConfiguratorViewModel();
            return MvvmFactory.CreateWindow(model, viewModel, view);
        }
    }
}
