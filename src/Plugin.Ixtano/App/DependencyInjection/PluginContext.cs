using System;
using Ninject;
using Ninject.Modules;
using Awesome.Iiko.ViewSession;
using LazyCache;
using Clients.Ixtano.Interfaces;
using Clients.Click.Interfaces;
using Clients.Notify.Interfaces;
using Clients.PayMe.Interfaces;
using Clients.Uzum.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Interfaces;

namespace Plugin.Ixtano
{
    /// <summary>
    /// Static access point for the plugin's services. Every property reads Kernel again and
    /// resolves on each access, so whether two reads return the same instance depends on the
    /// binding scope in the module currently loaded. Each property goes through Controller.Kernel
    /// at the moment it is read, so it resolves from whatever kernel that returns at that point;
    /// objects resolved earlier and kept by callers are not replaced by SetModule. Initialize
    /// resolves NomenclatureService only when it is called, so a module set beforehand decides
    /// which implementation is started.
    /// </summary>
    public static class PluginContext
    {
        /// <summary>
        /// Built by the static initializer on first touch of any member, with PluginContextModule
        /// as the starting module. If this constructor throws, the runtime wraps the error in
        /// TypeInitializationException, and every later access to this class fails the same way for
        /// the lifetime of the app domain.
        /// </summary>
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());

        /// <summary>
        /// Dependency Injection Контейнер
        /// </summary>
        public static IKernel Kernel => Controller.Kernel;

        /// <summary>
        /// Сервис логгирования iiko
        /// </summary>
        public static ILog IikoLogger => Kernel.Get<ILog>();

        /// <summary>
        /// Сервис для кэширования
        /// </summary>
        public static IAppCache AppCache => Kernel.Get<IAppCache>();
        
        /// <summary>
        /// Параметры доступа
        /// </summary>
        public static ICredentials Credentials => Kernel.Get<ICredentials>();
        
        /// <summary>
        /// Сервис DI
        /// </summary>
        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();
        
        /// <summary>
        /// Сервис лицензирования
        /// </summary>
        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();
        
        /// <summary>
        /// Процессинговый сервис
        /// </summary>
        public static IOperationService Operations => Kernel.Get<IOperationService>();

        /// <summary>
        /// Сервис уведомлений
        /// </summary>
        public static INotificationService Notifications => Kernel.Get<INotificationService>();

        /// <summary>
        /// Сервис интеграции плагина
        /// </summary>
        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();
        
        /// <summary>
        /// Сессия отображения окон
        /// </summary>
        public static IViewSession ViewSession => Kernel.Get<IViewSession>();
        
        /// <summary>
        /// Клиент Click
        /// </summary>
        public static IMerchantClient MerchantClient => Kernel.Get<IMerchantClient>();
        
        /// <summary>
        /// Клиент PayMe
        /// </summary>
        public static IReceiptClient ReceiptClient => Kernel.Get<IReceiptClient>();
        
        /// <summary>
        /// Клиент для Uzum
        /// </summary>
        public static IUzumPaymentClient PaymentClient => Kernel.Get<IUzumPaymentClient>();

        /// <summary>
        /// Клиент уведомлений
        /// </summary>
        public static INotifyClient NotifyClient => Kernel.Get<INotifyClient>();
        
        /// <summary>
        /// Клиент для организации
        /// </summary>
        public static IOrganizationClient OrganizationClient => Kernel.Get<IOrganizationClient>();
        
        /// <summary>
        /// Клиент для получения данных из Ixtano
        /// </summary>
        public static IMenuItemsClient MenuItemsClient => Kernel.Get<IMenuItemsClient>();
        
        /// <summary>
        /// Конфигурации для Click
        /// </summary>
        public static IClickConfig ClickConfig => Kernel.Get<IClickConfig>();
        
        /// <summary>
        /// Конфигурации для PayMe
        /// </summary>
        public static IPayMeConfig PayMeConfig => Kernel.Get<IPayMeConfig>();
        
        /// <summary>
        /// Конфигурации для работы с Ixtano
        /// </summary>
        public static IIxtanoConfig IxtanoConfig => Kernel.Get<IIxtanoConfig>();
        
        /// <summary>
        /// Конфигурации для работы с плагином Ixtano
        /// </summary>
        public static IIxtanoPluginConfig IxtanoPluginConfig => Kernel.Get<IIxtanoPluginConfig>();

        
        /// <summary>
        /// Сервис поиска соответствий
        /// </summary>
        public static INomenclatureService NomenclatureService => Kernel.Get<INomenclatureService>();
        
        /// <summary>
        /// Сбросить модуль
        /// Нельзя пользоваться Kernel после этого метода
        /// </summary>
        public static void ResetModule() => Controller.ResetModule();

        /// <summary>
        /// Задать новый Module
        /// </summary>
        /// <param name="module">Модуль</param>
        public static void SetModule(NinjectModule module) => Controller.SetModule(module);

        /// <summary>
        /// Метод инициализации класса        
        /// </summary>
        public static void Initialize() => NomenclatureService.Start();
    }
}
