using System;

namespace Ease.Framework.Core.Configuration;

/// <summary>
/// Configuration options for EASE Platform services (v1.3.0)
///
/// Simplified configuration using Kong API Gateway as single point of access.
/// Supports both new BaseUrl-based configuration and legacy host:port configuration for backward compatibility.
/// </summary>
public class EasePlatformOptions
{
    public const string SectionName = "EasePlatform";

    /// <summary>
    /// NEW: Base URL for all EASE platform services routed through Kong API Gateway
    /// Example: https://api.platform.example/platform
    /// This replaces individual service host/port configurations
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// API Key for accessing EASE platform services
    /// Used for authentication with Kong API Gateway
    /// </summary>
    public string? ApiKey { get; set; }

    // ===== Legacy Configuration (Backward Compatibility) =====
    // These settings were used in EASE v1.2.x for direct Docker network access
    // Preserved here for backward compatibility with existing deployments

    public string? LogstashHost { get; set; }
    public int? LogstashPort { get; set; }

    public string? PrometheusHost { get; set; }
    public int? PrometheusPort { get; set; }

    public string? JaegerHost { get; set; }
    public int? JaegerPort { get; set; }

    public string? VaultUrl { get; set; }

    public string? RedisConnection { get; set; }

    // ===== Platform Endpoints =====

    /// <summary>
    /// Logging service endpoint path
    /// </summary>
    public string LogsEndpoint { get; set; } = "/logs";

    /// <summary>
    /// Metrics service endpoint path
    /// </summary>
    public string MetricsEndpoint { get; set; } = "/metrics";

    /// <summary>
    /// Tracing service endpoint path
    /// </summary>
    public string TracesEndpoint { get; set; } = "/traces";

    /// <summary>
    /// Vault service endpoint path
    /// </summary>
    public string VaultEndpoint { get; set; } = "/vault";

    /// <summary>
    /// Get the logging service URL
    /// </summary>
    public string GetLogsUrl()
    {
        // BaseUrl takes precedence; when it is set, the legacy host and port are ignored even if
        // they are present.
        if (!string.IsNullOrEmpty(BaseUrl))
            return $"{BaseUrl.TrimEnd('/')}{LogsEndpoint}";

        // The legacy form always uses plain http and the host and port as given, with no path.
        if (!string.IsNullOrEmpty(LogstashHost) && LogstashPort.HasValue)
            return $"http://{LogstashHost}:{LogstashPort}";

        // Each getter throws only when called, so a legacy setup that passes Validate can still
        // fail here for metrics, traces or vault settings.
        throw new InvalidOperationException(
            "EasePlatform configuration is incomplete. Either set BaseUrl (recommended) or LogstashHost/LogstashPort (legacy).");
    }

    /// <summary>
    /// Get the metrics service URL
    /// </summary>
    public string GetMetricsUrl()
    {
        if (!string.IsNullOrEmpty(BaseUrl))
            return $"{BaseUrl.TrimEnd('/')}{MetricsEndpoint}";

        if (!string.IsNullOrEmpty(PrometheusHost) && PrometheusPort.HasValue)
            return $"http://{PrometheusHost}:{PrometheusPort}";

        throw new InvalidOperationException(
            "EasePlatform configuration is incomplete. Either set BaseUrl (recommended) or PrometheusHost/PrometheusPort (legacy).");
    }

    /// <summary>
    /// Get the tracing service URL
    /// </summary>
    public string GetTracesUrl()
    {
        if (!string.IsNullOrEmpty(BaseUrl))
            return $"{BaseUrl.TrimEnd('/')}{TracesEndpoint}";

        if (!string.IsNullOrEmpty(JaegerHost) && JaegerPort.HasValue)
            return $"http://{JaegerHost}:{JaegerPort}";

        throw new InvalidOperationException(
            "EasePlatform configuration is incomplete. Either set BaseUrl (recommended) or JaegerHost/JaegerPort (legacy).");
    }

    /// <summary>
    /// Get the vault service URL
    /// </summary>
    public string GetVaultUrl()
    {
        if (!string.IsNullOrEmpty(BaseUrl))
            return $"{BaseUrl.TrimEnd('/')}{VaultEndpoint}";

        if (!string.IsNullOrEmpty(VaultUrl))
            return VaultUrl;

        throw new InvalidOperationException(
            "EasePlatform configuration is incomplete. Either set BaseUrl (recommended) or VaultUrl (legacy).");
    }

    /// <summary>
    /// Check if using Kong API Gateway (v1.3.0+) or legacy configuration
    /// </summary>
    public bool IsKongBased() => !string.IsNullOrEmpty(BaseUrl);

    /// <summary>
    /// Validate configuration
    /// </summary>
    public void Validate()
    {
        // Only the logging settings are required in legacy mode; metrics, tracing and vault are
        // not checked until their getters run.
        if (IsKongBased())
        {
            // This branch is reached only when IsKongBased is true, so this check cannot fail.
            if (string.IsNullOrEmpty(BaseUrl))
                throw new InvalidOperationException("BaseUrl is required for Kong-based configuration.");

            // Only absolute URIs pass, so a relative path such as "/platform" is rejected.
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out _))
                throw new InvalidOperationException($"BaseUrl '{BaseUrl}' is not a valid URL.");
        }
        else
        {
            if (string.IsNullOrEmpty(LogstashHost) || !LogstashPort.HasValue)
                throw new InvalidOperationException(
                    "Either configure BaseUrl (recommended) or both LogstashHost and LogstashPort (legacy).");
        }
    }
}
