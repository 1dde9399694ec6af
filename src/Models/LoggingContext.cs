namespace Ease.Framework.Core.Models;

/// <summary>
/// Represents the context for logging operations including app, tenant, user, and session information
/// </summary>
public class LoggingContext
{
    public string? AppId { get; set; }
    public string? TenantId { get; set; }
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public string? SessionId { get; set; }
    public string? CorrelationId { get; set; }
    public DateTime Timestamp { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? RequestPath { get; set; }
    public string? HttpMethod { get; set; }

    /// <summary>
    /// Creates a new logging context with current timestamp
    /// </summary>
    public LoggingContext()
    {
        Timestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Converts context to dictionary for structured logging
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        // These keys use snake_case to match the telemetry payload field names.
        return new Dictionary<string, object?>
        {
            ["app_id"] = AppId,
            ["tenant_id"] = TenantId,
            ["user_id"] = UserId,
            ["user_email"] = UserEmail,
            ["session_id"] = SessionId,
            ["correlation_id"] = CorrelationId,
            ["timestamp"] = Timestamp.ToString("o"),
            ["ip_address"] = IpAddress,
            ["user_agent"] = UserAgent,
            ["request_path"] = RequestPath,
            ["http_method"] = HttpMethod
        };
    }

    /// <summary>
    /// Returns a string representation for logging
    /// </summary>
    public override string ToString()
    {
        return $"[AppId:{AppId}|TenantId:{TenantId}|UserId:{UserId}|UserEmail:{UserEmail}|SessionId:{SessionId}|CorrelationId:{CorrelationId}]";
    }

    /// <summary>
    /// Creates a child context with a new correlation ID for distributed tracing
    /// </summary>
    public LoggingContext CreateChildContext()
    {
        // The child keeps every ambient field and receives a new Timestamp from the constructor.
        return new LoggingContext
        {
            AppId = AppId,
            TenantId = TenantId,
            UserId = UserId,
            UserEmail = UserEmail,
            SessionId = SessionId,
            CorrelationId = $"{CorrelationId}-{Guid.NewGuid().ToString("N").Substring(0, 8)}", // Append child ID
            IpAddress = IpAddress,
            UserAgent = UserAgent,
            RequestPath = RequestPath,
            HttpMethod = HttpMethod
        };
    }
}
