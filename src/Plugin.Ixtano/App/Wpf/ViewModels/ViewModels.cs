/*
 * Empty view model types, one per model. Each only fixes the generic parameter of ViewModelBase,
 * so every WPF view gets a concrete DataContext type that exposes its model.
 */
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.Models.GuestScreen;

namespace Plugin.Ixtano.App.Wpf.ViewModels
{
    public class ClosePopupViewModel : ViewModelBase<ClosePopupModel> { }

    public class PhoneKeyboardViewModel : ViewModelBase<PhoneKeyboardModel> { }

    public class WaitPayViewModel : ViewModelBase<WaitPayModel> { }
}

namespace Plugin.Ixtano.App.Wpf.ViewModels.GuestScreen
{
    public class GuestQrCodeViewModel : ViewModelBase<GuestQrCodeModel> { }
}

namespace Plugin.Ixtano.App.Wpf.ViewModels.Configs
{
    public class ClickConfiguratorViewModel : ViewModelBase<ClickConfiguratorModel> { }

    public class UzumConfiguratorViewModel : ViewModelBase<UzumConfiguratorModel> { }

    public class IxtanoConfiguratorViewModel : ViewModelBase<IxtanoConfiguratorModel> { }
}
