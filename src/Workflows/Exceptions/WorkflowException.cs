using System;
using System.Collections.Generic;

namespace Ease.Framework.Core.Workflows.Exceptions;

/// <summary>
/// Base exception for EASE workflow operations.
/// </summary>
/// <remarks>
/// All workflow-related exceptions extend this class to enable centralized error handling
/// and consistent error reporting across the SDK.
/// </remarks>
public class WorkflowException : Exception
{
    /// <summary>
    /// Additional context details about the failed operation.
    /// </summary>
    public Dictionary<string, object> Details { get; }

    /// <summary>
    /// Creates a new workflow exception with message and optional details.
    /// </summary>
    /// <param name="message">Description of the error.</param>
    /// <param name="details">Additional context (may be empty but never null).</param>
    public WorkflowException(string message, Dictionary<string, object>? details = null)
        : base(message)
    {
        // Details is never null, so handlers can read or add entries without a null check.
        Details = details ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Creates a new workflow exception with message, inner exception, and optional details.
    /// </summary>
    /// <param name="message">Description of the error.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    /// <param name="details">Additional context (may be empty but never null).</param>
    public WorkflowException(string message, Exception innerException, Dictionary<string, object>? details = null)
        : base(message, innerException)
    {
        // Same guarantee as the other constructor: a missing dictionary becomes an empty one.
        Details = details ?? new Dictionary<string, object>();
    }
}
