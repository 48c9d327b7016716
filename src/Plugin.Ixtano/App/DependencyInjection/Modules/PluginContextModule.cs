/*
 * Registers the plugin's services in a Ninject kernel. The iiko front API services are bound as
 * factories that read the static plugin context on every resolve. Settings and the HTTP clients
 * are built once inside Load and bound as constants. The settings file is read before any client
 * is constructed, because every client takes that object. One Settings instance is bound as itself
 * and as four config interfaces, and one Ixtano client serves both menu and organization lookups,
 * so all their bindings share the same objects.
 */
using System.IO;
using Awesome.Iiko.ViewSession;
using Clients.Click;
using Clients.Click.Interfaces;
using Clients.Ixtano;
using Clients.Ixtano.Interfaces;
using Clients.Notify;
using Clients.Notify.Interfaces;
using Clients.PayMe;
using Clients.PayMe.Interfaces;
using Clients.Uzum;
using Clients.Uzum.Interfaces;
using LazyCache;
using Ninject.Modules;
using Plugin.Extension;
using Plugin.Ixtano.App.Interfaces;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using Iiko = Resto.Front.Api.PluginContext;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class PluginContextModule : NinjectModule
    {
        public override void Load()
        {
            // The file is named after the plugin and sits in the iiko configs directory.
            // Settings.Load keeps this path so Save writes back to the same file.
            var settings = Settings.Load(Path.Combine(Iiko.Integration.GetConfigsDirectoryPath(), Consts.PluginName + ".json"));
            var ixtanoClient = new IxtanoClient(settings);

            Bind<ILog>().ToMethod(_ => Iiko.Log);
            Bind<IOperationService>().ToMethod(_ => Iiko.Operations);
            Bind<INotificationService>().ToMethod(_ => Iiko.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(_ => Iiko.Integration);
            Bind<ILicensingService>().ToMethod(_ => Iiko.Licensing);
            // Singleton scope means PIN authentication runs once, on the first resolve, and the
            // resulting credentials are reused afterwards.
            Bind<ICredentials>().ToMethod(_ => Iiko.Operations.AuthenticateByPin(Consts.IikoUserPin)).InSingletonScope();
            Bind<ILogger>().ToMethod(_ => Log.Logger);
            Bind<IAppCache>().ToConstant(new CachingService());
            Bind<IViewSession>().ToConstant(new ViewSession());

            Bind<Settings>().ToConstant(settings);
            Bind<IClickConfig>().ToConstant(settings);
            Bind<IPayMeConfig>().ToConstant(settings);
            Bind<IIxtanoConfig>().ToConstant(settings);
            Bind<IIxtanoPluginConfig>().ToConstant(settings);

            Bind<IMerchantClient>().ToConstant(new MerchantClient(settings));
            Bind<IReceiptClient>().ToConstant(new ReceiptClient(settings));
            Bind<IUzumPaymentClient>().ToConstant(new UzumPaymentClient(settings));
            Bind<INotifyClient>().ToConstant(new NotifyClient(settings));
            Bind<IMenuItemsClient>().ToConstant(ixtanoClient);
            Bind<IOrganizationClient>().ToConstant(ixtanoClient);

            // Singleton, so every consumer resolves the same instance that Start and Stop act on.
            Bind<INomenclatureService>().To<NomenclatureService>().InSingletonScope();
        }
    }
}
