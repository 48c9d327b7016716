// Stand-in for iiko Front itself: an in-memory host with orders, payment types, products, order external data,
// delivery problems, cooking, messages, order-change notifications, plugin buttons and a configs directory.
// Its log prints. It has no licence server and grants no licence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(IProduct product, decimal amount)
        {
            Product = product;
            Amount = amount;
            ResultSum = product.Price * amount;
        }

        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal ResultSum { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } = new IOrderModifierItem[0];
    }

    public class HallOrder : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; }
        public List<ProductItem> Items { get; } = new List<ProductItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        public decimal FullSum => Items.Where(item => !item.Deleted).Sum(item => item.Product.Price * item.Amount);
        public decimal ResultSum => Items.Where(item => !item.Deleted).Sum(item => item.ResultSum);
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items.ToList();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments.ToList();
    }

    public sealed class DeliveryOrder : HallOrder, IDeliveryOrder, IClient
    {
        public string Phone { get; set; }
        public IClient Client => this;
        public DateTime ExpectedDeliverTime { get; set; }
        public TimeSpan? Duration { get; set; }
        public bool HasProblem => Problem != null;
        public string Problem { get; set; }
    }

    public sealed class FrontHost : IOperationService, INotificationService, IPluginIntegrationService, ILicensingService, ILog, IViewManager, ITerminal
    {
        private sealed class Credentials : ICredentials { }

        private readonly List<HallOrder> orders = new List<HallOrder>();
        private readonly List<IProduct> products = new List<IProduct>();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>();
        private readonly List<IPaymentProcessor> paymentSystems = new List<IPaymentProcessor>();
        private readonly Dictionary<string, Action<IViewManager>> buttons = new Dictionary<string, Action<IViewManager>>();
        private readonly Subject<IOrder> orderChanged = new Subject<IOrder>();
        private readonly Subject<string> screenChanged = new Subject<string>();
        private readonly string configsDirectory;
        private bool inEditor;

        private FrontHost(string configsDirectory) => this.configsDirectory = configsDirectory;

        /// <summary>Sets the host up as iiko Front does before it creates a plugin.</summary>
        public static FrontHost Start(string configsDirectory)
        {
            var host = new FrontHost(configsDirectory);
            PluginContext.Log = host;
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Integration = host;
            PluginContext.Licensing = host;
            return host;
        }

        /// <summary>Everything the host printed: its log, messages and popups.</summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();
        /// <summary>The order that a cashier has open in the order editor.</summary>
        public HallOrder OpenOrder { get; set; }
        public bool IsMain { get; set; } = true;
        public IEnumerable<string> Buttons => buttons.Keys.ToList();
        public IObservable<IOrder> OrderChanged => orderChanged;
        public IObservable<string> ScreenChanged => screenChanged;

        public Product AddProduct(Product product)
        {
            products.Add(product);
            return product;
        }

        public PaymentType AddPaymentType(string name)
        {
            var type = new PaymentType { Name = name };
            paymentTypes.Add(type);
            return type;
        }

        public PaymentItem NewPayment(string typeName, decimal sum) =>
            new PaymentItem { Type = paymentTypes.First(type => type.Name == typeName), Sum = sum };

        /// <summary>An order arrives (from the call centre, or opened in the hall).</summary>
        public T AddOrder<T>(T order) where T : HallOrder
        {
            lock (orders)
            {
                order.Number = orders.Count + 1;
                orders.Add(order);
            }
            orderChanged.OnNext(order);
            return order;
        }

        /// <summary>A cashier adds a payment: its payment system is asked first; a payment it refuses is not made.</summary>
        public PaymentItem AddPayment(IOrder order, string typeName, decimal sum)
        {
            var item = NewPayment(typeName, sum);
            try
            {
                paymentSystems.FirstOrDefault(system => system.PaymentSystemNames.Contains(typeName))?.Pay(order, item, this);
            }
            catch (Exception exception)
            {
                Print("ERROR", $"Оплата {typeName} не проведена: {exception.GetType().Name} {exception.Message}");
                return null;
            }
            Change(order, target => target.Payments.Add(item));
            return item;
        }

        public void RemovePayment(IOrder order, Guid paymentId) =>
            Change(order, target => target.Payments.RemoveAll(payment => payment.Id == paymentId));

        public void PressButton(string caption) => buttons[caption](this);

        public void ChangeScreen(string screen) => screenChanged.OnNext(screen);

        public IReadOnlyList<IOrder> GetOrders()
        {
            lock (orders) return orders.ToList();
        }

        public IOrder GetOrderById(Guid orderId) => GetOrders().First(order => order.Id == orderId);
        public IProduct GetProductById(Guid productId) => products.FirstOrDefault(product => product.Id == productId);
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => paymentTypes.ToList();
        public ITerminal GetHostTerminal() => this;
        /// <summary>
        /// Any PIN, even null, gives credentials here, whereas iiko Front authenticates the PIN
        /// against its users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();
        public string GetConfigsDirectoryPath() => configsDirectory;

        public void AddErrorMessage(string message) => Print("ERROR MESSAGE", message);
        public void AddWarningMessage(string message) => Print("WARNING MESSAGE", message);
        public void ShowErrorPopup(string message) => Print("ERROR POPUP", message);
        public void Info(string message) => Print("INFO", message);
        public void Warn(string message) => Print("WARN", message);
        public void Error(string message) => Print("ERROR", message);
        public void Error(string message, Exception exception) => Print("ERROR", $"{message} | {exception.GetType().Name}: {exception.Message}");

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operations)> edit)
        {
            if (OpenOrder == null)
                throw new InvalidOperationException("No order is open in the editor.");
            inEditor = true;
            try { edit((OpenOrder, this)); }
            finally { inEditor = false; }
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            var target = Find(order);
            lock (target) return target.ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrderExternalData(IOrder order, string key, string value, ICredentials credentials) =>
            Edit(order, credentials, target => target.ExternalData[key] = value);

        public void ChangeDeliveryProblem(IDeliveryOrder order, string problem, ICredentials credentials) =>
            Edit(order, credentials, target => ((DeliveryOrder)target).Problem = problem);

        public void ChangeDeliveryExpectedTime(IDeliveryOrder order, DateTime expectedTime, ICredentials credentials) =>
            Edit(order, credentials, target => ((DeliveryOrder)target).ExpectedDeliverTime = expectedTime);

        public void PrintOrderItems(IOrder order, ICredentials credentials) =>
            Edit(order, credentials, target => target.Items.Where(item => item.Status <= OrderItemStatus.Deferred).ToList()
                .ForEach(item => item.Status = OrderItemStatus.Printed));

        public void StartCookingOnKitchenScreen(IOrder order, ICredentials credentials) =>
            Edit(order, credentials, target => target.Items.Where(item => item.Status == OrderItemStatus.Printed).ToList()
                .ForEach(item => item.Status = OrderItemStatus.CookingStarted));

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
        {
            paymentSystems.Add(processor);
            return Disposable.Create(() => paymentSystems.Remove(processor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            buttons[caption] = callback;
            return Disposable.Create(() => buttons.Remove(caption));
        }

        private HallOrder Find(IOrder order) => (HallOrder)GetOrderById(order.Id);

        private void Edit(IOrder order, ICredentials credentials, Action<HallOrder> change)
        {
            if (credentials == null)
                throw new UnauthorizedAccessException("No credentials.");
            if (OpenOrder?.Id == order.Id && !inEditor)
                throw new EntityAlreadyInUseException($"Order {order.Number} is open in the editor.");
            Change(order, change);
        }

        private void Change(IOrder order, Action<HallOrder> change)
        {
            var target = Find(order);
            lock (target)
            {
                change(target);
                target.Revision++;
            }
            orderChanged.OnNext(target);
        }

        private void Print(string level, string text)
        {
            Lines.Enqueue($"{level} {text}");
            Console.WriteLine($"[iiko {level}] {text}");
        }
    }
}
