/*
 * Connects the PayMe receipt service to the hall payment steps of HallPaymentProcessorBase. Each
 * override forwards one step to PluginContext.ReceiptClient or to the CheckPayMePay extension. The
 * receipt id that CreatePayment returns is the paymentId the other steps receive. Register builds
 * the processor and logs whether that worked.
 */
using System;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    internal sealed class PayMePaymentProcessor : HallPaymentProcessorBase
    {
        public static readonly string[] PaymentNames = { "PayMe", "Пэйми" };
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Returns null, after logging, when the constructor throws. A LicenseRestrictionException
        /// is logged as not registered, and any other exception is logged with its own message, so
        /// callers must allow for a null result.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable processor = null;

            try
            {
                processor = new PayMePaymentProcessor();

                Log.Information("{ProcessorName} was registered.", nameof(PayMePaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(PayMePaymentProcessor));
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }

            return processor;
        }

        /// <summary>
        /// A null at any level of the receipt response ends in PaymentActionCancelledException
        /// instead of a null id, so a missing receipt id is never returned.
        /// </summary>
        internal override string CreatePayment(IOrder order, IPaymentItem paymentItem) =>
            PluginContext.ReceiptClient.CreateReceipt(order.Id.ToString(), paymentItem.Sum, order.ToDetail(ReceiptType.Pay))
                ?.Data?.Result?.Receipt?.Id ?? throw new PaymentActionCancelledException();

        internal override string GetPayUrl(string paymentId, IPaymentItem paymentItem) => PluginContext.ReceiptClient.GetPayUrl(paymentId);

        internal override void SendToPhone(string paymentId, IPaymentItem paymentItem, string phone) =>
            PluginContext.ReceiptClient.SendSmsInvoice(paymentId, phone);

        internal override bool CheckPay(IOrder order, IPaymentItem paymentItem, string paymentId) =>
            paymentItem.CheckPayMePay(order, paymentId);

        internal override void CancelPayment(string paymentId) => PluginContext.ReceiptClient.CancelReceipt(paymentId);
    }
}
