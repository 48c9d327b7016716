/*
 * Three disposable subscriptions to front events. OrderChangeHandler keeps the last seen payment
 * list for each order and compares it with every delivery order change. It hands added and removed
 * payments to the call-center processor whose names include the payment type name.
 * ScreenChangeHandler closes the guest QR window that PaymentWindows registers in CloseGuestWindow
 * once the screen is no longer Payment. PluginButtonsHandler adds three plugin menu buttons that
 * open the settings windows, and disposing it disposes the button registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Plugin.Ixtano.App.Processors.Base;
using Plugin.Ixtano.App.Wpf.Views.Configs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.Ixtano.App.Handlers
{
    /// <summary>
    /// Передает добавленные и удаленные в заказах доставки оплаты КЦ их платежным системам
    /// </summary>
    public sealed class OrderChangeHandler : IDisposable
    {
        /// <summary>
        /// Filled outside this class. When no processor lists a payment type's name, that payment
        /// is ignored.
        /// </summary>
        internal static readonly List<ICallCenterPaymentProcessor> Processors = new List<ICallCenterPaymentProcessor>();

        private readonly Dictionary<Guid, List<IPaymentItem>> knownPayments;
        private readonly IDisposable subscription;

        public OrderChangeHandler(IOperationService operations)
        {
            // Snapshot of all orders at start-up, so payments already present are not reported as
            // added on the first change.
            knownPayments = operations.GetOrders().ToDictionary(order => order.Id, order => order.Payments.ToList());
            // Only delivery orders pass the OfType filter; changes to other orders never reach
            // OnOrderChanged.
            subscription = PluginContext.Notifications.OrderChanged.OfType<IDeliveryOrder>().Subscribe(OnOrderChanged);
            Log.Information("{Handler} was registered.", nameof(OrderChangeHandler));
        }

        private void OnOrderChanged(IDeliveryOrder order)
        {
            try
            {
                var payments = order.Payments.ToList();
                List<IPaymentItem> known;
                // The lock makes reading and replacing an order's list one atomic step if
                // notifications arrive on several threads. The comparison itself runs outside the
                // lock, on the two local lists.
                lock (knownPayments)
                {
                    // An order not seen before has an empty known list, so all of its payments
                    // count as added.
                    known = knownPayments.TryGetValue(order.Id, out var list) ? list : new List<IPaymentItem>();
                    knownPayments[order.Id] = payments;
                }

                // Payments are matched by Id. For example, with known {A,B} and current {B,C}, C
                // is passed to Added and A to Removed.
                foreach (var added in payments.Where(item => known.All(knownItem => knownItem.Id != item.Id)))
                    FindProcessor(added)?.Added(order, added);

                foreach (var removed in known.Where(knownItem => payments.All(item => item.Id != knownItem.Id)))
                    FindProcessor(removed)?.Removed(order, removed);
            }
            catch (Exception exception)
            {
                // An exception from one processor stops the remaining calls for this change. The
                // new list is already stored, so those payments are not handed over again.
                Log.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Returns the first processor whose names contain the payment type name exactly, or null
        /// if none does.
        /// </summary>
        private static ICallCenterPaymentProcessor FindProcessor(IPaymentItem paymentItem) =>
            Processors.FirstOrDefault(processor => processor.PaymentSystemNames.Contains(paymentItem.Type.Name));

        public void Dispose() => subscription.Dispose();
    }

    /// <summary>
    /// Закрывает QR на гостевом экране, когда кассир уходит с экрана оплаты
    /// </summary>
    public sealed class ScreenChangeHandler : IDisposable
    {
        public const string PaymentScreen = "Payment";

        internal static Action CloseGuestWindow;

        /// <summary>
        /// Interlocked.Exchange reads and clears the callback in one step, so a registered window
        /// is closed once even when several screen changes arrive.
        /// </summary>
        private readonly IDisposable subscription = PluginContext.Notifications.ScreenChanged
            .Where(screen => screen != PaymentScreen)
            .Subscribe(_ => Interlocked.Exchange(ref CloseGuestWindow, null)?.Invoke());

        public ScreenChangeHandler() => Log.Information("{Handler} was registered.", nameof(ScreenChangeHandler));

        public void Dispose() => subscription.Dispose();
    }

    /// <summary>
    /// Кнопки плагина: настройки Click, Uzum и Ixtano
    /// </summary>
    public sealed class PluginButtonsHandler : IDisposable
    {
        /// <summary>
        /// Disposing the composite disposes each registration returned by AddButtonToPluginsMenu.
        /// </summary>
        private readonly CompositeDisposable buttons = new CompositeDisposable
        {
            PluginContext.Operations.AddButtonToPluginsMenu("Ixtano: настройки Click",
                vm => PluginContext.ViewSession.ShowView(() => ClickConfiguratorView.Generator(vm))),
            PluginContext.Operations.AddButtonToPluginsMenu("Ixtano: настройки Uzum",
                vm => PluginContext.ViewSession.ShowView(() => UzumConfiguratorView.Generator(vm))),
            PluginContext.Operations.AddButtonToPluginsMenu("Ixtano: настройки Ixtano",
                vm => PluginContext.ViewSession.ShowView(() => IxtanoConfiguratorView.Generator(vm)))
        };

        public PluginButtonsHandler() => Log.Information("{Handler} was registered.", nameof(PluginButtonsHandler));

        public void Dispose() => buttons.Dispose();
    }
}
