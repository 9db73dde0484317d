/*
 * Checks that Locales returns English text once its culture is set, and that the WithCaller
 * enricher adds the calling method's full name as a Caller property.
 */
using System.Collections.Generic;
using System.Globalization;
using QuickControls.Strings;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace QuickControls.Tests
{
    public class LocalesAndLoggingTests
    {
        /// <summary>
        /// Collects every event the logger emits so the test can read its properties.
        /// </summary>
        private class EventSink : ILogEventSink
        {
            public readonly List<LogEvent> Events = new List<LogEvent>();
            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }

        [Fact]
        public void LocalesReturnsTheEnglishTextOnceACultureIsSet()
        {
            Locales.CurrentCulture = new CultureInfo("en-US");

            Assert.Equal("Put in both earbuds to use the noise controls", Locales.GetLocalString("dream_wmgr_body_put_in_both_earbuds_to_use_noise_controls"));
        }

        [Fact]
        public void EnricherAddsTheCallingMethodAsCaller()
        {
            var sink = new EventSink();
            var logger = new LoggerConfiguration().Enrich.WithCaller().WriteTo.Sink(sink).CreateLogger();

            logger.Information("hello");

            var caller = (ScalarValue)Assert.Single(sink.Events).Properties["Caller"];
            // The value is namespace, class and method with empty parentheses, so the enricher
            // names the method that called logger.Information, not a logging frame.
            Assert.Equal("QuickControls.Tests.LocalesAndLoggingTests.EnricherAddsTheCallingMethodAsCaller()", caller.Value);
        }
    }
}
