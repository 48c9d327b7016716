/*
 * Models behind the three settings windows. Each takes the Settings singleton from the kernel, so
 * its edits change the same instance the clients were built with. The changes reach disk only when
 * Save succeeds.
 */
using System;
using Ninject;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Models.Configs
{
    /// <summary>
    /// Настройки плагина в окне; Save записывает файл настроек
    /// </summary>
    public abstract class ConfiguratorModelBase : ModelBase
    {
        protected ConfiguratorModelBase(IViewManager viewManager) =>
            SaveCommand = new RelayCommand(() =>
            {
                try
                {
                    // If the write fails, the window stays open and shows the error message in a
                    // popup, and the edits stay in memory.
                    Settings.Save();
                    Close?.Invoke();
                }
                catch (Exception exception)
                {
                    viewManager.ShowErrorPopup($"Настройки не сохранены: {exception.Message}");
                }
            });

        /// <summary>
        /// Resolved when the model is created, so PluginContext.Kernel must already be built at
        /// that point.
        /// </summary>
        public Settings Settings { get; } = PluginContext.Kernel.Get<Settings>();
        public RelayCommand SaveCommand { get; }
    }

    public class ClickConfiguratorModel : ConfiguratorModelBase
    {
        public ClickConfiguratorModel(IViewManager viewManager) : base(viewManager) { }
    }

    public class UzumConfiguratorModel : ConfiguratorModelBase
    {
        public UzumConfiguratorModel(IViewManager viewManager) : base(viewManager) { }
    }

    public class IxtanoConfiguratorModel : ConfiguratorModelBase
    {
        public IxtanoConfiguratorModel(IViewManager viewManager) : base(viewManager) { }
    }
}
