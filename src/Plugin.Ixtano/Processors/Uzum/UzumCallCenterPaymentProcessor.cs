/*
 * Starts an Uzum payment for call-center delivery orders when this payment type is added, and
 * sends a refund when the payment is deleted. Adding the payment hands the work to a background
 * task, so the add returns at once and later failures appear as a delivery problem on the order.
 * The task checks the phone, builds a register body from the order and registers the payment. It
 * then texts the payment link through the notify client and polls the transaction under a retry
 * policy. On success the expected delivery time is moved by the configured waiting minutes. Orders
 * that are not delivery orders are refused.
 */
using System;
using System.Threading.Tasks;
using Clients.Uzum.Base;
using Clients.Uzum.Models;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.Uzum;
using Plugin.Ixtano.App.Models.Payment;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Uzum
{
    internal sealed class UzumCallCenterPaymentProcessor : CallCenterPaymentProcessorBase<UzumPaymentCustomData>
    {
        /// <summary>
        /// Placeholder {0} takes the order number from the register body and {1} the payment URL
        /// returned by the registration.
        /// </summary>
        private const string MessageFormat = "Ссылка на оплату заказа №{0}: {1}";
        
        public static readonly string[] PaymentNames = { "Uzum КЦ", "Узум КЦ" };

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
                processor = new UzumCallCenterPaymentProcessor();

                Log.Information("{ProcessorName} was registered.", nameof(UzumCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(UzumCallCenterPaymentProcessor));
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
                UzumPay(deliveryOrder, paymentItem);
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
                UzumPay(deliveryOrder, paymentItem);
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
        /// Builds the refund from the deleted order and the transaction id saved in the payment's
        /// custom data, then sends it through the payment client.
        /// </summary>
        public override void OnPaymentDeleted(UzumPaymentCustomData customData, IOrder order)
        {
            var refundBody = (order as IDeliveryOrder).ToRefundBody(customData.TransactionId);

            PluginContext.PaymentClient.RefundPayment(refundBody);
        }

        private void UzumPay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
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

                    RegisterBody registerBody;

                    try
                    {
                        // A FiscalizationException here becomes a delivery problem asking to offer
                        // another payment method. It is logged at error level, with the product's
                        // name and id when the exception names one.
                        registerBody = deliveryOrder.ToRegisterBody();
                    }
                    catch (FiscalizationException fiscalizationException)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Предложите гостю другой способ оплаты.{fiscalizationException.Message}");
                        if (fiscalizationException.Product == null)
                        {
                            Log.Error(fiscalizationException, "Ошибка: {Message}",
                                fiscalizationException.Message);
                        }
                        else
                        {
                            Log.Error(fiscalizationException, "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]",
                                fiscalizationException.Message, fiscalizationException.Product.Name,
                                fiscalizationException.Product.Id);
                        }
                        return;
                    }

                    var response = PluginContext.PaymentClient.RegisterPayment(registerBody);

                    // A success flag alone is not enough: the payment URL and the transaction id
                    // must both be non-empty. The URL is texted to the guest, and the transaction
                    // id is what PayWait checks.
                    if (!response.IsSuccess ||
                        string.IsNullOrEmpty(response?.Result?.PaymentUrl) ||
                        string.IsNullOrEmpty(response?.Result?.TransactionId))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    // The link goes to the phone number inside the register body rather than
                    // directly to deliveryOrder.Phone. The send result is not inspected, so
                    // waiting starts regardless.
                    PluginContext.NotifyClient.SendMessage(registerBody.PaymentParams.PhoneNumber,
                        string.Format(MessageFormat, registerBody.OrderNumber, response.Result.PaymentUrl));

                    // PayWait blocks this background thread while the retry policy re-runs the
                    // check. Only a true result adjusts the delivery time; otherwise the order
                    // gets a timeout problem.
                    if (PayWait(deliveryOrder, paymentItem, response.Result.TransactionId))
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
        /// Returns what CheckUzumPay reports for the registered transaction when run under
        /// PolicyExtension.GetRetryPolicy, which decides how often the check repeats.
        /// </summary>
        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem, string transactionId) =>
            PolicyExtension.GetRetryPolicy()
                .Execute(() => paymentItem.CheckUzumPay(deliveryOrder, transactionId));
    }
}
