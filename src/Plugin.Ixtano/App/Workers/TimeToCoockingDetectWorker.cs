/*
 * Picks orders that are due for cooking and sends them to the kitchen. Elapsed loads the PayMe,
 * Click and Uzum payment types, then keeps only orders whose revision is not yet recorded, whose
 * status is below Closed and that pass CheckTimeToCook. Each remaining order passes terminal,
 * delivery and payment-confirmation checks before it is sent to cooking and the kitchen screen.
 * After a successful send, the order's new revision is added to handledOrderRevisions so later
 * ticks skip it. A failed send falls back to the open order's editor, or flags a problem on a
 * delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using Awesome.Worker.Base;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.Click;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Plugin.Ixtano.App.Models.Payment;
using Plugin.Ixtano.App.Extensions.Uzum;

namespace Plugin.Ixtano.App.Workers
{
    /// <summary>
    /// Воркер отправляющий в готовку заказы.
    /// </summary>
    public sealed class TimeToCoockingDetectWorker : BaseWorker
    {
        /// <summary>
        /// Payment-type caches shared across ticks; the ?? in Elapsed re-queries a cache each tick
        /// until its lookup returns non-null, then it is reused for the worker's lifetime.
        /// </summary>
        private IEnumerable<IPaymentType> payMeCallCenterPaymentTypes;
        private IPaymentType payMePaymentType;

        private IEnumerable<IPaymentType> clickCallCenterPaymentTypes;
        private IPaymentType clickPaymentType;

        private IEnumerable<IPaymentType> uzumCallCenterPaymentTypes;

        /// <summary>
        /// Обработанные ревизии
        /// </summary>
        private readonly List<int> handledOrderRevisions = new List<int>();

        /// <summary>
        /// Passes its name, a ten-second interval, a true flag and the Serilog logger to
        /// BaseWorker.
        /// </summary>
        public TimeToCoockingDetectWorker() : base(
            nameof(TimeToCoockingDetectWorker),
            TimeSpan.FromSeconds(10),
            true,
            Serilog.Log.Logger)
        { }

        /// <summary>
        /// Checks against revisions recorded only after a successful send, so a failed order is
        /// retried next tick. An order edited after sending gets a new revision and is examined
        /// again.
        /// </summary>
        private bool IsOrderRevisionNotHandled(IOrder order)
        {
            var isContains = handledOrderRevisions.Contains(order.Revision);

            if (isContains)
                Logger?.Information("[Info] Order {0} with revision {1} is contained in the list of revisions", order.Number, order.Revision);

            return !isContains;
        }

        /// <summary>
        /// Runs a tick: refreshes the payment-type caches, then filters and processes orders; an
        /// exception that escapes ends the whole tick.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                Logger?.Information("[Info] {0} is running", nameof(TimeToCoockingDetectWorker));

                payMeCallCenterPaymentTypes = payMeCallCenterPaymentTypes ?? PluginContext.Operations.GetPayMeCallCenterPaymentTypes();
                payMePaymentType = payMePaymentType ?? PluginContext.Operations.GetPayMePaymentType();

                clickCallCenterPaymentTypes = clickCallCenterPaymentTypes ?? PluginContext.Operations.GetClickCallCenterPaymentTypes();
                clickPaymentType = clickPaymentType ?? PluginContext.Operations.GetClickPaymentType();

                uzumCallCenterPaymentTypes = uzumCallCenterPaymentTypes ?? PluginContext.Operations.GetUzumCallCenterPaymentTypes();

                // ToList takes a snapshot of the filtered orders before ForEach. The status filter
                // keeps only orders below Closed.
                PluginContext.Operations.GetOrders()
                    .Where(IsOrderRevisionNotHandled)
                    .Where(item => item.Status < OrderStatus.Closed)
                    .Where(CheckTimeToCook)
                    .ToList()
                    .ForEach(order =>
                    {
                        // если текущий хост терминал не основной, то пропускаем
                        if (!PluginContext.Operations.IsHostTerminalMain(order))
                        {
                            // The order's main host terminal is a different one, so this terminal
                            // leaves the order alone.
                            Logger.Information("[DEBUG] Проверка на принадлежность к отправке в готовку пропущена, т.к. этот терминал не основной для заказа {Number}", order.Number);
                            return;
                        }

                        // доставка без товаров
                        if (order is IDeliveryOrder deliveryOrder
                            && !deliveryOrder.Items.Any(x => x.Status <= OrderItemStatus.Deferred))
                            return;

                        // доставка с проблемой
                        if (order is IDeliveryOrder orderWithProblem
                            && orderWithProblem.HasProblem)
                            return;

                        // Reaching this line means the order has at least one item with status at
                        // or below Deferred, or is not a delivery, and has no delivery problem
                        // flag.
                        Logger.Information("Проверяем, нужно ли отправлять в готовку заказ №{Number} (считается, что он в статусе \"пора готовить\")", order.Number);

                        // This is a lazy query over order.Payments, so each check below enumerates
                        // the current payments again.
                        var orderPaymentTypeIds = order.Payments.Select(item => item.Type.Id);

                        // The PayMe, Click and Uzum checks run in sequence and any failure skips
                        // the order for this tick. For each provider, the call-center check runs
                        // before the hall check.
                        if (!CheckProceccedCCPaymentType<PayMePaymentCustomData>(payMeCallCenterPaymentTypes, orderPaymentTypeIds, order))
                        {
                            Logger.Information("[DEBUG] Заказ {Num}:{Id} содержит не оплаченный Пэйми КЦ, типы оплат на момент проверки: {@Payments}",
                                order.Number,
                                order.Id,
                                order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });
                            return;
                        }
                        Logger.Information("[DEBUG] Заказ {Num}:{Id} не содержит КЦ типа оплаты Пэйми, либо содержит оплаченный, типы оплат на момент проверки: {@Payments}",
                                    order.Number,
                                    order.Id,
                                    order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });

                        if (!CheckProceccedHallPaymentType<PayMePaymentCustomData>(payMePaymentType, orderPaymentTypeIds, order))
                            return;

                        #region Клик

                        if (!CheckProceccedCCPaymentType<ClickPaymentCustomData>(clickCallCenterPaymentTypes, orderPaymentTypeIds, order))
                        {
                            Logger.Information("[DEBUG] Заказ {Num}:{Id} содержит не оплаченный Клик КЦ, типы оплат на момент проверки: {@Payments}",
                                    order.Number,
                                    order.Id,
                                    order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });
                            return;
                        }
                        Logger.Information("[DEBUG] Заказ {Num}:{Id} не содержит КЦ типа оплаты Клик, либо содержит оплаченный, типы оплат на момент проверки: {@Payments}",
                                    order.Number,
                                    order.Id,
                                    order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });

                        if (!CheckProceccedHallPaymentType<ClickPaymentCustomData>(clickPaymentType, orderPaymentTypeIds, order))
                            return;

                        #endregion

                        #region Узум

                        if (!CheckProceccedCCPaymentType<UzumPaymentCustomData>(uzumCallCenterPaymentTypes, orderPaymentTypeIds, order))
                        {
                            Logger.Information("[DEBUG] Заказ {Num}:{Id} содержит не оплаченный Узум КЦ, типы оплат на момент проверки: {@Payments}",
                                                order.Number,
                                                order.Id,
                                                order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });
                            return;
                        }
                        // Logs through the static Serilog logger instead of the worker's Logger.
                        Serilog.Log.Information("[DEBUG] Заказ {Num}:{Id} не содержит КЦ типа оплаты Узум, либо содержит оплаченный, типы оплат на момент проверки: {@Payments}",
                                                order.Number,
                                                order.Id,
                                                order.Payments?.Select(x => x.Type.Name)?.ToList() ?? new List<string> { "Типы оплат отсутсвуют" });

                        #endregion

                        // Runs after every payment check has passed.
                        try
                        {
                            Logger.Information("Началась отправка в готовку для заказа {Num}:{Id}", order.Number, order.Id);

                            // Отправка в готовку
                            order.DoCooking(PluginContext.Operations);

                            // Доп. отправка
                            order.DoKitchenScreenCooking(PluginContext.Operations);

                            // Sending changes the order, so the current version is reloaded and
                            // its revision is recorded. For example, revision 5 is sent and
                            // becomes revision 7, and 7 is stored. On the next tick GetOrders
                            // returns revision 7, which is filtered out.
                            order = order.GetCurrentVersion();
                            handledOrderRevisions.Add(order.Revision);

                            Logger.Information("Заказ [{Num}:{Id}/{Revision}] успешно переведен в готовку.", order.Number, order.Id, order.Revision);
                        }
                        catch (NullReferenceException)
                        {
                            // Any NullReferenceException during sending lands here. The revision
                            // is not recorded, so the order is checked again on the next tick.
                            Serilog.Log.Information("Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: Заказ не содержит оплаченный тип оплаты PayMe/Click/Uzum",
                                order.Number,
                                order.Id);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // The order is open elsewhere, so the send is retried through
                            // TryEditCurrentOrder with the editor's operations. No revision is
                            // recorded on this path, so the next tick examines the order again.
                            Logger.Information("Заказ {Num}:{Id} не был переведен в готовку т.к. в данный момент открыт.", order.Number, order.Id);

                            try
                            {
                                // Если командой выше не получилось перевести в готовку делаем это через редактора под админом
                                PluginContext.Operations.TryEditCurrentOrder((args) =>
                                {
                                    order.DoCooking(args.operations);
                                    order.DoKitchenScreenCooking(args.operations);
                                });
                                Logger.Information("Открытый заказ {Num}:{Id} успешно переведен в готовку.", order.Number, order.Id);
                            }
                            catch (Exception)
                            {
                                // The editor retry failed; the user gets a warning and a popup and
                                // the order stays unsent.
                                PluginContext.Operations.AddWarningMessage($"Пожалуйста закройте окно редактора. Не удалось отправить заказ {order.Number} на готовку.");

                                PluginContext.ViewSession.ShowView(() => Wpf.Views.ClosePopupView.Generator("Ogohlantirish", "Буюртма тайёрлов жараёнига ўта олмаяпти.\nЕтказиб бериш жараёни ойнаси дан чиқинг."));
                            }
                        }
                        catch (Exception e)
                        {
                            // Only delivery orders are flagged; the problem flag makes the
                            // HasProblem check skip the order on later ticks.
                            if (order is IDeliveryOrder)
                            {
                                order.SetDeliveryProblem(PluginContext.Operations, "Не удалось автоматически отправить заказ в готовку пожалуйста переведите заказ в готовку в ручном режиме и обратитесь к техническому специалисту.");
                            }
                            Serilog.Log.Error(e, "Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: {ErrorMessage}",
                                                 order.Number,
                                                 order.Id,
                                                 e.Message);
                        }
                    });
            }
            catch (RemotingException ex)
            {
                // A dropped connection is logged at information level and the tick ends; the next
                // tick starts over.
                Serilog.Log.Information(ex, "Соединение с Iiko было неожиданно разорвано: {exMessage}", ex.Message);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Requires payments to cover the order within 10 units. With ResultSum 100000, payments of
        /// 99995 pass and 99980 fail. A delivery is due once ExpectedDeliverTime falls before now
        /// plus Duration, or 45 minutes when Duration is null. At 12:00 with no Duration, 12:30
        /// passes and 13:00 fails. Any other order passes only when Closed.
        /// </summary>
        private bool CheckTimeToCook(IOrder order)
        {
            if (order.Payments.Sum(item => item.Sum) < (order.ResultSum - 10m))
                return false;

            if (order is IDeliveryOrder deliveryOrder)
                return deliveryOrder.ExpectedDeliverTime < DateTime.Now.Add(deliveryOrder.Duration ?? TimeSpan.FromMinutes(45));
            else
                return order.Status == OrderStatus.Closed;
        }

        /// <summary>
        /// Returns true when the list is null or the order has no call-center payment of that
        /// provider. Two or more matching payments, even of the same type, return false. With
        /// exactly one, the payment counts as paid only when the order holds TPaymentCustomData
        /// external data under that payment type's id string. orderCCPaymentTypeIds is lazy and is
        /// re-evaluated at each Count and First.
        /// </summary>
        private bool CheckProceccedCCPaymentType<TPaymentCustomData>(IEnumerable<IPaymentType> ccPaymentTypes, IEnumerable<Guid> orderPaymentTypeIds, IOrder order)
            where TPaymentCustomData : class
        {
            if (ccPaymentTypes != null)
            {
                var orderCCPaymentTypeIds = orderPaymentTypeIds
                    .Where(id => ccPaymentTypes.Select(type => type.Id).Contains(id));

                if (orderCCPaymentTypeIds.Count() > 1)
                    return false;

                if (orderCCPaymentTypeIds.Count() == 1)
                {
                    Logger?.Information("[DEBUG] {Num}:{Id} содержит КЦ платеж [orderCCPaymentTypeIds]:{@CCPaymentsInOrder}, [ccPaymentTypes.Names]:{@CCPaymentTypes}",
                                        order.Number,
                                        order.Id,
                                        orderCCPaymentTypeIds,
                                        ccPaymentTypes.Select(x=>x.Name));

                    if (order.GetExternalData<TPaymentCustomData>(orderCCPaymentTypeIds.First().ToString()) == null)
                    {
                        Logger?.Information("[DEBUG] Платеж был НЕ оплачен");
                        return false;
                    }
                    else Logger?.Information("[DEBUG] Платеж был оплачен");
                }
            }

            return true;
        }

        /// <summary>
        /// If the hall payment type appears among the order's payments, it needs TPaymentCustomData
        /// external data under its id string. Repeated payments of this type are not rejected here,
        /// unlike the call-center check.
        /// </summary>
        private bool CheckProceccedHallPaymentType<TPaymentCustomData>(IPaymentType hallPaymentType, IEnumerable<Guid> orderPaymentTypeIds, IOrder order)
            where TPaymentCustomData : class
        {
            if (hallPaymentType != null && orderPaymentTypeIds.Contains(hallPaymentType.Id))
            {
                if (order.GetExternalData<TPaymentCustomData>(hallPaymentType.Id.ToString()) == null)
                    return false;
            }

            return true;
        }
    }
}
