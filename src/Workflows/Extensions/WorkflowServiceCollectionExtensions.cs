using System.Reflection;
using Ease.Framework.Core.Services;
using Ease.Framework.Core.Workflows.Attributes;
using Ease.Framework.Core.Workflows.Base;
using Ease.Framework.Core.Workflows.Client;
using Ease.Framework.Core.Workflows.Registry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Workflows.Extensions;

/// <summary>
/// Marker service whose registration sets up the workflow registry's logger when resolved.
/// </summary>
public interface IConfigureOptions
{
}

/// <summary>
/// DI extensions for EASE Workflows.
/// Registers the workflow client and discovers workflows from assemblies.
/// </summary>
public static class WorkflowServiceCollectionExtensions
{
    /// <summary>
    /// Registers EASE workflows using configuration binding.
    /// Falls back to environment-based options when no Temporal URL is configured.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Configuration section bound to <see cref="WorkflowClientOptions"/>.</param>
    /// <param name="assemblies">Assemblies to scan for workflows.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddEaseWorkflows(
        this IServiceCollection services,
        IConfiguration configuration,
        params Assembly[] assemblies)
    {
        // Options start empty so that bound configuration values are the first source; environment
        // values are used only when no Temporal URL comes from configuration.
        var options = new WorkflowClientOptions();
        if (configuration != null)
        {
            configuration.Bind(options);
            // The documented key is "Url", as in "Temporal": { "Url": "…" }.
            options.TemporalUrl ??= configuration["Url"];
        }

        // An empty or missing URL after binding switches to environment defaults, then binds
        // configuration again on top, so configured keys still win over environment values.
        if (string.IsNullOrEmpty(options.TemporalUrl))
        {
            options = WorkflowClientOptions.FromEnvironment();
            if (configuration != null)
            {
                configuration.Bind(options);
            }
        }

        // The options instance built here is registered as a singleton, so the client factory
        // below resolves this same object.
        services.AddSingleton(options);

        // The factory runs lazily on first resolution; the telemetry service is optional and picks
        // which constructor overload is used.
        services.AddSingleton<WorkflowClient>(sp =>
        {
            var loggerFactory = sp.GetService<ILoggerFactory>();
            var clientOptions = sp.GetRequiredService<WorkflowClientOptions>();
            var telemetryService = sp.GetService<ITelemetryService>();
            if (telemetryService == null)
            {
                return new WorkflowClient(clientOptions, loggerFactory);
            }
            return new WorkflowClient(clientOptions, loggerFactory, telemetryService);
        });

        // This factory's only effect is setting the registry logger when it is resolved, and it
        // returns null instead of an instance, so any consumer that enumerates this service must
        // tolerate a null entry.
        services.AddSingleton<IConfigureOptions>(sp =>
        {
            var loggerFactory = sp.GetService<ILoggerFactory>();
            if (loggerFactory != null)
            {
                WorkflowRegistry.SetLogger(loggerFactory.CreateLogger("WorkflowRegistry"));
            }
            return null!;
        });

        // Discovery runs immediately at registration time, against static registry state, and not
        // when the container is built.
        if (assemblies != null && assemblies.Length != 0)
        {
            foreach (var assembly in assemblies)
            {
                WorkflowRegistry.DiscoverWorkflows(assembly);
            }
        }

        return services;
    }

    /// <summary>
    /// Registers EASE workflows with explicitly configured options.
    /// Options start from environment values and are then passed to <paramref name="configureOptions"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configureOptions">Action to configure <see cref="WorkflowClientOptions"/>.</param>
    /// <param name="assemblies">Assemblies to scan for workflows.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddEaseWorkflows(
        this IServiceCollection services,
        Action<WorkflowClientOptions> configureOptions,
        params Assembly[] assemblies)
    {
        // Here environment values are always the base and the callback overrides them; unlike the
        // configuration overload, no registry logger is set.
        var options = WorkflowClientOptions.FromEnvironment();
        if (configureOptions != null)
        {
            configureOptions(options);
        }

        services.AddSingleton(options);

        services.AddSingleton<WorkflowClient>(sp =>
        {
            var loggerFactory = sp.GetService<ILoggerFactory>();
            var clientOptions = sp.GetRequiredService<WorkflowClientOptions>();
            var telemetryService = sp.GetService<ITelemetryService>();
            if (telemetryService == null)
            {
                return new WorkflowClient(clientOptions, loggerFactory);
            }
            return new WorkflowClient(clientOptions, loggerFactory, telemetryService);
        });

        // A null or empty assembly list is allowed and simply skips discovery.
        if (assemblies != null && assemblies.Length != 0)
        {
            foreach (var assembly in assemblies)
            {
                WorkflowRegistry.DiscoverWorkflows(assembly);
            }
        }

        return services;
    }

    /// <summary>
    /// Explicitly registers a workflow type, using its <see cref="EaseWorkflowAttribute"/> name
    /// or the type name when no attribute is present.
    /// </summary>
    /// <typeparam name="TWorkflow">Workflow type to register.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddWorkflow<TWorkflow>(this IServiceCollection services)
        where TWorkflow : BaseWorkflow
    {
        // The attribute name takes precedence; without the attribute the plain type name becomes
        // the registry key.
        var workflowType = typeof(TWorkflow);
        WorkflowRegistry.Register(
            workflowType.GetCustomAttribute<EaseWorkflowAttribute>()?.Name ?? workflowType.Name,
            workflowType);
        return services;
    }
}
