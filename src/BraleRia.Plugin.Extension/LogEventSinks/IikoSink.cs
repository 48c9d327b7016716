/*
 * Serilog sink that renders each event's message and writes it to the iiko Front plugin log. Error
 * maps to Error, Information maps to Info, and every other level, Fatal included, maps to Warn.
 */
using System;
using Resto.Front.Api;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Plugin.Extension.LogEventSinks
{
    public class IikoSink : ILogEventSink
    {
        private readonly IFormatProvider? _formatProvider;

        public IikoSink(IFormatProvider? formatProvider)
        {
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var renderString = logEvent.RenderMessage(_formatProvider);

            if (logEvent.Level == LogEventLevel.Error)
            {
                if (logEvent.Exception != null)
                {
                    // The rendered message holds no exception text, so the exception is passed
                    // alongside it to keep its details.
                    PluginContext.Log.Error(renderString, logEvent.Exception);
                    return;
                }
                
                PluginContext.Log.Error(renderString);
                return;
            }

            if (logEvent.Level == LogEventLevel.Information)
            {
                PluginContext.Log.Info(renderString);
                return;
            }

            // Fatal, Warn, Debug, Verbose
            PluginContext.Log.Warn(renderString);
        }
    }
}
