namespace Ease.Framework.Core.Workflows.Attributes;

/// <summary>
/// Marks a class as a workflow definition.
/// Used by reflection to discover and register workflows.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class EaseWorkflowAttribute : Attribute
{
    /// <summary>
    /// Gets the workflow name (unique identifier).
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Workflow task queue for routing.
    /// </summary>
    public string? TaskQueue { get; set; }

    /// <summary>
    /// Workflow description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Create a new EaseWorkflow attribute.
    /// </summary>
    /// <param name="name">Unique workflow name (required)</param>
    public EaseWorkflowAttribute(string name)
    {
        // Rejects null and empty names, but a whitespace-only name is accepted.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Workflow name is required", nameof(name));

        Name = name;
    }
}
