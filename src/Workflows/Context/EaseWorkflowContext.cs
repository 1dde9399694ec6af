using System.Text.Json.Serialization;

namespace Ease.Framework.Core.Workflows.Context;

/// <summary>
/// Shared workflow context for EASE cross-service workflows.
/// Serializable context that flows across all activities and signals in a workflow.
/// Ensures tenant isolation and correlation tracking.
/// </summary>
public class EaseWorkflowContext
{
    /// <summary>
    /// Tenant slug for multi-tenant isolation.
    /// All queries and operations must be tenant-scoped.
    /// </summary>
    [JsonPropertyName("tenant_slug")]
    public string TenantSlug { get; set; } = null!;

    /// <summary>
    /// Correlation ID for cross-service request tracing.
    /// </summary>
    [JsonPropertyName("correlation_id")]
    public string CorrelationId { get; set; } = null!;

    /// <summary>
    /// Request ID for distributed tracing within a single workflow execution.
    /// </summary>
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; }

    /// <summary>
    /// Optional user ID that initiated the workflow.
    /// Used for audit logging and authorization.
    /// </summary>
    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    /// <summary>
    /// Optional application ID where the workflow originated.
    /// Used to track cross-vertical workflows.
    /// </summary>
    [JsonPropertyName("app_id")]
    public string? AppId { get; set; }

    /// <summary>
    /// Timestamp when the workflow context was created (UTC ISO 8601).
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Additional workflow metadata as key-value pairs.
    /// Serializable metadata for cross-service communication.
    /// </summary>
    [JsonPropertyName("metadata")]
    public Dictionary<string, object?> Metadata { get; set; }

    /// <summary>
    /// Initializes a new instance of <see cref="EaseWorkflowContext"/>.
    /// </summary>
    /// <param name="tenantSlug">Tenant identifier (required).</param>
    /// <param name="correlationId">Correlation ID for tracing (required).</param>
    /// <param name="userId">Optional user ID.</param>
    /// <param name="appId">Optional application ID.</param>
    /// <param name="metadata">Optional metadata dictionary.</param>
    public EaseWorkflowContext(
        string tenantSlug,
        string correlationId,
        string? userId = null,
        string? appId = null,
        Dictionary<string, object?>? metadata = null)
    {
        // Null or empty tenant and correlation values are rejected here; the parameterless
        // constructor and FromDictionary skip this check.
        if (string.IsNullOrEmpty(tenantSlug))
            throw new ArgumentException("tenantSlug is required", nameof(tenantSlug));
        if (string.IsNullOrEmpty(correlationId))
            throw new ArgumentException("correlationId is required", nameof(correlationId));

        TenantSlug = tenantSlug;
        CorrelationId = correlationId;
        // Each new context gets a fresh request ID; WithMetadata copies the old one back
        // afterwards.
        RequestId = Guid.NewGuid().ToString();
        UserId = userId;
        AppId = appId;
        CreatedAt = DateTime.UtcNow;
        Metadata = metadata ?? new Dictionary<string, object?>();
    }

    /// <summary>
    /// Parameterless constructor for deserialization.
    /// </summary>
    public EaseWorkflowContext()
    {
        // Defaults apply before deserialization, so fields missing from the data keep a generated
        // ID, the current time and empty metadata.
        RequestId = Guid.NewGuid().ToString();
        CreatedAt = DateTime.UtcNow;
        Metadata = new Dictionary<string, object?>();
    }

    /// <summary>
    /// Converts this context to a dictionary for workflow input serialization.
    /// </summary>
    /// <returns>Serializable dictionary containing all context fields.</returns>
    public Dictionary<string, object?> ToDictionary()
    {
        // CreatedAt goes out as a round-trip "O" string, which FromDictionary parses back.
        return new Dictionary<string, object?>
        {
            ["tenant_slug"] = TenantSlug,
            ["correlation_id"] = CorrelationId,
            ["request_id"] = RequestId,
            ["user_id"] = UserId,
            ["app_id"] = AppId,
            ["created_at"] = CreatedAt.ToString("O"),
            ["metadata"] = Metadata
        };
    }

    /// <summary>
    /// Creates a context instance from a dictionary (deserialization from workflow input).
    /// </summary>
    /// <param name="data">Dictionary containing context fields.</param>
    /// <returns>New <see cref="EaseWorkflowContext"/> instance.</returns>
    public static EaseWorkflowContext FromDictionary(Dictionary<string, object?> data)
    {
        // Both a null and an empty dictionary throw.
        if (data == null || data.Count == 0)
            throw new ArgumentException("Context data cannot be empty", nameof(data));

        // A missing tenant slug or correlation ID gives null despite the non-null property types.
        var context = new EaseWorkflowContext
        {
            TenantSlug = data.GetValueOrDefault("tenant_slug")?.ToString()!,
            CorrelationId = data.GetValueOrDefault("correlation_id")?.ToString()!,
            RequestId = data.GetValueOrDefault("request_id")?.ToString() ?? Guid.NewGuid().ToString(),
            UserId = data.GetValueOrDefault("user_id")?.ToString(),
            AppId = data.GetValueOrDefault("app_id")?.ToString()
        };

        if (data.TryGetValue("created_at", out var createdAt) && createdAt != null)
        {
            // An unparsable created_at is ignored silently and keeps the construction time.
            if (DateTime.TryParse(createdAt.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsedDate))
                context.CreatedAt = parsedDate;
        }

        if (data.TryGetValue("metadata", out var metadata))
        {
            // Only a Dictionary<string, object?> is taken, and it is stored by reference, not
            // copied; any other shape leaves metadata empty.
            if (metadata is Dictionary<string, object?> dict)
                context.Metadata = dict;
        }

        return context;
    }

    /// <summary>
    /// Creates a copy of this context with additional metadata entries.
    /// </summary>
    /// <param name="additionalMetadata">Metadata entries to add.</param>
    /// <returns>New context with the merged metadata.</returns>
    public EaseWorkflowContext WithMetadata(Dictionary<string, object?> additionalMetadata)
    {
        // The metadata is copied so the original context is left unchanged; added keys overwrite
        // existing ones.
        var newMetadata = new Dictionary<string, object?>(Metadata);
        foreach (var item in additionalMetadata)
            newMetadata[item.Key] = item.Value;

        // The validating constructor runs here, so a copy of a context with an empty tenant or
        // correlation ID throws.
        return new EaseWorkflowContext(TenantSlug, CorrelationId, UserId, AppId, newMetadata)
        {
            RequestId = RequestId,
            CreatedAt = CreatedAt
        };
    }
}
