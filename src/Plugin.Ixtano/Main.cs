/*
 * Registers the plugin's payment processors and handlers, pushes each resulting disposable onto
 * the caller's stack, and then hands the same stack to the background workers.
 */
using System;
using System.Collections.Generic;

namespace Plugin.Ixtano
{
    public static class Main
    {
        /// <summary>
        /// A stack pops in reverse, so popping these entries disposes the handlers before the
        /// processors.
        /// </summary>
        public static void Run(Stack<IDisposable> subscriptions)
        {
            subscriptions.Push(App.Processors.Click.ClickPaymentProcessor.Register());
            subscriptions.Push(App.Processors.Click.ClickCallCenterPaymentProcessor.Register());
            subscriptions.Push(App.Processors.PayMe.PayMePaymentProcessor.Register());
            subscriptions.Push(App.Processors.PayMe.PayMeCallCenterPaymentProcessor.Register());
            subscriptions.Push(App.Processors.Uzum.UzumCallCenterPaymentProcessor.Register());
            subscriptions.Push(new App.Handlers.ScreenChangeHandler());
            subscriptions.Push(new App.Handlers.PluginButtonsHandler());
            subscriptions.Push(new App.Handlers.OrderChangeHandler(PluginContext.Operations));
            
            // Инициализация фоновых процессов
            App.Workers.Workers.Initialize(subscriptions);
        }

        public static void Stop()
        {
        }
    }
}
