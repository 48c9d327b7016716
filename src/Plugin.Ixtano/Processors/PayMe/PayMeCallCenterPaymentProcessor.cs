/*
 * Starts a PayMe payment for call-center delivery orders when this payment type is added, and
 * cancels the created receipt when the payment is deleted. Adding the payment hands the work to a
 * background task, so the add returns at once and later failures are reported by setting a
 * delivery problem on the order rather than by an exception. The task checks the phone, builds a
 * fiscal receipt from the order, creates it remotely, sends an SMS invoice and then polls for
 * payment under a retry policy. On success the expected delivery time is moved by the configured
 * waiting minutes. Orders that are not delivery orders are refused.
 */
using System;
using System.Threading.Tasks;
using Clients.PayMe.Enums;
using Clients.PayMe.Models;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    internal sealed class PayMeCallCenterPaymentProcessor : CallCenterPaymentProcessorBase<PayMePaymentCustomData>
    {
        /// <summary>
        /// Static array returned by PaymentSystemNames, so the names can also be read without an
        /// instance.
        /// </summary>
        public static readonly string[] PaymentNames = { "PayMe КЦ", "Пэйми КЦ" };
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Creates the processor and returns it as the disposable handle. If construction throws,
        /// the error is logged, with a separate message for a licence restriction, and null is
        /// returned, so callers must handle a null result.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable processor = null;

            try
            {
                processor = new PayMeCallCenterPaymentProcessor();

                Log.Information("{ProcessorName} was registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }

            return processor;
        }

        /// <summary>
        /// Without a view manager the non-delivery case only posts an error message and returns
        /// normally, leaving the payment in the order. The overload below shows a popup and throws
        /// instead.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                PayMePay(deliveryOrder, paymentItem);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                PayMePay(deliveryOrder, paymentItem);
            }
            else
            {
                vm.ShowErrorPopup(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
                // Unlike the overload above, this handler ends with an exception rather than
                // returning normally.
                throw new PaymentActionCancelledException();
            }
        }

        /// <summary>
        /// Cancels the remote receipt whose id was stored in the payment's custom data.
        /// </summary>
        public override void OnPaymentDeleted(PayMePaymentCustomData customData, IOrder order) =>
            PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId);

        private void PayMePay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // Fire-and-forget: the caller gets no result, so outcomes inside reach the order only
            // through SetDeliveryProblem or the delivery time change.
            Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(deliveryOrder.Phone))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }

                    Receipt receipt;

                    try
                    {
                        // A FiscalizationException here becomes a delivery problem asking to offer
                        // another payment method. When the exception names a product, that
                        // product's name and id are logged as well.
                        receipt = deliveryOrder.ToDetail(ReceiptType.Pay);
                    }
                    catch (FiscalizationException fiscalizationException)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Предложите гостю другой способ оплаты.{fiscalizationException.Message}");
                        if (fiscalizationException.Product == null)
                        {
                            Log.Information(fiscalizationException, "Ошибка: {Message}",
                                fiscalizationException.Message);
                        }
                        else
                        {
                            Log.Information(fiscalizationException,
                                "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]",
                                fiscalizationException.Message, fiscalizationException.Product.Name,
                                fiscalizationException.Product.Id);
                        }
                        return;
                    }

                    // The amount charged is the payment item's sum minus the order's
                    // GetAmountPaymentType, e.g. a sum of 150000 with 50000 returned gives 100000.
                    // A null anywhere along the response chain yields a null receipt.
                    var response = PluginContext.ReceiptClient.CreateReceipt(deliveryOrder.Id.ToString(),
                        paymentItem.Sum - deliveryOrder.GetAmountPaymentType(), receipt)?.Data?.Result
                        ?.Receipt;

                    // A null receipt fails this check too, because null?.State is null and not
                    // Created.
                    if (response?.State != State.Created)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    var sms = PluginContext.ReceiptClient.SendSmsInvoice(response.Id, deliveryOrder.Phone);
                    // Only an explicit Success of true counts, so a null result anywhere in the
                    // chain is treated as a failed send.
                    if (sms?.Data?.Result?.Success != true)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Отправить ссылку на номер не удалось.");
                        return;
                    }

                    // PayWait blocks this background thread while the retry policy re-runs the
                    // check. Only a true result adjusts the delivery time; otherwise the order
                    // gets a timeout problem.
                    if (PayWait(deliveryOrder, paymentItem, response.Id))
                    {
                        deliveryOrder.SubtractExpectedDeliveryTime(
                            TimeSpan.FromMinutes(
                                PluginContext.IxtanoPluginConfig.DeliveryWaitingForPaymentInMinutes));
                    }
                    else
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Время ожидания оплаты истекло.");
                    }
                }
                catch (Exception exception)
                {
                    // Any other exception, including from the remote calls, is logged and turned
                    // into the generic payment failure problem so the order shows the failure.
                    Log.Error(exception, exception.Message);
                    deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                        "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                }
            });
        }

        /// <summary>
        /// Returns what CheckPayMePay reports when run under PolicyExtension.GetRetryPolicy, which
        /// decides how often the check repeats.
        /// </summary>
        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem, string receiptId) =>
            PolicyExtension.GetRetryPolicy()
                .Execute(() => paymentItem.CheckPayMePay(deliveryOrder, receiptId));
    }
}
