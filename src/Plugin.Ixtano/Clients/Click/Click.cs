/*
 * Models and client for the Click merchant API. The client creates and cancels invoices by
 * merchant transaction id, queries and reverses payments, submits fiscal items and builds a
 * payment page URL. Every request goes through Send, which signs it with a timestamped SHA-1
 * digest and hands it to JsonHttp with snake_case names, so reply fields such as error_code and
 * payment_id bind to these properties. GetPayUrl is built locally and sends no request.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Clients.Click.Interfaces;
using Clients.Click.Models;
using Newtonsoft.Json.Serialization;

namespace Clients.Click.Models
{
    /// <summary>
    /// Shared reply fields; the call-center processor treats an ErrorCode of 0 as success.
    /// </summary>
    public class ClickResponse
    {
        public int ErrorCode { get; set; }
        public string ErrorNote { get; set; }
    }

    public class InvoiceResponse : ClickResponse
    {
        public long InvoiceId { get; set; }
    }

    public class PaymentStatusResponse : ClickResponse
    {
        public long PaymentId { get; set; }
        /// <summary>2 - оплачен</summary>
        public int PaymentStatus { get; set; }
    }

    public class FiscalItem
    {
        public string Name { get; set; }
        public string Spic { get; set; }
        public string PackageCode { get; set; }
        public long Price { get; set; }
        public decimal Amount { get; set; }
        public int VatPercent { get; set; }
    }
}

namespace Clients.Click.Interfaces
{
    public interface IClickConfig
    {
        string Server { get; }
        string ServiceId { get; }
        string MerchantId { get; }
        string SecretKey { get; }
        string MerchantUserId { get; }
    }

    public interface IMerchantClient
    {
        InvoiceResponse CreateInvoice(decimal amount, string phone, string merchantTransId);
        ClickResponse CancelInvoice(string merchantTransId);
        PaymentStatusResponse GetPaymentStatus(string merchantTransId);
        ClickResponse CancelPayment(long paymentId);
        ClickResponse SubmitFiscalItems(long paymentId, List<FiscalItem> items, long receivedEcash);
        string GetPayUrl(string merchantTransId, decimal amount);
    }
}

namespace Clients.Click
{
    /// <summary>
    /// Клиент Merchant API Click (счета, платежи, фискальные данные)
    /// </summary>
    public class MerchantClient : IMerchantClient
    {
        private readonly IClickConfig _config;

        public MerchantClient(IClickConfig config) => _config = config;

        /// <summary>
        /// The invoice is keyed by merchantTransId, which the later cancel and status calls reuse
        /// in their paths.
        /// </summary>
        public InvoiceResponse CreateInvoice(decimal amount, string phone, string merchantTransId) =>
            Send<InvoiceResponse>("POST", "invoice/create", new { service_id = _config.ServiceId, amount, phone_number = phone, merchant_trans_id = merchantTransId });

        public ClickResponse CancelInvoice(string merchantTransId) =>
            Send<ClickResponse>("DELETE", $"invoice/{_config.ServiceId}/{merchantTransId}", null);

        public PaymentStatusResponse GetPaymentStatus(string merchantTransId) =>
            Send<PaymentStatusResponse>("GET", $"payment/status_by_mti/{_config.ServiceId}/{merchantTransId}", null);

        public ClickResponse CancelPayment(long paymentId) =>
            Send<ClickResponse>("DELETE", $"payment/reversal/{_config.ServiceId}/{paymentId}", null);

        /// <summary>
        /// The whole sum is reported as electronic payment, and cash and card are sent as zero.
        /// </summary>
        public ClickResponse SubmitFiscalItems(long paymentId, List<FiscalItem> items, long receivedEcash) =>
            Send<ClickResponse>("POST", "payment/ofd_data/submit_items",
                new { service_id = _config.ServiceId, payment_id = paymentId, items, received_ecash = receivedEcash, received_cash = 0, received_card = 0 });

        /// <summary>
        /// Invariant formatting keeps a dot as the decimal separator whatever the terminal culture,
        /// e.g. 1500.5 gives amount=1500.5, never 1500,5.
        /// </summary>
        public string GetPayUrl(string merchantTransId, decimal amount) =>
            FormattableString.Invariant($"{_config.Server}/pay/{merchantTransId}?service_id={_config.ServiceId}&merchant_id={_config.MerchantId}&amount={amount}");

        private T Send<T>(string method, string path, object body)
        {
            // The digest is SHA-1 over the Unix-seconds timestamp followed by the secret key, as
            // lowercase hex with no separators, so BitConverter's "AB-CD" form becomes "abcd". The
            // Auth header carries the user id, the digest and the same timestamp, which lets the
            // server recompute the digest.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            using var sha1 = SHA1.Create();
            var digest = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(timestamp + _config.SecretKey))).Replace("-", "").ToLower();
            return JsonHttp.Send<T>(method, $"{_config.Server}/v2/merchant/{path}", body, new SnakeCaseNamingStrategy(),
                ("Auth", $"{_config.MerchantUserId}:{digest}:{timestamp}"));
        }
    }
}
