using System.Globalization;
using System.IO;
using System.Linq;
using Clients.Uzum.Models;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.Uzum;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Base;
using Plugin.Ixtano.App.Processors.Click;
using Plugin.Ixtano.App.Processors.PayMe;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Resto.Front.Api.Host;
using Xunit;

namespace Plugin.Ixtano.Tests
{
    public class PaymentTests : PluginTest
    {
        [Theory]
        [InlineData("PayMe КЦ", "cancelled")]
        [InlineData("Uzum КЦ", "refunded")]
        [InlineData("Click КЦ", "refunded")]
        public void CallCentrePaymentIsPaidStoredAndUndoneWhenRemoved(string type, string removedState)
        {
            StartPlugin();
            // 98000 is the order's whole sum: Delivery adds two Плов at 45000 and one Самса at
            // 8000, so 90000 + 8000.
            var order = Host.AddOrder(Delivery("+998901112233", (type, 98000)));
            var expected = order.ExpectedDeliverTime;
            CustomerPays(order.Id);
            // Paid means both conditions hold: external data exists under the payment type's id,
            // and the expected delivery time is 15 minutes earlier, which is the
            // DeliveryWaitingForPaymentInMinutes value PluginTest saves.
            WaitFor(() => Host.TryGetOrderExternalDataByKey(order, order.Payments[0].Type.Id.ToString()) != null
                          && order.ExpectedDeliverTime == expected.AddMinutes(-15));

            Host.RemovePayment(order, order.Payments[0].Id);
            Assert.Equal(removedState, Payment(order.Id).State);
        }

        [Fact]
        public void UnpaidPhonelessAndHallCallCentrePaymentsAreRefused()
        {
            StartPlugin();
            // With a wait of 0 minutes the unpaid Uzum order times out at once, and PayMe and
            // Click are pointed at an address where the test expects their calls to fail.
            Settings.WaitingForPaymentInMinutes = 0;
            Settings.PayMeServer = Settings.ClickServer = "http://127.0.0.1:1";
            var unpaid = Host.AddOrder(Delivery("+998901112233", ("Uzum КЦ", 98000)));
            var phoneless = Host.AddOrder(Delivery(null, ("Click КЦ", 98000)));
            var failed = new[] { "PayMe КЦ", "Click КЦ" }.Select(type => Host.AddOrder(Delivery("+998901112233", (type, 98000)))).ToList();
            // FrontHost.AddPayment returns null when the payment system's Pay throws, so this
            // checks that Uzum КЦ is refused on a hall order; the popup line asserted below gives
            // the reason.
            Assert.Null(Host.AddPayment(Host.AddOrder(new HallOrder()), "Uzum КЦ", 1000));

            WaitFor(() => unpaid.Problem == "Время ожидания оплаты истекло."
                          && phoneless.Problem == "Отсутствует номер телефона, не возможно создать платеж."
                          && failed.All(order => order.Problem == "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты."));
            Assert.Contains(Host.Lines, line => line.StartsWith("ERROR POPUP Тип оплаты Uzum КЦ не предназначен для использования в зале."));
        }

