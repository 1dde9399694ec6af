namespace Ease.Framework.Core.Services;

/// <summary>
/// Sends telemetry events to the centralized SaaS platform
/// </summary>
public interface ITelemetryService
{
    /// <summary>
    /// Sends a single telemetry event
    /// </summary>
    Task SendEventAsync(TelemetryEvent @event);

    /// <summary>
    /// Sends multiple events in a batch
    /// </summary>
    Task SendBatchAsync(IEnumerable<TelemetryEvent> events);

    /// <summary>
    /// Checks if telemetry is enabled
    /// </summary>
    bool IsEnabled();
}
