// Stand-in for the EASE platform, which cannot be had here: a small local program that plays the
// platform's telemetry API (it prints each event it receives) and its workflow server and worker
// (it runs the registered workflows in memory through the library's WorkflowTestHarness). Not part
// of the library. Workflows are discovered from the library's assembly and from any assembly paths
// (*.dll) given on the command line.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Ease.Framework.Core.Workflows.Base;
using Ease.Framework.Core.Workflows.Client;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Registry;
using Ease.Framework.Core.Workflows.Testing;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

WorkflowRegistry.DiscoverWorkflows(typeof(WorkflowTestHarness).Assembly);
foreach (var path in args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
{
    WorkflowRegistry.DiscoverWorkflows(Assembly.LoadFrom(Path.GetFullPath(path)));
}

app.MapPost("/api/telemetry", ReceiveTelemetry);
app.MapPost("/telemetry", ReceiveTelemetry);

// Workflow server: one in-memory worker per namespace.
var namespaces = new ConcurrentDictionary<string, WorkflowNamespace>();
WorkflowNamespace Space(string ns) => namespaces.GetOrAdd(ns, _ => new WorkflowNamespace());
var workflows = app.MapGroup("/api/namespaces/{ns}/workflows");

app.MapGet("/api/health", () => Results.Ok(new { status = "up" }));

workflows.MapPost("", async (string ns, JsonElement body) =>
{
    var space = Space(ns);
    var workflowId = body.GetProperty("workflow_id").GetString()!;
    var run = space.Runs[workflowId] = new CancellationTokenSource();
    try
    {
        await space.Harness.StartWorkflowAsync(body.GetProperty("workflow_type").GetString()!, body.GetProperty("tenant_slug").GetString()!,
            (Dictionary<string, object>)Plain(body.GetProperty("input"))!, workflowId, body.GetProperty("correlation_id").GetString(), run.Token);
    }
    catch (WorkflowRegistryException ex)
    {
        space.Runs.TryRemove(workflowId, out _);
        return Results.BadRequest(ex.Message);
    }
    Console.WriteLine($"workflow {ns} started {workflowId} on {body.GetProperty("task_queue").GetString()}");
    return Results.Ok(new { workflow_id = workflowId });
});

workflows.MapPost("{id}/signals/{signal}", async (string ns, string id, string signal, JsonElement body) =>
{
    try
    {
        await Space(ns).Harness.SignalWorkflowAsync(id, signal, (Dictionary<string, object>)Plain(body)!);
        return Results.Ok();
    }
    catch (WorkflowNotFoundException ex)
    {
        return Results.NotFound(ex.Message);
    }
});

workflows.MapGet("{id}/queries/{query}", async (string ns, string id, string query) =>
{
    try
    {
        return Results.Ok(await Space(ns).Harness.QueryWorkflowAsync(id, query));
    }
    catch (WorkflowNotFoundException ex)
    {
        return Results.NotFound(ex.Message);
    }
});

workflows.MapPost("{id}/cancel", (string ns, string id) =>
{
    var space = Space(ns);
    if (!space.Runs.TryGetValue(id, out var run)) return Results.NotFound($"Workflow not found: {id}");
    space.Cancelled[id] = true;
    run.Cancel();
    return Results.Ok();
});

workflows.MapGet("{id}/result", async (string ns, string id, CancellationToken aborted) =>
{
    var space = Space(ns);
    if (!space.Runs.ContainsKey(id)) return Results.NotFound($"Workflow not found: {id}");
    try
    {
        return Results.Ok(await space.Harness.WaitForWorkflowAsync(id, TimeSpan.MaxValue, aborted));
    }
    catch (Exception ex) when (!aborted.IsCancellationRequested)
    {
        var canceled = space.Cancelled.ContainsKey(id);
        return Results.Ok(new WorkflowResult
        {
            Success = false,
            WorkflowId = id,
            Error = new WorkflowError { Code = canceled ? "CANCELED" : "FAILED", Message = canceled ? "Workflow was cancelled" : ex.Message }
        });
    }
});

workflows.MapGet("{id}", (string ns, string id) =>
    Space(ns).Runs.ContainsKey(id) ? Results.Ok(Space(ns).Describe(id)) : Results.NotFound($"Workflow not found: {id}"));

workflows.MapGet("", (string ns, string? tenant, string? type, string? status, int? limit) =>
{
    var space = Space(ns);
    return Results.Ok(space.Runs.Keys
        .Select(id => (Info: space.Describe(id), Tenant: space.Harness.GetWorkflowStatus(id)["tenant_slug"] as string))
        .Where(w => string.IsNullOrEmpty(tenant) || w.Tenant == tenant)
        .Where(w => string.IsNullOrEmpty(type) || w.Info.WorkflowType == type)
        .Where(w => string.IsNullOrEmpty(status) || string.Equals(w.Info.Status, status, StringComparison.OrdinalIgnoreCase))
        .Select(w => w.Info)
        .OrderBy(w => w.StartTime)
        .Take(limit ?? 100));
});

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:4200");

static IResult ReceiveTelemetry(JsonElement body)
{
    foreach (var e in body.GetProperty("events").EnumerateArray())
    {
        string? Field(string name) => e.TryGetProperty(name, out var value) ? value.ToString() : null;
        Console.WriteLine($"telemetry {Field("event_type")} app={Field("app_id")} tenant={Field("tenant_id")} " +
                          $"user={Field("user_id")} correlation={Field("correlation_id")} data={Field("event_data")}");
    }
    return Results.Ok();
}

// JSON values reach the workflows as plain .NET values: strings, numbers, booleans, lists and dictionaries.
static object? Plain(JsonElement value) => value.ValueKind switch
{
    JsonValueKind.Object => value.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value)),
    JsonValueKind.Array => value.EnumerateArray().Select(Plain).ToList(),
    JsonValueKind.String => value.GetString(),
    JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDouble(),
    JsonValueKind.True => true,
    JsonValueKind.False => false,
    _ => null
};

class WorkflowNamespace
{
    public WorkflowTestHarness Harness { get; } = new(autoClearRegistry: false);
    public ConcurrentDictionary<string, CancellationTokenSource> Runs { get; } = new();
    public ConcurrentDictionary<string, bool> Cancelled { get; } = new();

    public WorkflowStatusInfo Describe(string id)
    {
        var status = Harness.GetWorkflowStatus(id);
        var state = (string)status["status"];
        return new WorkflowStatusInfo
        {
            WorkflowId = id,
            WorkflowType = (string)status["workflow_type"],
            Status = Cancelled.ContainsKey(id) && state != "Completed" ? "CANCELED" : state.ToUpperInvariant(),
            StartTime = DateTime.Parse((string)status["start_time"]).ToUniversalTime(),
            CloseTime = status["end_time"] is string end ? DateTime.Parse(end).ToUniversalTime() : null
        };
    }
}
