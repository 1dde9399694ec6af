using Ease.Framework.Core.Workflows.Attributes;
using Ease.Framework.Core.Workflows.Exceptions;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Ease.Framework.Core.Workflows.Registry;

/// <summary>
/// Central registry for auto-discovering and managing workflow types
/// </summary>
public static class WorkflowRegistry
{
    private static readonly Dictionary<string, Type> _registry = new();
    private static readonly Dictionary<string, WorkflowMetadata> _metadata = new();
    private static readonly object _lock = new();
    private static ILogger? _logger;

    /// <summary>
    /// Sets the logger for workflow registry operations
    /// </summary>
    public static void SetLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registers a workflow type by name
    /// </summary>
    public static void Register(string name, Type workflowType)
    {
        lock (_lock)
        {
            // A duplicate name is not rejected. It is logged and the new type wins.
            if (_registry.ContainsKey(name))
            {
                var existingType = _registry[name];
                _logger?.LogWarning(
                    "Workflow '{Name}' already registered ({ExistingType}). Overwriting with {NewType}.",
                    name, existingType.Name, workflowType.Name);
            }

            _registry[name] = workflowType;

            // Store metadata
            var attribute = workflowType.GetCustomAttribute<EaseWorkflowAttribute>();
            if (attribute != null)
            {
                _metadata[name] = new WorkflowMetadata
                {
                    Name = name,
                    Type = workflowType,
                    TaskQueue = attribute.TaskQueue ?? $"ease_{name}",
                    Description = attribute.Description
                };
            }
            else
            {
                _metadata.Remove(name);
            }

            _logger?.LogInformation("Registered workflow: {Name} -> {TypeName}", name, workflowType.Name);
        }
    }

    /// <summary>
    /// Gets a workflow type by name
    /// </summary>
    public static Type Get(string name)
    {
        lock (_lock)
        {
            // A missing name throws and lists the known names. Use TryGet or IsRegistered for a
            // check that does not throw.
            if (!_registry.ContainsKey(name))
            {
                throw new WorkflowRegistryException(
                    name,
                    _registry.Keys
                );
            }

            return _registry[name];
        }
    }

    /// <summary>
    /// Tries to get a workflow type by name
    /// </summary>
    public static bool TryGet(string name, out Type? workflowType)
    {
        lock (_lock)
        {
            return _registry.TryGetValue(name, out workflowType);
        }
    }

    /// <summary>
    /// Gets workflow metadata by name
    /// </summary>
    public static WorkflowMetadata? GetMetadata(string name)
    {
        lock (_lock)
        {
            return _metadata.GetValueOrDefault(name);
        }
    }

    /// <summary>
    /// Lists all registered workflows
    /// </summary>
    public static IReadOnlyDictionary<string, Type> ListAll()
    {
        lock (_lock)
        {
            // A copy is returned, so callers cannot change the registry and may enumerate it
            // outside the lock.
            return new Dictionary<string, Type>(_registry);
        }
    }

    /// <summary>
    /// Gets all registered workflow names
    /// </summary>
    public static IReadOnlyList<string> GetNames()
    {
        lock (_lock)
        {
            return _registry.Keys.ToList();
        }
    }

    /// <summary>
    /// Checks if a workflow is registered
    /// </summary>
    public static bool IsRegistered(string name)
    {
        lock (_lock)
        {
            return _registry.ContainsKey(name);
        }
    }

    /// <summary>
    /// Clears all registered workflows (mainly for testing)
    /// </summary>
    public static void Clear()
    {
        lock (_lock)
        {
            _registry.Clear();
            _metadata.Clear();
            _logger?.LogDebug("Workflow registry cleared");
        }
    }

    /// <summary>
    /// Unregisters a workflow by name
    /// </summary>
    public static bool Unregister(string name)
    {
        lock (_lock)
        {
            var removed = _registry.Remove(name);
            // Metadata is removed even when no type was registered under the name. Only removal
            // from the type map counts as success.
            _metadata.Remove(name);

            if (removed)
            {
                _logger?.LogDebug("Unregistered workflow: {Name}", name);
            }

            return removed;
        }
    }

    /// <summary>
    /// Discovers and registers all workflow types decorated with [EaseWorkflow] attribute
    /// from the specified assembly using reflection
    /// </summary>
    /// <param name="assembly">The assembly to scan for workflows</param>
    /// <returns>List of discovered and registered workflow names</returns>
    public static IReadOnlyList<string> DiscoverWorkflows(Assembly assembly)
    {
        var discovered = new List<string>();

        // A failing GetTypes, for example when referenced assemblies cannot load, is logged and
        // swallowed. Names registered before the failure stay registered and are returned.
        try
        {
            var workflowTypes = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract)
                .Where(t => t.GetCustomAttribute<EaseWorkflowAttribute>() != null);

            foreach (var workflowType in workflowTypes)
            {
                var attribute = workflowType.GetCustomAttribute<EaseWorkflowAttribute>();
                if (attribute != null)
                {
                    // The attribute name is used as given. Unlike RegisterWorkflow in the harness,
                    // there is no fallback to the class name.
                    Register(attribute.Name, workflowType);
                    discovered.Add(attribute.Name);
                }
            }

            _logger?.LogInformation(
                "Discovered {Count} workflows from {Assembly}: {Names}",
                discovered.Count,
                assembly.GetName().Name,
                string.Join(", ", discovered));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "Failed to scan assembly {Assembly} for workflows",
                assembly.GetName().Name);
        }

        return discovered;
    }

    /// <summary>
    /// Discovers and registers workflows from the calling assembly
    /// </summary>
    /// <returns>List of discovered and registered workflow names</returns>
    public static IReadOnlyList<string> DiscoverWorkflows()
    {
        // This resolves to the assembly that called this overload. Wrapping the call in a helper
        // from another assembly changes which assembly is scanned.
        var assembly = Assembly.GetCallingAssembly();
        return DiscoverWorkflows(assembly);
    }

    /// <summary>
    /// Discovers and registers workflows from multiple assemblies
    /// </summary>
    /// <param name="assemblies">The assemblies to scan</param>
    /// <returns>List of all discovered and registered workflow names</returns>
    public static IReadOnlyList<string> DiscoverWorkflows(IEnumerable<Assembly> assemblies)
    {
        var allDiscovered = new List<string>();

        foreach (var assembly in assemblies)
        {
            var discovered = DiscoverWorkflows(assembly);
            // Names are concatenated without removing duplicates. A name found in two assemblies
            // appears twice, and the later type is the one registered.
            allDiscovered.AddRange(discovered);
        }

        return allDiscovered;
    }
}

/// <summary>
/// Metadata about a registered workflow
/// </summary>
public class WorkflowMetadata
{
    public string Name { get; set; } = null!;
    public Type Type { get; set; } = null!;
    public string TaskQueue { get; set; } = null!;
    public string? Description { get; set; }
}
