namespace Ease.Framework.Core.Workflows.Attributes;

/// <summary>
/// Marks a method as a signal handler within a workflow.
/// Signals are asynchronous messages that can be sent to a running workflow.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class WorkflowSignalAttribute : Attribute
{
    /// <summary>
    /// Gets the signal name. If not specified, uses the method name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Indicates this signal handler is dynamic (receives any signal name).
    /// </summary>
    public bool Dynamic { get; set; }

    /// <summary>
    /// Create a signal handler attribute.
    /// </summary>
    public WorkflowSignalAttribute()
    {
        // A null name makes HandleSignal and HandleQuery fall back to the method name.
        Name = null;
    }

    /// <summary>
    /// Create a signal handler attribute with a custom name.
    /// </summary>
    public WorkflowSignalAttribute(string name)
    {
        Name = name;
    }
}

/// <summary>
/// Marks a method as a query handler within a workflow.
/// Queries are synchronous read operations that return state from a workflow.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class WorkflowQueryAttribute : Attribute
{
    /// <summary>
    /// Gets the query name. If not specified, uses the method name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Indicates this query handler is dynamic (handles any query name).
    /// </summary>
    public bool Dynamic { get; set; }

    /// <summary>
    /// Create a query handler attribute.
    /// </summary>
    public WorkflowQueryAttribute()
    {
        Name = null;
    }

    /// <summary>
    /// Create a query handler attribute with a custom name.
    /// </summary>
    public WorkflowQueryAttribute(string name)
    {
        // Matching against this name is case-insensitive in HandleQuery.
        Name = name;
    }
}

/// <summary>
/// Marks a method as an activity (failable operation).
/// Activities are non-deterministic operations that can throw exceptions and retry.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class EaseActivityAttribute : Attribute
{
    /// <summary>
    /// Gets the activity name. If not specified, uses the method name.
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Start-to-close timeout in seconds (per activity attempt).
    /// </summary>
    public int StartToCloseTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Schedule-to-close timeout in seconds (total timeout including retries).
    /// </summary>
    public int ScheduleToCloseTimeoutSeconds { get; set; }

    /// <summary>
    /// Maximum retry attempts.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Initial interval between retries.
    /// </summary>
    public int RetryInitialIntervalSeconds { get; set; } = 1;

    /// <summary>
    /// Maximum interval between retries.
    /// </summary>
    public int RetryMaximumIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Backoff coefficient for exponential backoff retry.
    /// </summary>
    public double RetryBackoffCoefficient { get; set; } = 2.0;

    /// <summary>
    /// Create an activity attribute.
    /// </summary>
    public EaseActivityAttribute()
    {
        Name = null;
    }

    /// <summary>
    /// Create an activity attribute with a custom name.
    /// </summary>
    public EaseActivityAttribute(string name)
    {
        Name = name;
    }
}
