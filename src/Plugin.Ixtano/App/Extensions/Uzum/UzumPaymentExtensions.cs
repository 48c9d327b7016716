/*
 * Uzum helpers that find the Uzum call-center payment types and confirm a payment by transaction
 * id. A payment counts as paid only when the status string is exactly COMPLETED, and a null
 * response counts as unpaid. A confirmed payment is stored on the order under its payment type id,
 * the same way as for Click and PayMe.
 */
using System.Collections.Generic;
using System.Linq;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models.Payment;
using Plugin.Ixtano.App.Processors.Uzum;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.Uzum
{
    public static class UzumPaymentExtensions
    {
        private const string PaidStatus = "COMPLETED";

        public static List<IPaymentType> GetUzumCallCenterPaymentTypes(this IOperationService operations) =>
            operations.GetPaymentTypesNamed(UzumCallCenterPaymentProcessor.PaymentNames);

        /// <summary>
        /// Проверить оплату в Uzum; оплаченный платеж сохраняется в заказе по id типа оплаты
        /// </summary>
        public static bool CheckUzumPay(this IPaymentItem paymentItem, IOrder order, string transactionId)
        {
            if (PluginContext.PaymentClient.GetOrderStatus(transactionId)?.Result?.Status != PaidStatus)
                return false;

            order.SetExternalData(paymentItem.Type.Id.ToString(), new UzumPaymentCustomData { TransactionId = transactionId });
            return true;
        }
    }
}
