// Does iiko Front's part under Mono: sets up the stand-in host, creates the plugin as iiko Front does
// after its licence check, and takes typed lines (see "help").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.Ixtano;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Words are split on spaces, so a payment type name containing a space is typed with _ and
        /// Type turns it back into a space; product names get no such replacement and are matched
        /// whole.
        /// </summary>
        private const string Help = @"Commands (a space in a payment type name is typed as _):
  delivery <phone|-> <minutes to delivery> <product>:<amount>[,...] [<payment type>:<sum> ...]
  hall <product>:<amount>[,...]
  pay <order number> <payment type> <sum>     add a payment as a cashier
  unpay <order number> <payment type>         remove a payment
  button [<number>]                           list or press a plugin button
  screen <name>                               the cashier goes to a screen (Payment, Orders, ...)
  wait <seconds>
  show [<order number>]
  quit";

        /// <summary>
        /// Filled once in Main with the products as the host returned them; AddItems looks items up
        /// here by exact name and takes the first match.
        /// </summary>
        private static readonly List<Product> Products = new List<Product>();

        public static void Main()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var host = FrontHost.Start(directory);
            // Each product needs id, name and price, while the tax is fixed at 12 percent for all
            // of them; this runs outside the try below, so any failure here ends the program.
            foreach (var product in JObject.Parse(File.ReadAllText(Path.Combine(directory, "menu.json")))["products"])
                Products.Add(host.AddProduct(new Product { Id = (Guid)product["id"], Name = (string)product["name"], Price = (decimal)product["price"], TaxPercent = 12 }));
            // The delivery, pay and unpay commands refer to payment types by these names.
            foreach (var name in new[] { "PayMe КЦ", "Click КЦ", "Uzum КЦ", "PayMe", "Click", "Наличные", "#Сертификат" })
                host.AddPaymentType(name);

            // Created only after the products and payment types exist, and disposed once the loop
            // ends.
            var plugin = new IxtanoPlugin();
            Console.WriteLine(Help);
            Console.Write("> ");
            // The loop ends at end of input, when ReadLine gives null, or on quit, even with
            // spaces around it.
            for (var line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            {
                try
                {
                    // A missing word, an unparsable number or an unknown order throws inside Run,
                    // and the catch only prints the message, so the session goes on.
                    Run(host, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"! {exception.Message}");
                }
                Console.Write("> ");
            }
            plugin.Dispose();
        }

        private static void Run(FrontHost host, string[] words)
        {
            // First throws when no order has that number; the cast also accepts delivery orders,
            // since AddItems takes a DeliveryOrder as a HallOrder.
            HallOrder Order(string number) => (HallOrder)host.GetOrders().First(order => order.Number == int.Parse(number));
            string Type(string word) => word.Replace('_', ' ');
            // An empty line gives null here and falls to the default, which prints the help.
            switch (words.FirstOrDefault())
            {
                case "delivery":
                    // For example, delivery - 30 X:2 PayMe_КЦ:30000 has no phone, is expected 30
                    // minutes from now, holds two X and carries one PayMe КЦ payment of 30000.
                    var delivery = new DeliveryOrder { Phone = words[1] == "-" ? null : words[1], ExpectedDeliverTime = DateTime.Now.AddMinutes(int.Parse(words[2])) };
                    AddItems(delivery, words[3]);
                    // The payments are attached before AddOrder, so the order reaches the host
                    // already carrying them.
                    delivery.Payments.AddRange(words.Skip(4).Select(word => word.Split(':')).Select(pair => host.NewPayment(Type(pair[0]), decimal.Parse(pair[1]))));
                    Show(host.AddOrder(delivery));
                    break;
                case "hall":
                    var hall = new HallOrder();
                    AddItems(hall, words[1]);
                    Show(host.AddOrder(hall));
                    break;
                case "pay":
                    Console.WriteLine(host.AddPayment(Order(words[1]), Type(words[2]), decimal.Parse(words[3])) == null ? "Payment not made" : "Payment added");
                    break;
                case "unpay":
                    var order = Order(words[1]);
                    // Removes only the first payment of that type; First throws if the order has
                    // none.
                    host.RemovePayment(order, order.Payments.First(payment => payment.Type.Name == Type(words[2])).Id);
                    break;
                case "button":
                    // Listed numbers start at 1, so button 2 presses buttons[1]; a number out of
                    // range throws and is printed.
                    var buttons = host.Buttons.ToList();
                    if (words.Length > 1)
                        host.PressButton(buttons[int.Parse(words[1]) - 1]);
                    else
                        buttons.ForEach(button => Console.WriteLine($"{buttons.IndexOf(button) + 1}. {button}"));
                    break;
                case "screen":
                    host.ChangeScreen(words[1]);
                    break;
                case "wait":
                    // Blocks further commands for the given time, e.g. wait 1.5 sleeps 1500 ms;
                    // the separator follows the current culture.
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                    break;
                case "show":
                    // Without a number every order is shown; int.Parse runs once per order, so a
                    // bad number only throws when orders exist.
                    host.GetOrders().Where(o => words.Length == 1 || o.Number == int.Parse(words[1])).ToList().ForEach(Show);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static void AddItems(HallOrder order, string items)
        {
            // For example, A:2,B:0.5 adds two items; a name not in Products makes First throw.
            foreach (var pair in items.Split(',').Select(item => item.Split(':')))
                order.Items.Add(new ProductItem(Products.First(product => product.Name == pair[0]), decimal.Parse(pair[1])));
        }

        private static void Show(IOrder order)
        {
            // The cast needs every order to be a hall or delivery order.
            var target = (HallOrder)order;
            Console.WriteLine($"Order {target.Number} {target.Id} ({(target is DeliveryOrder ? "delivery" : "hall")}), {target.Status}, sum {target.ResultSum}");
            if (target is DeliveryOrder delivery)
                Console.WriteLine($"  phone {delivery.Phone ?? "-"}, expected {delivery.ExpectedDeliverTime:HH:mm:ss}, problem: {delivery.Problem ?? "-"}");
            target.Items.ForEach(item => Console.WriteLine($"  item {item.Product.Name} x{item.Amount} = {item.ResultSum}: {item.Status}"));
            target.Payments.ForEach(payment => Console.WriteLine($"  payment {payment.Type.Name} {payment.Sum}"));
            foreach (var data in target.ExternalData)
                Console.WriteLine($"  data {data.Key}: {data.Value}");
        }
    }
}
