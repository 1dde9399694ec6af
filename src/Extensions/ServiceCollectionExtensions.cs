using Ease.Framework.Core.Configuration;
using Ease.Framework.Core.Implementation;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Middleware;
using Ease.Framework.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ease.Framework.Core.Extensions;

/// <summary>
/// Extension methods for registering EASE Framework services
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Add EASE Framework to the service collection
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Configuration</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddEaseFramework(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // EASE v1.3.0: Simplified configuration with service discovery
        // New: Use EasePlatform section with BaseUrl
        // Legacy: Still supports LogstashHost/PrometheusHost/VaultUrl for backward compatibility

        var platformOptions = new EasePlatformOptions();
        configuration.GetSection(EasePlatformOptions.SectionName).Bind(platformOptions);

        // Validate configuration on startup
        try
        {
            // Validation runs while services are still being registered, so a bad section stops
            // startup instead of failing on the first telemetry call.
            platformOptions.Validate();
        }
        catch (InvalidOperationException ex)
        {
            // The inner exception is kept and its message is prefixed, so the specific missing
            // setting still shows in the startup failure.
            throw new InvalidOperationException(
                $"EASE Platform configuration is invalid. {ex.Message} " +
                $"Please check your appsettings.json [{EasePlatformOptions.SectionName}] section.", ex);
        }

        // Register as singleton for injection elsewhere
        services.AddSingleton(platformOptions);

        // Configure options with validation
        services.Configure<EasePlatformOptions>(
            configuration.GetSection(EasePlatformOptions.SectionName));

        // Register Logging Context Accessor
        services.AddSingleton<ILoggingContextAccessor, LoggingContextAccessor>();

        // Register HttpClient for TelemetryService
        // EASE v1.3.0: Uses BaseUrl for service discovery via Kong
        services.AddHttpClient<ITelemetryService, TelemetryService>();

        // The bound instance and the IOptions registration are separate objects; code taking one
        // will not see runtime reloads applied to the other.
        return services;
    }

    /// <summary>
    /// Use EASE Framework middleware
    /// </summary>
    /// <param name="app">Application builder</param>
    /// <param name="isDevelopment">Is development environment</param>
    /// <returns>Application builder for chaining</returns>
    public static IApplicationBuilder UseEaseFramework(
        this IApplicationBuilder app,
        bool isDevelopment = false)
    {
        // Global exception handling (must be first)
        app.UseMiddleware<GlobalExceptionMiddleware>(isDevelopment);

        // Logging context extraction
        app.UseMiddleware<LoggingContextMiddleware>();

        // Automatic telemetry tracking
        app.UseMiddleware<AutomaticTelemetryMiddleware>();

        // Order matters: the exception middleware is added first so it wraps the context and
        // telemetry middleware and everything after them.
        return app;
    }
}

/// <summary>
/// Extension methods for easy setup in EASE apps
/// </summary>
public static class WebApplicationExtensions
{
    /// <summary>
    /// Configure EASE Framework with one line
    /// </summary>
    /// <param name="app">Web application</param>
    /// <returns>Application for chaining</returns>
    public static WebApplication UseEase(this WebApplication app)
    {
        // Only the exact name "Development" turns on development mode; any other environment name,
        // including a custom one, gets the non-development behaviour.
        var isDevelopment = app.Environment.EnvironmentName == Environments.Development;

        app.UseEaseFramework(isDevelopment);

        return app;
    }
}
