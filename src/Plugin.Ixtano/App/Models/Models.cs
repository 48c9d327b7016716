/*
 * Data stored as JSON on orders for each payment system, plus a timestamped product list.
 * FiscalDataSent marks Click payments whose fiscal data was accepted, so the worker skips them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Models;

namespace Plugin.Ixtano.App.Models
{
    public class PayMePaymentCustomData
    {
        public string ReceiptId { get; set; }
    }

    public class ClickPaymentCustomData
    {
        public string MerchantTransId { get; set; }
        public long PaymentId { get; set; }
        public bool FiscalDataSent { get; set; }
    }

    public class NomenclatureData
    {
        public DateTimeOffset UpdateAt { get; set; }
        public List<ProductDto> Data { get; set; }
    }
}

namespace Plugin.Ixtano.App.Models.Payment
{
    public class UzumPaymentCustomData
    {
        public string TransactionId { get; set; }
    }
}
