/*
 * Click payment at a hall table, built on HallPaymentProcessorBase. The order id serves as the
 * Click merchant transaction id, so the QR link, the phone invoice, the status check and the
 * cancellation all refer to the same payment without a server call to create it.
 */
using System;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Click
{
    internal sealed class ClickPaymentProcessor : HallPaymentProcessorBase
    {
        public static readonly string[] PaymentNames = { "Click", "Клик" };
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Logs and returns null when construction fails, e.g. on a license restriction.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable processor = null;

            try
            {
                processor = new ClickPaymentProcessor();

                Log.Information("{ProcessorName} was registered.", nameof(ClickPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(ClickPaymentProcessor));
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }

            return processor;
        }

        /// <summary>
        /// Платеж Click определяется merchant_trans_id - id заказа; счет создается, когда гость дает телефон
        /// </summary>
        internal override string CreatePayment(IOrder order, IPaymentItem paymentItem) => order.Id.ToString();

        /// <summary>
        /// The link is built locally from the order id and the item sum.
        /// </summary>
        internal override string GetPayUrl(string paymentId, IPaymentItem paymentItem) =>
            PluginContext.MerchantClient.GetPayUrl(paymentId, paymentItem.Sum);

        internal override void SendToPhone(string paymentId, IPaymentItem paymentItem, string phone) =>
            PluginContext.MerchantClient.CreateInvoice(paymentItem.Sum, phone, paymentId);

        internal override bool CheckPay(IOrder order, IPaymentItem paymentItem, string paymentId) =>
            paymentItem.CheckClickPay(order, paymentId);

        /// <summary>
        /// The base calls this whenever payment was not confirmed, including when the guest
        /// cancelled before any invoice was sent.
        /// </summary>
        internal override void CancelPayment(string paymentId) => PluginContext.MerchantClient.CancelInvoice(paymentId);
    }
}
