/*
 * Base for call-center payment systems that iiko reaches in two ways: through Pay when a cashier
 * pays in the UI, and through OrderChangeHandler when a payment item is added to or removed from
 * an order. Both paths pass through IsNew, so each payment item id reaches the subclass at most
 * once per processor instance. On removal, data of type T stored on the order under the payment
 * type id decides whether the subclass cancels anything.
 */
using System;
using System.Collections.Generic;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Handlers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Processors.Base
{
    /// <summary>
    /// Платежная система КЦ, которой OrderChangeHandler передает добавленные и удаленные оплаты
    /// </summary>
    internal interface ICallCenterPaymentProcessor
    {
        string[] PaymentSystemNames { get; }
        void Added(IOrder order, IPaymentItem paymentItem);
        void Removed(IOrder order, IPaymentItem paymentItem);
    }

    public abstract class CallCenterPaymentProcessorBase<T> : IPaymentProcessor, ICallCenterPaymentProcessor, IDisposable
        where T : class
    {
        private readonly IDisposable registration;
        private readonly HashSet<Guid> handledPayments = new HashSet<Guid>();

        protected CallCenterPaymentProcessorBase()
        {
            // Registration comes first, so if it throws, for example on a license restriction, the
            // processor never enters OrderChangeHandler.Processors.
            registration = PluginContext.Operations.RegisterPaymentSystem(this);
            OrderChangeHandler.Processors.Add(this);
        }

        public abstract string[] PaymentSystemNames { get; }

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem);

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm);

        public abstract void OnPaymentDeleted(T customData, IOrder order);

        public void Pay(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (IsNew(paymentItem))
                OnPaymentAdded(order, paymentItem, vm);
        }

        void ICallCenterPaymentProcessor.Added(IOrder order, IPaymentItem paymentItem)
        {
            if (IsNew(paymentItem))
                OnPaymentAdded(order, paymentItem);
        }

        void ICallCenterPaymentProcessor.Removed(IOrder order, IPaymentItem paymentItem)
        {
            // An order with no data stored under this payment type id gives null, and then nothing
            // is cancelled.
            var customData = order.GetExternalData<T>(paymentItem.Type.Id.ToString());
            if (customData != null)
                OnPaymentDeleted(customData, order);
        }

        private bool IsNew(IPaymentItem paymentItem)
        {
            // The lock is needed because Pay and the order-change path can run on different
            // threads. HashSet.Add returns false for an id already seen, and ids stay in the set
            // for the whole life of the processor.
            lock (handledPayments)
                return handledPayments.Add(paymentItem.Id);
        }

        public void Dispose()
        {
            registration.Dispose();
            OrderChangeHandler.Processors.Remove(this);
        }
    }
}
