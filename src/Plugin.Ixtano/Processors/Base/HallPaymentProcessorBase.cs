/*
 * Base for in-hall payments driven by a blocking Pay. The subclass creates a payment, a first
 * window shows its QR link or takes the guest's phone, and a second window polls CheckPay until it
 * reports payment or is closed. Both windows run through ViewSession, so Pay waits for each one to
 * close before going on. Any outcome other than a confirmed payment cancels the payment and aborts
 * the iiko payment operation.
 */
using System;
using System.Threading;
using Plugin.Ixtano.App.Handlers;
using Plugin.Ixtano.App.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Processors.Base
{
    /// <summary>
    /// Оплата в зале: QR на гостевом экране или счет на телефон гостя, затем ожидание оплаты
    /// </summary>
    internal abstract class HallPaymentProcessorBase : IPaymentProcessor, IDisposable
    {
        private readonly IDisposable registration;

        protected HallPaymentProcessorBase() => registration = PluginContext.Operations.RegisterPaymentSystem(this);

        public abstract string[] PaymentSystemNames { get; }

        /// <summary>
        /// Создать платеж, вернуть его id
        /// </summary>
        internal abstract string CreatePayment(IOrder order, IPaymentItem paymentItem);

        internal abstract string GetPayUrl(string paymentId, IPaymentItem paymentItem);

        internal abstract void SendToPhone(string paymentId, IPaymentItem paymentItem, string phone);

        internal abstract bool CheckPay(IOrder order, IPaymentItem paymentItem, string paymentId);

        internal abstract void CancelPayment(string paymentId);

        public void Pay(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            var paymentId = CreatePayment(order, paymentItem);
            // Window callbacks set these flags on the view thread, and they are read here only
            // after ShowView has joined that thread.
            var cancelled = false;
            var paid = false;

            PluginContext.ViewSession.ShowView(() => PaymentWindows.ShowQrOrAskPhone(
                GetPayUrl(paymentId, paymentItem), phone => SendToPhone(paymentId, paymentItem, phone), () => cancelled = true));

            if (!cancelled)
                PluginContext.ViewSession.ShowView(() => PaymentWindows.WaitPay(
                    paymentItem.Type.Name, $"Ожидание оплаты {paymentItem.Sum:0.##} сум", () => paid = true, () => { },
                    () => CheckPay(order, paymentItem, paymentId)));

            // Exchange clears the shared guest-window closer and invokes it at most once, even if
            // another path also closes the guest window.
            Interlocked.Exchange(ref ScreenChangeHandler.CloseGuestWindow, null)?.Invoke();

            if (paid)
                return;

            CancelPayment(paymentId);
            throw new PaymentActionCancelledException();
        }

        public void Dispose() => registration.Dispose();
    }
}
