/*
 * Entry point that iiko Front loads. It sets up logging to the iiko sink, initializes the shared
 * context and starts the main logic, which pushes its subscriptions onto the stack.
 */
using System;
using System.Collections.Generic;
using Plugin.Extension;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Ixtano
{
    /// <summary>
    /// Плагин, который создает iiko Front
    /// </summary>
    [PluginLicenseModuleId(Consts.PluginLicenseModuleId)]
    public sealed class IxtanoPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public IxtanoPlugin()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            PluginContext.Initialize();
            Main.Run(subscriptions);
        }

        public void Dispose()
        {
            // Popping undoes registrations in reverse order and skips null entries, such as a
            // processor whose Register failed. Services stop only after all subscriptions are
            // gone.
            while (subscriptions.Count > 0)
                subscriptions.Pop()?.Dispose();
            PluginContext.NomenclatureService.Stop();
            Main.Stop();
            PluginContext.ResetModule();
        }
    }
}
