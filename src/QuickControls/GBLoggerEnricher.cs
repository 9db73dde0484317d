/*
 * Adds a "Caller" property to Serilog events, naming the first stack frame whose declaring type
 * lies outside Serilog's assembly. WithCaller registers the enricher, and each Enrich call walks
 * frames upward.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace QuickControls;

internal class GBLoggerEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent gbLogEvent, ILogEventPropertyFactory gbPropertyFactory)
    {
        configureEventEnricherQuickControls(gbLogEvent);
    }

    private static void configureEventEnricherQuickControls(LogEvent gbLogEvent)
    {
        // Frame 0 is this method and frame 1 is Enrich, so the scan starts past both.
        var iFrame = 3;
        while (true)
        {
            var frameName = "<unknown method>";
            var sF = new StackFrame(iFrame);
            // When the stack runs out before a non-Serilog frame is found, the placeholder name is
            // recorded.
            if (!sF.HasMethod())
            {
                addPropertyToEvent(gbLogEvent,frameName);
                break;
            }

            var method = sF.GetMethod();
            if (method.DeclaringType.Assembly != typeof(Log).Assembly)
            {
                // Produces text such as Namespace.Type.Method(System.String, System.Int32).
                frameName = $"{method.DeclaringType.FullName}.{method.Name}({string.Join(", ", method.GetParameters().Select(pi => pi.ParameterType.FullName))})";
                addPropertyToEvent(gbLogEvent,frameName);
                break;
            }

            iFrame++;
        }
    }

    private static void addPropertyToEvent(LogEvent gbLogEvent, string caller)
    {
        // An existing Caller property on the event is left unchanged.
        gbLogEvent.AddPropertyIfAbsent(new LogEventProperty("Caller",new ScalarValue(caller)));
    }
}

internal static class GBLoggerCallerEnrichmentConfiguration
{
    public static LoggerConfiguration WithCaller(
        this LoggerEnrichmentConfiguration gbEnrichmentConfiguration) =>
        gbEnrichmentConfiguration.With<GBLoggerEnricher>();
}
