/*
 * Serves HTTP endpoints under approvals that drive approval workflows through the injected
 * WorkflowClient. Start validates the posted input and starts a run, and the returned workflow id
 * is the id route value that the signal, status, result and cancel endpoints take. Start, the two
 * signals and List pass the request's tenant. Status, Result and Cancel address a run by id alone.
 * The request values (tenant, user, correlation id) and the response helpers are inherited from
 * BaseController.
 */
using Ease.Framework.Core.Base;
using Ease.Framework.Core.Exceptions;
using Ease.Framework.Core.Interfaces;
using Ease.Framework.Core.Services;
using Ease.Framework.Core.Workflows.Client;
using Microsoft.AspNetCore.Mvc;

namespace Ease.Example;

/// <summary>
/// Approvals run by the ApprovalWorkflow on the workflow server.
/// </summary>
[Route("approvals")]
public class ApprovalsController : BaseController
{
    private readonly WorkflowClient _workflows;

    public ApprovalsController(WorkflowClient workflows, ILoggingContextAccessor contextAccessor, ILogger<ApprovalsController> logger, ITelemetryService telemetryService)
        : base(contextAccessor, logger, telemetryService)
    {
        _workflows = workflows;
    }

    /// <summary>
    /// When the request has no tenant, TenantId is null and the calls use default as the tenant
    /// key.
    /// </summary>
    private string Tenant => TenantId ?? "default";

    [HttpPost]
    public async Task<IActionResult> Start([FromBody] Dictionary<string, object?> input)
    {
        // Only the presence of item_id is checked, so a null value passes. A missing key throws
        // ValidationException, which the framework tests show becoming a 400 VALIDATION_ERROR
        // envelope.
        if (!input.ContainsKey("item_id"))
            throw new ValidationException("item_id is required");

        var workflowId = await _workflows.StartWorkflowAsync("approval", Tenant, input, correlationId: CorrelationId, userId: UserId);
        LogInfo("Started approval {WorkflowId}", workflowId);
        return Created(new { workflowId }, $"/approvals/{workflowId}");
    }

    [HttpPost("{id}/approve")]
    public async Task<IActionResult> Approve(string id, [FromBody] Dictionary<string, object?> decision)
    {
        // Approve and Reject differ only in the signal name. The posted decision dictionary is
        // sent as the signal's payload.
        await _workflows.SignalWorkflowAsync(id, "Approve", decision, Tenant, UserId);
        return Success("Approval sent");
    }

    [HttpPost("{id}/reject")]
    public async Task<IActionResult> Reject(string id, [FromBody] Dictionary<string, object?> decision)
    {
        await _workflows.SignalWorkflowAsync(id, "Reject", decision, Tenant, UserId);
        return Success("Rejection sent");
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Status(string id) => Success(await _workflows.QueryWorkflowAsync(id, "GetStatus"));

    [HttpGet("{id}/result")]
    public async Task<IActionResult> Result(string id) => Success(await _workflows.WaitForResultAsync(id, TimeSpan.FromSeconds(30)));

    [HttpGet]
    public async Task<IActionResult> List(int page = 1, int pageSize = 20)
    {
        // Every approval run of the tenant is fetched and then paged in memory, so the total is
        // exact. For example, page 3 with pageSize 20 skips 40 and takes up to 20. Page 0 gives a
        // negative skip, which Skip treats as zero.
        var all = await _workflows.ListWorkflowsAsync(Tenant, "approval", limit: int.MaxValue);
        return Paged(all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), page, pageSize, all.Count);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Cancel(string id)
    {
        await _workflows.CancelWorkflowAsync(id, "Cancelled through the API");
        return NoContent();
    }
}
