/*
 * Sets up Application Insights sampling at startup from AppInsightsSamplingSettings. When the
 * percentage is in range, it can put ExtendedSamplingTelemetryProcessor ahead of the SDK's
 * sampling processor, then builds the chain and logs the settings. That processor sets a sampling
 * percentage of 100 on trace items at or above a given severity, and on items whose CategoryName
 * starts with a listed prefix. It passes every item on, changed or not.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage fails both lifted comparisons, so sampling is left unconfigured,
            // just as it is for out-of-range values such as 150 or -1.
            if (settings.Percentage >= 0 && settings.Percentage <= 100)
            {
                var telemetryProcessorChainBuilder = app
                    .ApplicationServices
                    .GetService<TelemetryConfiguration>()
                    .DefaultTelemetrySink
                    .TelemetryProcessorChainBuilder;

                // The processor is added only when at least one exclusion is set. It is added
                // before UseSampling, so it sees each item and marks it before the sampling
                // processor does.
                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
                {
                    telemetryProcessorChainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(
                        next,
                        settings.ExcludedCategories,
                        settings.ExcludedMinSeverityLevel));
                }

                // ExcludedTypes is passed to UseSampling as one semicolon-separated list, the only
                // separator it splits on. For example, ["Event","Exception"] becomes "Event;Exception".
                string? excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);
                telemetryProcessorChainBuilder.UseSampling(settings.Percentage.Value, excludedTypes);
                // Build has to follow all Use calls, since only then is the configured chain put
                // in place on the sink.
                telemetryProcessorChainBuilder.Build();

                var logger = app
                    .ApplicationServices
                    .GetService<ILoggerFactory>()
                    .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

                // The whole settings object is logged as single-line JSON, showing which
                // exclusions are active.
                logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None));
            }

            return app;
        }
    }

    /// <summary>
    /// All properties are optional. A null Percentage turns sampling off, and null lists or a null
    /// severity turn off the matching exclusion.
    /// </summary>
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }

        public string[]? ExcludedTypes { get; set; }

        public string[]? ExcludedCategories { get; set; }

        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }

    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(
            ITelemetryProcessor next,
            string[] excludedCategories,
            SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException("next");
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        /// <summary>
        /// Only items that implement ISupportSampling can be marked. Whether marked or not, each
        /// item is always forwarded to the next processor and never dropped here.
        /// </summary>
        public void Process(ITelemetry telemetry)
        {
            var supportSampling = telemetry as ISupportSampling;

            if (supportSampling != null)
            {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    supportSampling.SamplingPercentage = 100;
                }
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel != null)
            {
                var traceTelemetry = telemetry as TraceTelemetry;

                if (traceTelemetry != null)
                {
                    SeverityLevel? severityLevel = traceTelemetry.SeverityLevel;
                    SeverityLevel? excludedMinSeverityLevel = _excludedMinSeverityLevel;
                    // The HasValue terms make a trace with no severity count as not excluded. For
                    // example, a minimum of Warning with a trace of Error gives true, while a
                    // trace of Information gives false.
                    return severityLevel.GetValueOrDefault() >= excludedMinSeverityLevel.GetValueOrDefault() & severityLevel.HasValue & excludedMinSeverityLevel.HasValue;
                }
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // A null or empty category list never excludes anything.
            if (_excludedCategories?.Any() == true)
            {
                var supportsProperties = telemetry as ISupportProperties;

                // Only items that carry a non-blank "CategoryName" property are checked, and all
                // other items are not excluded.
                if (supportsProperties != null && supportsProperties.Properties.TryGetValue("CategoryName", out string? categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // The match is a case-insensitive prefix test, so the entry "Microsoft"
                    // matches "microsoft.AspNetCore.Hosting".
                    return _excludedCategories.Any<string>(c => categoryName.StartsWith(c, System.StringComparison.OrdinalIgnoreCase));
                }
            }

            return false;
        }
    }
}
