using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Ninject;
using Plugin.Ixtano;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Ixtano.Tests
{
    /// <summary>
    /// Each test: a new iiko Front stand-in and plugin, as iiko Front creates it; one services stand-in for all.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Must match the port given to Services.Server below.
        /// </summary>
        private const string Url = "http://127.0.0.1:5091";
        protected static readonly Services.Server Services = new Services.Server(5091, "menu.json");
        protected static readonly Guid Plov = new Guid("a1f0c7d2-0001-4e6b-9c1a-000000000001");
        protected static readonly Guid Samsa = new Guid("a1f0c7d2-0002-4e6b-9c1a-000000000002");
        protected static readonly Guid Tea = new Guid("a1f0c7d2-0003-4e6b-9c1a-000000000003");
        protected readonly FrontHost Host;
        protected readonly string ConfigsDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected IxtanoPlugin Plugin;

        protected PluginTest()
        {
            Directory.CreateDirectory(ConfigsDirectory);
            // Start replaces the static Resto PluginContext members, so the host of the latest
            // test is the one the plugin sees.
            Host = FrontHost.Start(ConfigsDirectory);
            Host.AddProduct(new Product { Id = Plov, Name = "Плов", Price = 45000, TaxPercent = 12 });
            Host.AddProduct(new Product { Id = Samsa, Name = "Самса", Price = 8000 });
            Host.AddProduct(new Product { Id = Tea, Name = "Чай", Price = 5000 });
            foreach (var name in new[] { "PayMe КЦ", "Click КЦ", "Uzum КЦ", "PayMe", "Click", "Наличные", "#Сертификат" })
                Host.AddPaymentType(name);
            // The settings are written to the file before any plugin exists, so a later
            // StartPlugin finds these values there.
            var settings = Settings.Load(Path.Combine(ConfigsDirectory, "IxtanoPlugin.json"));
            settings.PayMeServer = settings.ClickServer = settings.UzumServer = settings.MenuUrl = settings.OrganizationUrl = Url;
            settings.WaitingForPaymentInMinutes = 1;
            settings.DeliveryWaitingForPaymentInMinutes = 15;
            settings.Save();
            PluginContext.SetModule(new PluginContextModule());
        }

        protected Settings Settings => PluginContext.Kernel.Get<Settings>();

        protected void StartPlugin() => Plugin = new IxtanoPlugin();

        protected DeliveryOrder Delivery(string phone, params (string Type, decimal Sum)[] payments)
        {
            // The items total 2 × 45000 + 8000 = 98000, the sum the tests pay.
            var order = new DeliveryOrder { Phone = phone, ExpectedDeliverTime = DateTime.Now.AddMinutes(30) };
            order.Items.Add(new ProductItem(Host.GetProductById(Plov), 2));
            order.Items.Add(new ProductItem(Host.GetProductById(Samsa), 1));
            order.Payments.AddRange(payments.Select(payment => Host.NewPayment(payment.Type, payment.Sum)));
            return order;
        }

        /// <summary>The customer pays what the services stand-in holds for the order.</summary>
        protected static void CustomerPays(Guid orderId)
        {
            WaitFor(() => Payment(orderId) != null);
            new WebClient().UploadString($"{Url}/pay/{orderId}", "");
        }

        protected static global::Services.Payment Payment(Guid orderId)
        {
            lock (Services.Payments)
                return Services.Payments.LastOrDefault(payment => payment.OrderId == orderId.ToString());
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 200 ms apart, about 20 seconds in all.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            // Checked once more so that a timeout fails with the host's printed lines as the
            // message.
            Assert.True(condition(), string.Join("\n", PluginContextLines()));
        }

        private static System.Collections.Generic.IEnumerable<string> PluginContextLines() => ((FrontHost)Resto.Front.Api.PluginContext.Log).Lines;

        public void Dispose() => Plugin?.Dispose();
    }
}
