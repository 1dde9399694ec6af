using Ease.Framework.Core.Workflows.Attributes;
using Ease.Framework.Core.Workflows.Base;
using Microsoft.Extensions.Logging;

namespace Ease.Framework.Core.Workflows.Examples;

/// <summary>
/// Generic approval workflow with audit trail.
/// Pattern: request approval → wait for decision (approve/reject/timeout) → complete.
/// State is maintained entirely in the workflow, not in a database.
/// Signals (Approve, Reject) modify workflow state; queries (GetStatus, GetAuditTrail) report it.
/// </summary>
[EaseWorkflow("approval", Description = "Generic approval workflow supporting approve/reject signals with timeout")]
public class ApprovalWorkflow : BaseWorkflow
{
    // Workflow state - always has defaults
    private bool _approved;
    /// <summary>
    /// Both flags can end up true if both signals arrive; RunAsync checks approval first, so
    /// approval wins.
    /// </summary>
    private bool _rejected;
    private string? _approvedBy;
    private string? _rejectedBy;
    private string? _comments;
    private DateTime? _actionTimestamp;
    /// <summary>
    /// Stays "pending" until RunAsync returns, even after a signal has set a flag.
    /// </summary>
    private string _status = "pending";
    private string? _itemId;
    private string? _itemType;
    private decimal? _amount;
    private string? _requester;
    /// <summary>
    /// Starts empty so queries never return null when no approvers are supplied.
    /// </summary>
    private List<string> _approvers = new List<string>();

    /// <summary>
    /// Main workflow logic.
    /// </summary>
    /// <param name="input">
    /// Contains 'item_id', 'item_type', optional 'amount', 'requester', 'approvers', 'timeout_days',
    /// and optional '_ease_context' with tenant/correlation info.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result with approval status, actor and processing time.</returns>
    public override async Task<WorkflowResult> RunAsync(Dictionary<string, object> input, CancellationToken cancellationToken = default)
    {
        // Extract EASE context from input (tenant/correlation/user/app)
        ExtractContext(input);

        // Extract workflow input
        _itemId = input.GetValueOrDefault("item_id")?.ToString();
        // A missing item type defaults to "item" so log messages and results always have a label.
        _itemType = input.GetValueOrDefault("item_type")?.ToString() ?? "item";
        if (input.TryGetValue("amount", out var amount) && amount != null)
        {
            // Convert.ToDecimal throws on a value that is not numeric, which fails the run before
            // the wait begins.
            _amount = Convert.ToDecimal(amount);
        }
        _requester = input.GetValueOrDefault("requester")?.ToString();
        // Only an IEnumerable<object> is accepted; any other shape leaves the list empty, and null
        // entries are dropped.
        if (input.TryGetValue("approvers", out var approvers) && approvers is IEnumerable<object> approverList)
        {
            _approvers = approverList
                .Select(a => a?.ToString()!)
                .Where(a => a != null)
                .ToList();
        }
        // Defaults to 7 days; a supplied value goes through Convert.ToInt32, so "3" becomes 3
        // days.
        int timeoutDays = 7;
        if (input.TryGetValue("timeout_days", out var timeout) && timeout != null)
        {
            timeoutDays = Convert.ToInt32(timeout);
        }

        // Log start with correlation
        Logger?.LogInformation(
            "Approval workflow started for {ItemType} {ItemId} (tenant: {TenantSlug})",
            _itemType, _itemId, TenantSlug);

        // Wait for approval signal with timeout
        await WaitForSignalAsync("approval_action", timeoutDays: timeoutDays);

        // Determine outcome and return
        if (_approved)
        {
            // When neither flag is set after the wait returns, the run is treated as a timeout
            // further down.
            _status = "approved";
            Logger?.LogInformation("Item {ItemId} approved by {ApprovedBy}", _itemId, _approvedBy);
            return Success(new Dictionary<string, object?>
            {
                ["status"] = "approved",
                ["item_id"] = _itemId,
                ["item_type"] = _itemType,
                ["amount"] = _amount,
                ["approved_by"] = _approvedBy,
                ["comments"] = _comments,
                ["processed_at"] = _actionTimestamp?.ToString("O")
            });
        }

        // Rejection is only checked when approval is absent; a null reason becomes "No reason
        // provided".
        if (_rejected)
        {
            _status = "rejected";
            Logger?.LogInformation("Item {ItemId} rejected by {RejectedBy}", _itemId, _rejectedBy);
            return Rejected(new Dictionary<string, object?>
            {
                ["status"] = "rejected",
                ["item_id"] = _itemId,
                ["item_type"] = _itemType,
                ["reason"] = _comments ?? "No reason provided",
                ["rejected_by"] = _rejectedBy,
                ["processed_at"] = _actionTimestamp?.ToString("O")
            });
        }

        // Timeout occurred
        _status = "timeout";
        // Timeouts are returned as Rejected rather than failures, and the status "timeout" tells
        // them apart from a real rejection.
        Logger?.LogWarning(
            "Approval timeout for {ItemType} {ItemId} after {TimeoutDays} days",
            _itemType, _itemId, timeoutDays);
        return Rejected(new Dictionary<string, object?>
        {
            ["status"] = "timeout",
            ["item_id"] = _itemId,
            ["item_type"] = _itemType,
            ["reason"] = $"Approval timeout after {timeoutDays} days",
            ["timeout_days"] = timeoutDays
        });
    }

