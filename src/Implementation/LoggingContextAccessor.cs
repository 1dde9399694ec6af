/*
 * Holds one LoggingContext per asynchronous flow, so code awaited after SetContext sees the same
 * value without it being passed along.
 */
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Models;

namespace Ease.Framework.Core.Implementation;

/// <summary>
/// Thread-safe implementation of ILoggingContextAccessor using AsyncLocal
/// </summary>
public class LoggingContextAccessor : ILoggingContextAccessor
{
    /// <summary>
    /// Static, so all accessor instances share one slot.
    /// </summary>
    private static readonly AsyncLocal<LoggingContext?> _context = new();

    public LoggingContext? GetContext()
    {
        return _context.Value;
    }

    public void SetContext(LoggingContext context)
    {
        _context.Value = context;
    }

    public void ClearContext()
    {
        _context.Value = null;
    }
}
