/*
 * Runs the two workers directly against FrontHost orders. One must start cooking only on fully
 * paid delivery orders; the other must send Click fiscal data and mark it sent.
 */
using System.Linq;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Workers;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.Ixtano.Tests
{
    public class WorkerTests : PluginTest
    {
        [Fact]
        public void OnlyFullyPaidDeliveryOrdersGoToCookingAlsoWhenOpenInEditor()
        {
            var unpaid = Host.AddOrder(Delivery("+998901112233", ("PayMe КЦ", 98000)));
            // 98000 split over two payments of one system must still stay uncooked, as must 97000
            // in cash, which is 1000 short of 98000.
            var twoOfOneSystem = Host.AddOrder(Delivery("+998901112233", ("Uzum КЦ", 50000), ("Uzum КЦ", 48000)));
            var shortPaid = Host.AddOrder(Delivery("+998901112233", ("Наличные", 97000)));
            var paidCallCentre = Host.AddOrder(Delivery("+998901112233", ("Click КЦ", 98000)));
            paidCallCentre.SetExternalData(paidCallCentre.Payments[0].Type.Id.ToString(), new ClickPaymentCustomData());
            var open = Host.AddOrder(Delivery("+998901112233", ("Наличные", 98000)));
            // FrontHost refuses edits of the open order outside TryEditCurrentOrder, so this order
            // can reach cooking only through the editor.
            Host.OpenOrder = open;

            using (new TimeToCoockingDetectWorker())
                WaitFor(() => open.Items.TrueForAll(item => item.Status == OrderItemStatus.CookingStarted));

            Assert.True(paidCallCentre.Items.TrueForAll(item => item.Status == OrderItemStatus.CookingStarted));
            Assert.True(unpaid.Items.Concat(twoOfOneSystem.Items).Concat(shortPaid.Items).All(item => item.Status == OrderItemStatus.Added));
        }

        [Fact]
        public void ClickFiscalDataIsSentOnceAndMarked()
        {
            StartPlugin();
            var order = Host.AddOrder(Delivery("+998901112233", ("Click КЦ", 98000)));
            var key = order.Payments[0].Type.Id.ToString();
            CustomerPays(order.Id);
            WaitFor(() => order.GetExternalData<ClickPaymentCustomData>(key) != null);

            using (new SendFiscalDataWorker())
                WaitFor(() => order.GetExternalData<ClickPaymentCustomData>(key).FiscalDataSent);
            Assert.Equal(2, Payment(order.Id).Fiscal.Count());
        }
    }
}