    /// <summary>
    /// Signal to approve the item.
    /// </summary>
    /// <param name="approvedBy">Email or ID of approver.</param>
    /// <param name="comments">Optional approval comments.</param>
    [WorkflowSignal]
    public void Approve(string approvedBy, string? comments = null)
    {
        // State is set before ReceiveSignal so the flags are visible when the waiting RunAsync
        // resumes.
        _approved = true;
        _approvedBy = approvedBy;
        _comments = comments;
        // The timestamp uses wall-clock UTC at signal handling time and is reported in round-trip
        // "O" format.
        _actionTimestamp = DateTime.UtcNow;

        ReceiveSignal("approval_action", new Dictionary<string, object?>
        {
            ["action"] = "approve",
            ["approved_by"] = approvedBy,
            ["comments"] = comments
        });
    }

    /// <summary>
    /// Signal to reject the item.
    /// </summary>
    /// <param name="rejectedBy">Email or ID of person rejecting.</param>
    /// <param name="reason">Rejection reason.</param>
    [WorkflowSignal]
    public void Reject(string rejectedBy, string? reason = null)
    {
        // Approval decides the outcome, so a Reject after it leaves the approval record intact.
        if (_approved) return;
        _rejected = true;
        _rejectedBy = rejectedBy;
        _comments = reason;
        _actionTimestamp = DateTime.UtcNow;

        ReceiveSignal("approval_action", new Dictionary<string, object?>
        {
            ["action"] = "reject",
            ["rejected_by"] = rejectedBy,
            ["reason"] = reason
        });
    }

    /// <summary>
    /// Query the current approval status.
    /// </summary>
    /// <returns>Current workflow state including context metadata.</returns>
    [WorkflowQuery]
    public Dictionary<string, object?> GetStatus()
    {
        // action_by prefers the approver, so it is the approver when both signals were received.
        return new Dictionary<string, object?>
        {
            ["status"] = _status,
            ["item_id"] = _itemId,
            ["item_type"] = _itemType,
            ["amount"] = _amount,
            ["requester"] = _requester,
            ["approvers"] = _approvers,
            ["approved"] = _approved,
            ["rejected"] = _rejected,
            ["action_by"] = _approvedBy ?? _rejectedBy,
            ["comments"] = _comments,
            ["action_timestamp"] = _actionTimestamp?.ToString("O"),
            ["tenant_slug"] = Context?.TenantSlug
        };
    }

    /// <summary>
    /// Query the audit trail for this approval workflow.
    /// </summary>
    /// <returns>Complete approval history including context metadata.</returns>
    [WorkflowQuery("get_audit_trail")]
    public Dictionary<string, object?> GetAuditTrail()
    {
        // Reads state only; the action type is null while no decision has been received.
        return new Dictionary<string, object?>
        {
            ["workflow_id"] = WorkflowId,
            ["item_id"] = _itemId,
            ["item_type"] = _itemType,
            ["tenant_slug"] = Context?.TenantSlug,
            ["correlation_id"] = Context?.CorrelationId,
            ["requester"] = _requester,
            ["approvers"] = _approvers,
            ["status"] = _status,
            ["action"] = new Dictionary<string, object?>
            {
                ["type"] = _approved ? "approve" : _rejected ? "reject" : null,
                ["by"] = _approvedBy ?? _rejectedBy,
                ["timestamp"] = _actionTimestamp?.ToString("O"),
                ["comments"] = _comments
            }
        };
    }
}
