// Stand-in for the outside services that Plugin.Ixtano calls: PayMe receipts, Click merchant invoices and payments,
// Uzum checkout, the Ixtano menu and organisation service, and the SMS service. It keeps real in-memory state.
// A payment stays unpaid until the customer pays: POST /pay/{id}, where id is the payment's id or its order id.
// GET /state shows payments, SMS sent and how often the menu was fetched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Payment
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string OrderId { get; set; }
        public decimal Amount { get; set; }
        public string Phone { get; set; }
        public string State { get; set; } = "created";
        public long PaymentId { get; set; }
        public JToken Fiscal { get; set; }
        public JToken Refund { get; set; }
    }

    public class Server
    {
        private static readonly string[] Routes =
        {
            "api/v1/payment/register", "api/v1/payment/getOrderStatus", "api/v1/acquiring/refund", "api",
            "v2/merchant/invoice/create", "v2/merchant/invoice", "v2/merchant/payment/status_by_mti", "v2/merchant/payment/reversal",
            "v2/merchant/payment/ofd_data", "menu-items", "organization", "notify/sms", "pay", "state"
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;
        private readonly JObject menu;
        private long lastId;

        public List<Payment> Payments { get; } = new List<Payment>();
        public List<JObject> Sms { get; } = new List<JObject>();
        public int MenuCalls { get; private set; }

        public Server(int port, string menuPath)
        {
            baseUrl = $"http://127.0.0.1:{port}";
            menu = JObject.Parse(File.ReadAllText(menuPath));
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "menu.json"));
            Console.WriteLine($"Services stand-in on http://127.0.0.1:{port}; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(-1);
        }

        private void OnRequest(IAsyncResult result)
        {
            // No request header is read, so every call is answered whatever credentials it
            // carries, while the real payment services check authorisation headers.
            var context = listener.EndGetContext(result);
            listener.BeginGetContext(OnRequest, null);
            var request = context.Request;
            var text = new StreamReader(request.InputStream).ReadToEnd();
            var body = text.Length > 0 ? JToken.Parse(text) : new JObject();
            object answer;
            lock (Payments)
                answer = Handle(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/'), body);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Handle(string method, string[] path, JToken body)
        {
            var route = string.Join("/", path);
            // The HTTP method plays no part in the match: each route answers any verb alike, and
            // the method only shows in the unknown-call message.
            switch (Routes.FirstOrDefault(r => route == r || route.StartsWith(r + "/")))
            {
                case "api":
                    return PayMe((string)body["method"], body["params"]);
                case "v2/merchant/invoice/create":
                    var invoice = Add("click", (string)body["merchant_trans_id"], (decimal)body["amount"], (string)body["phone_number"]);
                    Sms.Add(new JObject { ["phone"] = invoice.Phone, ["text"] = $"Счет Click на {invoice.Amount} сум: {baseUrl}/pay/{invoice.Id}" });
                    return new { error_code = 0, invoice_id = long.Parse(invoice.Id) };
                case "v2/merchant/invoice":
                    return ClickResult(Change(Payments.LastOrDefault(p => p.Kind == "click" && p.OrderId == path[4]), "created", "cancelled"));
                case "v2/merchant/payment/status_by_mti":
                    var payment = Payments.LastOrDefault(p => p.Kind == "click" && p.OrderId == path[5]);
                    return payment == null
                        ? (object)new { error_code = -5, error_note = "Payment not found" }
                        : new { error_code = 0, payment_id = payment.PaymentId, payment_status = payment.State == "paid" ? 2 : 0 };
                case "v2/merchant/payment/reversal":
                    return ClickResult(Change(Payments.FirstOrDefault(p => p.PaymentId == long.Parse(path[5])), "paid", "refunded"));
                case "v2/merchant/payment/ofd_data":
                    var paid = Payments.FirstOrDefault(p => p.PaymentId == (long)body["payment_id"]);
                    if (paid != null)
                        paid.Fiscal = body["items"];
                    return ClickResult(paid);
                case "api/v1/payment/register":
                    var uzum = Add("uzum", (string)body["orderId"], (decimal)body["amount"] / 100, (string)body["paymentParams"]["phoneNumber"]);
                    return new { errorCode = 0, result = new { paymentUrl = $"{baseUrl}/pay/{uzum.Id}", transactionId = uzum.Id } };
                case "api/v1/payment/getOrderStatus":
                    // Only these two statuses are ever given, so a refunded payment reads as
                    // REGISTERED here, while the real checkout reports further statuses.
                    return new { errorCode = 0, result = new { status = Find((string)body["orderId"])?.State == "paid" ? "COMPLETED" : "REGISTERED" } };
                case "api/v1/acquiring/refund":
                    var refunded = Change(Find((string)body["transactionId"]), "paid", "refunded");
                    if (refunded != null)
                        refunded.Refund = body;
                    return new { errorCode = refunded == null ? 1 : 0 };
                case "menu-items":
                    var products = menu["products"].Select(p => new { id = p["id"], name = p["name"], ikpu = p["ikpu"], packageCode = p["packageCode"] }).ToList();
                    if (path.Length > 1)
                        return path[1] == "search"
                            ? products.Where(p => body.Any(id => (string)id == (string)p.id)).ToList()
                            : (object)products.FirstOrDefault(p => (string)p.id == path[1]);
                    MenuCalls++;
                    return products;
                case "organization":
                    return new { inn = menu["inn"] };
                case "notify/sms":
                    Sms.Add((JObject)body);
                    return new { success = true };
                case "pay":
                    var toPay = Payments.LastOrDefault(p => p.Id == path[1] || p.OrderId == path[1]) ?? Add("click", path[1], 0, null);
                    if (toPay.State == "created")
                    {
                        toPay.State = "paid";
                        toPay.PaymentId = ++lastId;
                    }
                    return new { toPay.Id, toPay.State };
                case "state":
                    return new { Payments, Sms, MenuCalls };
            }
            return new { error = $"Unknown call {method} /{route}" };
        }

        private object PayMe(string method, JToken parameters)
        {
            var receipt = method == "receipts.create"
                ? Add("payme", (string)parameters["account"]["order_id"], (decimal)parameters["amount"] / 100, null)
                : Find((string)parameters["id"]);
            if (receipt == null)
                return new { error = new { code = -31602, message = "Receipt not found" } };
            switch (method)
            {
                case "receipts.send":
                    receipt.Phone = (string)parameters["phone"];
                    Sms.Add(new JObject { ["phone"] = receipt.Phone, ["text"] = $"Счет PayMe на {receipt.Amount} сум: {baseUrl}/pay/{receipt.Id}" });
                    return new { result = new { success = true } };
                case "receipts.cancel":
                    receipt.State = "cancelled";
                    break;
            }
            var state = receipt.State == "paid" ? 4 : receipt.State == "created" ? 0 : 50;
            return new { result = new { state, receipt = new { _id = receipt.Id, state } } };
        }

        private static object ClickResult(Payment payment) =>
            new { error_code = payment == null ? -5 : 0, error_note = payment == null ? "Not found" : "Success" };

        private Payment Add(string kind, string orderId, decimal amount, string phone)
        {
            var payment = new Payment { Id = (++lastId).ToString(), Kind = kind, OrderId = orderId, Amount = amount, Phone = phone };
            Payments.Add(payment);
            return payment;
        }

        private Payment Find(string id) => Payments.FirstOrDefault(p => p.Id == id);

        private static Payment Change(Payment payment, string from, string to)
        {
            if (payment?.State != from)
                return null;
            payment.State = to;
            return payment;
        }
    }
}
