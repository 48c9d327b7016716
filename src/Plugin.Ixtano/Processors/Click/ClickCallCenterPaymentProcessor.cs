/*
 * Click payment for delivery orders taken by the call center. When a Click КЦ item is added, a
 * background task creates a Click invoice on the customer's phone, using the order id as the
 * merchant transaction id, then waits for payment under a retry policy. Outcomes are recorded on
 * the delivery order. On success the expected delivery time is shortened; a delivery problem is
 * set when the phone is missing, the invoice fails, payment times out or anything throws. Hall
 * orders are rejected.
 */
using System;
using System.Threading.Tasks;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Click
{
    internal sealed class ClickCallCenterPaymentProcessor : CallCenterPaymentProcessorBase<ClickPaymentCustomData>
    {
        /// <summary>
        /// Payment type names this processor is registered for, in Latin and Cyrillic spelling.
        /// </summary>
        public static readonly string[] PaymentNames = { "Click КЦ", "Клик КЦ" };
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Returns null when construction fails, e.g. on a license restriction; plugin disposal
        /// skips null entries.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable processor = null;

            try
            {
                processor = new ClickCallCenterPaymentProcessor();

                Log.Information("{ProcessorName} was registered.", nameof(ClickCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(ClickCallCenterPaymentProcessor));
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }

            return processor;
        }

        /// <summary>
        /// Called from the order-change path, where there is no view to cancel from, so a hall
        /// order only gets an error message and the payment stays in the order.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        /// <summary>
        /// Called from Pay; throwing after the popup cancels the payment operation.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                vm.ShowErrorPopup(
                    $"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
                throw new PaymentActionCancelledException();
            }
        }

        /// <summary>
        /// customData is the Click data the base found on the order for this payment type.
        /// </summary>
        public override void OnPaymentDeleted(ClickPaymentCustomData customData, IOrder order) =>
            PluginContext.MerchantClient.CancelPayment(customData.PaymentId);

        private void ClickPay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // The task lets the caller return at once while waiting for payment is retried. Errors
            // cannot reach the caller from here, so every outcome is written to the order.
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

                    var merchantTransId = deliveryOrder.Id.ToString();
                    var response = PluginContext.MerchantClient.CreateInvoice(paymentItem.Sum, deliveryOrder.Phone, merchantTransId);

                    // A null response also fails this test, since null is not equal to 0.
                    if (response?.ErrorCode != 0)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    // The policy retries CheckClickPay; true means the order was paid, false means
                    // waiting ran out.
                    if (PolicyExtension.GetRetryPolicy().Execute(() => paymentItem.CheckClickPay(deliveryOrder, merchantTransId)))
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
                    Log.Error(exception, exception.Message);
                    deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                        "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                }
            });
        }
    }
}
