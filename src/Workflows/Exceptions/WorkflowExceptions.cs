using System;
using System.Collections.Generic;

namespace Ease.Framework.Core.Workflows.Exceptions;

/// <summary>
/// Raised when workflows are not configured because no Temporal server is set.
/// </summary>
public class WorkflowNotConfiguredException : WorkflowException
{
    /// <summary>
    /// The temporal_url entry is stored even when null, so Details may hold a null value under that
    /// key.
    /// </summary>
    public WorkflowNotConfiguredException(string? temporalUrl = null)
        : base(
            "Workflows require Temporal server.\n\nTo fix:\n1. Get TEMPORAL_URL from your EASE administrator\n2. Add to your configuration:\n   \"Temporal\": { \"Url\": \"http://ease-temporal:4200\" }\n\nOr set environment variable:\n   TEMPORAL_URL=http://ease-temporal:4200\n\nDocumentation: https://ease.example.com/docs/workflows/quickstart",
            new Dictionary<string, object>
            {
                ["temporal_url"] = temporalUrl!
            })
    {
    }
}

/// <summary>
/// Raised when the connection to the Temporal server fails.
/// </summary>
public class WorkflowConnectionException : WorkflowException
{
    /// <summary>
    /// The exception that caused the connection failure, if any.
    /// </summary>
    public Exception? OriginalException { get; }

    /// <summary>
    /// When no original exception is given, null is passed as the inner exception and the
    /// original_error entry is null.
    /// </summary>
    public WorkflowConnectionException(string temporalUrl, Exception? originalException = null)
        : base(
            $"Cannot connect to Temporal at {temporalUrl}\n\nPossible causes:\n1. EASE Platform Temporal server is not running\n2. Network connectivity issue\n3. Incorrect TEMPORAL_URL\n\nContact your EASE administrator if the problem persists.",
            originalException!,
            new Dictionary<string, object>
            {
                ["temporal_url"] = temporalUrl,
                ["original_error"] = originalException?.Message!
            })
    {
        // Holds the same exception as InnerException, exposed under its own name.
        OriginalException = originalException;
    }
}

/// <summary>
/// Raised when a workflow with the specified ID does not exist.
/// </summary>
public class WorkflowNotFoundException : WorkflowException
{
    /// <summary>
    /// The operation text is inserted as "Unable to {operation} workflow", so it should be a verb
    /// such as "access" or "cancel".
    /// </summary>
    public WorkflowNotFoundException(string workflowId, string operation = "access")
        : base(
            $"Workflow not found: {workflowId}\n\nUnable to {operation} workflow. The workflow may have:\n1. Never been started\n2. Already completed or been terminated\n3. An incorrect workflow_id\n\nCheck the workflow_id and try again.",
            new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["operation"] = operation
            })
    {
    }
}

/// <summary>
/// Raised when a client-side workflow operation times out.
/// The workflow itself may still be running.
/// </summary>
public class WorkflowTimeoutException : WorkflowException
{
    /// <summary>
    /// timeoutSeconds is a double so fractional timeouts, for example 2.5, show unchanged in the
    /// message and the details.
    /// </summary>
    public WorkflowTimeoutException(string workflowId, string operation, double timeoutSeconds)
        : base(
            $"Workflow operation timed out: {operation}\n\nWorkflow ID: {workflowId}\nTimeout: {timeoutSeconds} seconds\n\nThe workflow may still be running. Check the Temporal UI for status.",
            new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["operation"] = operation,
                ["timeout_seconds"] = timeoutSeconds
            })
    {
    }
}

/// <summary>
/// Raised when a workflow type is not registered in the workflow registry.
/// </summary>
public class WorkflowRegistryException : WorkflowException
{
    /// <summary>
    /// The registered names are listed in the message and stored in Details as a list.
    /// </summary>
    public WorkflowRegistryException(string workflowType, IEnumerable<string> registeredNames)
        : this(workflowType, registeredNames.ToList())
    {
    }

    private WorkflowRegistryException(string workflowType, List<string> registeredNames)
        : base(
            $"Workflow not registered: {workflowType}\n\nRegistered workflows: {(registeredNames.Count > 0 ? string.Join(", ", registeredNames) : "(none)")}\n\nTo fix:\n1. Mark the workflow class with [EaseWorkflow(\"{workflowType}\")]\n2. Pass its assembly to AddEaseWorkflows(...) or call WorkflowRegistry.Register(...)\n3. Check the workflow type name for typos",
            new Dictionary<string, object>
            {
                ["workflow_type"] = workflowType,
                ["registered_names"] = registeredNames
            })
    {
    }
}

/// <summary>
/// Raised when a signal cannot be delivered to a workflow.
/// </summary>
public class WorkflowSignalException : WorkflowException
{
    public WorkflowSignalException(string workflowId, string signalName, string reason)
        : base(
            $"Failed to send signal '{signalName}' to workflow {workflowId}\n\nReason: {reason}\n\nCheck that the workflow is running and that the signal name matches a [WorkflowSignal] handler.",
            new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["signal_name"] = signalName,
                ["reason"] = reason
            })
    {
    }
}
