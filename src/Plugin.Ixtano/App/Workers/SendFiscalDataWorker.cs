/*
 * Regularly submits fiscal receipts to Click for Click payments that were confirmed but not yet
 * reported. Each run gathers the ids of all Click payment types and scans every order's payments
 * of those types. For each one it reads the ClickPaymentCustomData that CheckClickPay stored under
 * the payment type id. A successful submission sets FiscalDataSent and stores the data back, so
 * later runs skip that payment. A failure is logged and left for the next run.
 */
using System;
using System.Linq;
using Awesome.Worker.Base;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;

namespace Plugin.Ixtano.App.Workers
{
    /// <summary>
    /// Воркер, отправляющий в Click фискальные данные оплаченных через Click заказов
    /// </summary>
    public sealed class SendFiscalDataWorker : BaseWorker
    {
        /// <summary>
        /// Passes the worker name, a 30-second TimeSpan and the global Serilog logger to
        /// BaseWorker.
        /// </summary>
        public SendFiscalDataWorker() : base(
            nameof(SendFiscalDataWorker),
            TimeSpan.FromSeconds(30),
            true,
            Serilog.Log.Logger)
        { }

        public override void Elapsed()
        {
            // Combines the call-center types with the single in-hall type. The in-hall lookup
            // returns null when no such type exists, so nulls are filtered out.
            var clickPaymentTypeIds = PluginContext.Operations.GetClickCallCenterPaymentTypes()
                .Append(PluginContext.Operations.GetClickPaymentType())
                .Where(type => type != null)
                .Select(type => type.Id)
                .ToList();

            foreach (var order in PluginContext.Operations.GetOrders())
            foreach (var payment in order.Payments.Where(item => clickPaymentTypeIds.Contains(item.Type.Id)))
            {
                var key = payment.Type.Id.ToString();
                var customData = order.GetExternalData<ClickPaymentCustomData>(key);
                // Missing data means CheckClickPay has not confirmed this payment, so there is
                // nothing to report yet.
                if (customData == null || customData.FiscalDataSent)
                    continue;

                try
                {
                    // Sends the whole order receipt together with this payment's sum in tiins, for
                    // example 125000.50 becomes 12500050. ToFiscalItems can throw
                    // FiscalizationException, which is caught below, so the payment is tried again
                    // on the next run.
                    var response = PluginContext.MerchantClient.SubmitFiscalItems(customData.PaymentId, order.ToFiscalItems(), payment.Sum.ToTiins());
                    // A null response also takes this branch, because a null ErrorCode is not
                    // equal to 0.
                    if (response?.ErrorCode != 0)
                    {
                        Logger.Warning("Click не принял фискальные данные заказа {Number}: {Error}", order.Number, response?.ErrorNote);
                        continue;
                    }

                    customData.FiscalDataSent = true;
                    // Stores the flag under the same key; without this write the payment would be
                    // submitted again on every run.
                    order.SetExternalData(key, customData);
                    Logger.Information("Фискальные данные заказа {Number} отправлены в Click", order.Number);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Фискальные данные заказа {Number} не отправлены: {Message}", order.Number, exception.Message);
                }
            }
        }
    }
}
