using System;
using System.IO;
using System.Linq;
using Clients.Ixtano.Models;
using LazyCache;
using Plugin.Extension;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Services;
using Serilog;
using Xunit;

namespace Plugin.Ixtano.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void PluginStartsRegistersAllAndStopsCleanly()
        {
            StartPlugin();
            Plugin.Dispose();
            // Clearing the field keeps the base Dispose from stopping the plugin a second time.
            Plugin = null;

            var lines = Host.Lines.ToList();
            foreach (var part in new[] { "ClickPaymentProcessor", "ClickCallCenterPaymentProcessor", "PayMePaymentProcessor",
                         "PayMeCallCenterPaymentProcessor", "UzumCallCenterPaymentProcessor", "ScreenChangeHandler", "PluginButtonsHandler", "OrderChangeHandler" })
                Assert.Contains($"INFO \"{part}\" was registered.", lines);
            Assert.Contains("INFO [\"TimeToCoockingDetectWorker\"] was started", lines);
            Assert.Contains("INFO [\"SendFiscalDataWorker\"] was started", lines);
            Assert.Contains("INFO [\"NomenclatureService\"] Start worker updater nomenclature", lines);
            Assert.Contains("INFO [\"NomenclatureService\"] Stop worker updater nomenclature", lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("ERROR"));
            // Stopping must remove every button the plugin added.
            Assert.Empty(Host.Buttons);
        }

        [Fact]
        public void SerilogReachesIikoLogAtItsLevels()
        {
            // An exception is appended to the message as " | Type: message".
            var logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            logger.Error("plain {Number}", 1);
            logger.Error(new InvalidOperationException("broken"), "with exception");
            logger.Information("info");
            logger.Warning("warn");

            Assert.Equal(new[] { "ERROR plain 1", "ERROR with exception | InvalidOperationException: broken", "INFO info", "WARN warn" }, Host.Lines);
        }

        [Fact]
        public void NomenclatureIsFetchedKeptForSixHoursAndAskedForWhatItLacks()
        {
            var file = Path.Combine(ConfigsDirectory, "Nomenclature.dat");
            NomenclatureService Start()
            {
                // Each start gets a new, empty cache, so data can only come from the file or the
                // menu service.
                var service = new NomenclatureService(Log.Logger, new CachingService(), PluginContext.MenuItemsClient, Host);
                service.Start();
                return service;
            }

            // The first start fetches the menu and writes the file.
            Start().Stop();
            WaitFor(() => File.Exists(file) && new FileInfo(file).Length > 0);
            var calls = Services.MenuCalls;

            // The file is five hours old, inside the six-hour limit, so it is used as is.
            File.WriteAllText(file, new NomenclatureData
            {
                UpdateAt = DateTimeOffset.Now.AddHours(-5),
                Data = new[] { new ProductDto { Id = Plov, Name = "Плов из файла" } }.ToList()
            }.ToJson());
            var fresh = Start();
            Assert.Equal("Плов из файла", fresh.GetProduct(Plov).Name);
            // Samsa is not in the file but is still returned, and the menu service is not called.
            Assert.Equal("Самса", fresh.GetProduct(Samsa).Name);
            Assert.Equal(calls, Services.MenuCalls);

            // Moving the dates back far past six hours makes the next start fetch the menu again.
            File.WriteAllText(file, File.ReadAllText(file).Replace(DateTimeOffset.Now.Year.ToString(), "2000"));
            Start();
            WaitFor(() => Services.MenuCalls > calls);
        }
    }
}
