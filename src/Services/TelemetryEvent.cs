namespace Ease.Framework.Core.Services;

/// <summary>
/// Telemetry event payload.
/// </summary>
public class TelemetryEvent
{
    public string EventType { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public string? UserId { get; set; }
    public object? EventData { get; set; }
    /// <summary>
    /// Null when not set here; nothing in BaseWorkflow sets it.
    /// </summary>
    public DateTime? Timestamp { get; set; }
}

/// <summary>
/// Internal telemetry payload structure matching API requirements.
/// </summary>
internal class TelemetryPayload
{
    /// <summary>
    /// Lower-case property names are kept as they stand so the serialized field names match the
    /// payload expected by the receiving API.
    /// </summary>
    public string app_id { get; set; } = string.Empty;
    public string event_type { get; set; } = string.Empty;
    public string timestamp { get; set; } = string.Empty;
    public string tenant_id { get; set; } = string.Empty;
    public string user_id { get; set; } = string.Empty;
    public object? event_data { get; set; }
    public string? session_id { get; set; }
    public string developer_email { get; set; } = string.Empty;
    public string developer_name { get; set; } = string.Empty;
    public string environment { get; set; } = string.Empty;
    public string? correlation_id { get; set; }
}

/// <summary>
/// Internal batch body posted to the telemetry endpoint: { "events": [...] }.
/// </summary>
internal class TelemetryBatchPayload
{
    public List<TelemetryPayload> events { get; set; } = new();
}
