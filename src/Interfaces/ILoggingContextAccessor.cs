using Ease.Framework.Core.Models;

namespace Ease.Framework.Core.Interfaces;

/// <summary>
/// Provides access to the logging context of the current request or async flow
/// </summary>
public interface ILoggingContextAccessor
{
    /// <summary>
    /// Gets the current logging context, or null when none is set
    /// </summary>
    LoggingContext? GetContext();

    /// <summary>
    /// Sets the logging context for the current async flow
    /// </summary>
    void SetContext(LoggingContext context);

    /// <summary>
    /// Clears the logging context of the current async flow
    /// </summary>
    void ClearContext();
}