        [Fact]
        public void RegisterBodySplitsCertificateDiscountsAndNeedsFiscalData()
        {
            var order = new DeliveryOrder { Phone = "+998901112233" };
            order.Items.AddRange(Enumerable.Range(0, 3).Select(_ => new ProductItem(Host.GetProductById(Samsa), 1)));
            order.Items[0].ResultSum = 7000;
            order.Payments.Add(Host.NewPayment("#Сертификат", 2));
            order.Payments.Add(Host.NewPayment("Наличные", 22998));
            Host.AddOrder(order);

            Assert.Equal(2, order.GetAmountPaymentType(null, "#"));
            Assert.Equal(22998, order.GetAmountPaymentType(order.Payments[1].Type));
            var items = order.ToRegisterBody().MerchantParams.Cart.Items;
            // The certificate's 2 is split over the three lines in hundredths: 200 becomes 67, 67
            // and the remaining 66. With 1 below, 100 becomes 33, 33 and the remaining 34.
            Assert.Equal(new long?[] { 67, 67, 66 }, items.Select(item => item.ReceiptParams.Voucher));
            // Only the first line carries a discount: 8000 − 7000 = 1000, which is 100000 in
            // hundredths.
            Assert.Equal(new uint?[] { 100000, null, null }, items.Select(item => item.ReceiptParams.Discount));
            Assert.All(items, item => Assert.Equal("309876543", item.ReceiptParams.Tin));
            order.Payments[0] = Host.NewPayment("#Сертификат", 1);
            Assert.Equal(new long?[] { 33, 33, 34 }, order.ToRegisterBody().MerchantParams.Cart.Items.Select(item => item.ReceiptParams.Voucher));
            order.Items[2] = new ProductItem(Host.GetProductById(Samsa), 0.5m);
            var half = order.ToRegisterBody().MerchantParams.Cart.Items[2];
            Assert.Equal((0.5m, 400000L), (half.Quantity, half.Total));

            order.Items.Add(new ProductItem(Host.GetProductById(Tea), 1));
            // Чай is a known product, yet the test expects no packaging code for it. Компот, added
            // only to the host, has no product data at all. Either case makes the whole body fail.
            Assert.Equal("Не удалось найти код упаковки по товару Чай.", Assert.Throws<FiscalizationException>(() => order.ToRegisterBody()).Message);
            order.Items[3] = new ProductItem(Host.AddProduct(new Product { Name = "Компот", Price = 1 }), 1);
            Assert.Equal("Не удалось найти данные по товару Компот.", Assert.Throws<FiscalizationException>(() => order.ToRegisterBody()).Message);
        }

        [Theory]
        [InlineData("PayMe")]
        [InlineData("Click")]
        public void HallPaymentIsSentToPhoneAndPaidIntoCustomData(string type)
        {
            using var processor = type == "PayMe" ? new PayMePaymentProcessor() : (HallPaymentProcessorBase)new ClickPaymentProcessor();
            var order = new HallOrder();
            order.Items.Add(new ProductItem(Host.GetProductById(Plov), 1));
            Host.AddOrder(order);
            var item = Host.NewPayment(type, 45000);

            var paymentId = processor.CreatePayment(order, item);
            processor.SendToPhone(paymentId, item, "+998907770011");
            // CheckPay stays false until CustomerPays marks the payment paid. Once it is true, the
            // payment data is stored in the order under the type's id.
            Assert.False(processor.CheckPay(order, item, paymentId));
            Assert.Contains(Services.Sms, sms => (string)sms["phone"] == "+998907770011");
            CustomerPays(order.Id);
            Assert.True(processor.CheckPay(order, item, paymentId));
            Assert.NotNull(Host.TryGetOrderExternalDataByKey(order, item.Type.Id.ToString()));
            var culture = CultureInfo.CurrentCulture;
            // ru-RU writes 0.5 as 0,5, so the URL must not take its amount format from the current
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            Assert.DoesNotContain(",", processor.GetPayUrl(paymentId, Host.NewPayment(type, 0.5m)));
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void WaitPayModelPollsUntilPaidAndStopsOnCancel()
        {
            var checks = 0;
            var paid = false;
            var cancelled = false;
            var paying = new WaitPayModel("PayMe", "", () => paid = true, () => cancelled = true, () => ++checks == 2);
            WaitFor(() => paid);

            var waiting = new WaitPayModel("PayMe", "", () => paid = false, () => cancelled = true, () => false);
            waiting.CancelCommand.Execute(null);
            // The second model's paid callback would reset paid to false. Because that model's
            // check never increments, checks stays at 2 only if the first model stopped polling
            // once it was paid.
            Assert.True(cancelled && paid && checks == 2);
            System.GC.KeepAlive(paying);
        }

        [Fact]
        public void ConfiguratorSavesSettingsFile()
        {
            var model = new ClickConfiguratorModel(Host);
            model.Settings.ServiceId = "777";
            model.SaveCommand.Execute(null);
            Assert.Contains("\"ServiceId\": \"777\"", File.ReadAllText(Path.Combine(ConfigsDirectory, "IxtanoPlugin.json")));
        }
    }
}
