/*
 * Drives workflows in process through WorkflowTestHarness, whose virtual clock lets timers, sleeps
 * and retry backoff pass without real waiting. ActivityTestWorkflow picks its activity from the
 * input, so one workflow can cover direct calls, retries with backoff, timeouts, unknown names,
 * mocks, sleeps and signals with nullable parameters. Each test gets a new harness.
 * InitializeAsync registers both workflows and points the workflow's static Clock at the harness's
 * VirtualTime, so attempt timestamps record virtual time. Helpers wait until a run is ready, read
 * queries as dictionaries, and advance time in steps until a run stops Running.
 */
using System.Diagnostics;
using Ease.Framework.Core.Workflows.Attributes;
using Ease.Framework.Core.Workflows.Base;
using Ease.Framework.Core.Workflows.Examples;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Testing;

namespace Ease.Framework.Core.Tests;

/// <summary>
/// A workflow of the tests' own whose input names the activity to run.
/// </summary>
[EaseWorkflow("activity-test")]
public class ActivityTestWorkflow : BaseWorkflow
{
    /// <summary>
    /// This is static so the test class can replace it; once InitializeAsync points it at
    /// VirtualTime, recorded attempt times follow skipped time.
    /// </summary>
    public static Func<DateTime> Clock = () => DateTime.UtcNow;
    /// <summary>
    /// This is static because the test reads Broken's attempts from outside and has no reference to
    /// the workflow instance; it outlives each test, so InitializeAsync clears it.
    /// </summary>
    public static readonly List<DateTime> BrokenAttempts = new();
    /// <summary>
    /// Only Flaky appends to this per-instance list, so an add run reports zero attempts and a
    /// Flaky run reports two.
    /// </summary>
    private readonly List<DateTime> Attempts = new();

    public override async Task<WorkflowResult> RunAsync(Dictionary<string, object> input, CancellationToken cancellationToken = default)
    {
        // The activity input value picks the path: sleep sleeps one hour of workflow time, and any
        // other value is run as an activity with arguments a = 2 and b = 3.
        var activity = (string)input["activity"];
        if (activity == "sleep")
        {
            await SleepAsync(hours: 1, cancellationToken: cancellationToken);
            return Success(new { Slept = true });
        }
        // The arguments are an anonymous object; Flaky takes only a, and the tests still expect it
        // to return 2 * 10 = 20.
        var result = await ExecuteActivityAsync<int>(activity, new { a = 2, b = 3 });
        return Success(new Dictionary<string, object?> { ["result"] = result, ["attempts"] = Attempts.Count });
    }

    /// <summary>
    /// This method is private and async, yet the tests run it as activity add and expect 2 + 3 = 5.
    /// </summary>
    [EaseActivity("add", RetryInitialIntervalSeconds = 0)]
    private async Task<int> Add(int a, int b)
    {
        await Task.Yield();
        return a + b;
    }

    /// <summary>
    /// No name is given here; the tests reach it as FLAKY and flaky. The first attempt throws and
    /// the second returns a * 10, and the zero interval lets the retry run without skipping time.
    /// </summary>
    [EaseActivity(RetryInitialIntervalSeconds = 0)]
    public int Flaky(int a)
    {
        Attempts.Add(Clock());
        return Attempts.Count == 1 ? throw new InvalidOperationException("first try fails") : a * 10;
    }

    /// <summary>
    /// Four attempts give three gaps: 10 s, then 10 × 3 = 30 capped at 20, then 20 again; the
    /// backoff test asserts these gaps.
    /// </summary>
    [EaseActivity(MaxRetryAttempts = 4, RetryInitialIntervalSeconds = 10, RetryBackoffCoefficient = 3, RetryMaximumIntervalSeconds = 20)]
    public int Broken()
    {
        BrokenAttempts.Add(Clock());
        throw new InvalidOperationException("always broken");
    }

    /// <summary>
    /// The returned task never completes, so only the 5-second start-to-close timeout ends it, and
    /// MaxRetryAttempts = 1 allows a single attempt.
    /// </summary>
    [EaseActivity(StartToCloseTimeoutSeconds = 5, MaxRetryAttempts = 1)]
    public Task<int> Hang() => new TaskCompletionSource<int>().Task;

    private int? _snoozeHours;

    /// <summary>
    /// The parameter is int?, so the test checks that a signal's hours value binds to a nullable
    /// parameter; the query below reads it back.
    /// </summary>
    [WorkflowSignal]
    public void Snooze(int? hours) => _snoozeHours = hours;

    [WorkflowQuery]
    public int? GetSnoozeHours() => _snoozeHours;
}

[Collection(RegistryCollection.Name)]
public class WorkflowHarnessTests : IAsyncLifetime
{
    private readonly WorkflowTestHarness _harness = new();

    public Task InitializeAsync()
    {
        _harness.RegisterWorkflow<ApprovalWorkflow>();
        _harness.RegisterWorkflow<ActivityTestWorkflow>();
        ActivityTestWorkflow.Clock = () => _harness.VirtualTime;
        // BrokenAttempts is static and would otherwise keep entries from an earlier test, which
        // would skew the gap count.
        ActivityTestWorkflow.BrokenAttempts.Clear();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _harness.DisposeAsync();

    private async Task<string> StartApprovalAsync(int timeoutDays = 7)
    {
        var id = await _harness.StartWorkflowAsync("approval", "acme", new Dictionary<string, object>
        {
            ["item_id"] = "PO-1", ["amount"] = 250, ["approvers"] = new List<string> { "bob" }, ["timeout_days"] = timeoutDays
        }, correlationId: "corr-wf");
        // Waits until the run has read its input and is waiting for the decision.
        while (await Query(id, "GetStatus") is var status && status["item_id"] == null) await Task.Delay(5);
        return id;
    }

    /// <summary>
    /// Casts the query result to a dictionary, so use it only for queries that return one.
    /// </summary>
    private async Task<Dictionary<string, object?>> Query(string id, string name) =>
        (Dictionary<string, object?>)(await _harness.QueryWorkflowAsync(id, name))!;

    private async Task<WorkflowResult> SkipUntilDoneAsync(string id, int stepSeconds = 5)
    {
        // Stops after 40 steps, so with the default 5 s step at most 200 s of virtual time pass;
        // WaitForWorkflowAsync then returns the result or throws the run's failure, as the failing
        // tests expect.
        for (var i = 0; i < 40 && (string)_harness.GetWorkflowStatus(id)["status"] == "Running"; i++)
            await _harness.SkipTimeAsync(seconds: stepSeconds);
        return await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Approval_is_approved_by_signal()
    {
        var id = await StartApprovalAsync();

        var waiting = await Query(id, "GetStatus");
        await _harness.SignalWorkflowAsync(id, "Approve", new { approvedBy = "bob", comments = "fine" });
        var result = await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));

        // The amount went in as the int 250 and is read back as the decimal 250m; the approvers
        // come back as the List<string> that was passed in.
        Assert.Equal(("pending", 250m, "acme"), (waiting["status"], waiting["amount"], waiting["tenant_slug"]));
        Assert.Equal(new[] { "bob" }, (List<string>)waiting["approvers"]!);
        Assert.True(result.Success);
        Assert.Equal(("approved", "bob", "fine"), (result.Data["status"], result.Data["approved_by"], result.Data["comments"]));
        Assert.Equal(("acme", "corr-wf"), (result.TenantSlug, result.CorrelationId));
        // This query is named in snake case, while GetStatus is PascalCase; both resolve.
        var audit = await Query(id, "get_audit_trail");
        Assert.Equal(("approved", "corr-wf"), (audit["status"], audit["correlation_id"]));
        Assert.Equal("approve", ((Dictionary<string, object?>)audit["action"]!)["type"]);
        // One start, one signal and one completion must each produce exactly one telemetry event.
        foreach (var eventType in new[] { "workflow.started", "workflow.signal_received", "workflow.completed" })
            Assert.Single(_harness.GetTelemetryEvents(eventType));
    }

    [Fact]
    public async Task Approval_is_rejected_with_a_reason()
    {
        var id = await StartApprovalAsync();

        // The signal name is the lower-case reject, and the test expects it to reach the
        // workflow's signal anyway.
        await _harness.SignalWorkflowAsync(id, "reject", new { rejectedBy = "carol", reason = "too dear" });
        var result = await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));

        Assert.False(result.Success);
        Assert.Equal(("rejected", "too dear", "carol"), (result.Data["status"], result.Data["reason"], result.Data["rejected_by"]));
        Assert.Equal("rejected", (await Query(id, "GetStatus"))["status"]);
    }

    [Fact]
    public async Task Approval_times_out_when_time_is_skipped()
    {
        var watch = Stopwatch.StartNew();
        var id = await StartApprovalAsync(timeoutDays: 1);

        // One day and one second passes the one-day approval deadline; the stopwatch check below
        // shows this took under a second of real time.
        await _harness.SkipTimeAsync(days: 1, seconds: 1);
        var result = await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));

        Assert.Equal("timeout", result.Data["status"]);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1), $"took {watch.Elapsed}");
        Assert.True(_harness.VirtualTime > DateTime.UtcNow.AddHours(23));
    }

    [Fact]
    public async Task Signals_to_finished_or_unknown_workflows_and_unregistered_types_throw()
    {
        var id = await StartApprovalAsync();
        await _harness.SignalWorkflowAsync(id, "Approve", new { approvedBy = "bob" });
        await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));

        // A finished run no longer accepts signals and is reported as not found, the same as an id
        // that never existed.
        await Assert.ThrowsAsync<WorkflowNotFoundException>(() => _harness.SignalWorkflowAsync(id, "Approve", new { approvedBy = "bob" }));
        await Assert.ThrowsAsync<WorkflowNotFoundException>(() => _harness.SignalWorkflowAsync("nope", "Approve", new { approvedBy = "bob" }));
        var ex = await Assert.ThrowsAsync<WorkflowRegistryException>(() => _harness.StartWorkflowAsync("invoice", "acme", new()));
        // The registry error names the registered types, so approval appears in a message about
        // invoice.
        Assert.Contains("approval", ex.Message);
    }

    [Theory]
    [InlineData("add", 5, 0)]
    [InlineData("FLAKY", 20, 2)]
    public async Task Activities_run_their_method_and_retry_a_failed_attempt(string activity, int expected, int attempts)
    {
        var id = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = activity });

        var result = await _harness.WaitForWorkflowAsync(id, TimeSpan.FromSeconds(5));

        Assert.Equal((expected, attempts), (result.Data["result"], result.Data["attempts"]));
        Assert.Single(_harness.GetTelemetryEvents("workflow.activity_executed"));
    }

    [Fact]
    public async Task An_activity_that_always_fails_is_retried_with_backoff_then_fails_the_workflow()
    {
        var id = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = "Broken" });

        // Backoff needs virtual time to pass, so SkipUntilDoneAsync advances it, and the run's
        // final failure comes out as the exception.
        var ex = await Assert.ThrowsAsync<Exception>(() => SkipUntilDoneAsync(id));

        Assert.Contains("always broken", ex.Message);
        var attempts = ActivityTestWorkflow.BrokenAttempts;
        var gaps = attempts.Zip(attempts.Skip(1), (a, b) => (b - a).TotalSeconds).ToList();
        Assert.Equal(3, gaps.Count);
        // Each gap may be up to 5 s late because SkipUntilDoneAsync moves time in 5 s steps.
        foreach (var (gap, expected) in gaps.Zip(new[] { 10.0, 20.0, 20.0 }))
            Assert.InRange(gap, expected, expected + 5);
        // All four attempts fail, but only one activity_failed event is expected, and it names the
        // method Broken.
        var failed = (Dictionary<string, object?>)Assert.Single(_harness.GetTelemetryEvents("workflow.activity_failed")).EventData!;
        Assert.Equal("Broken", failed["activity_name"]);
    }

    [Theory]
    [InlineData("missing", "Activity not found: missing")]
    [InlineData("Hang", "timed out")]
    public async Task Unknown_and_overdue_activities_fail_the_workflow(string activity, string message)
    {
        var id = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = activity });

        var ex = await Assert.ThrowsAsync<Exception>(() => SkipUntilDoneAsync(id));

        Assert.Contains(message, ex.Message);
        Assert.Single(_harness.GetTelemetryEvents("workflow.activity_failed"));
    }

    [Fact]
    public async Task Mocked_activities_replace_the_method()
    {
        // The mock names are lower case; add now yields 42 instead of 5, and flaky fails with the
        // given exception.
        _harness.MockActivity("add", 42);
        _harness.MockActivityToFail("flaky", new InvalidOperationException("mocked outage"));
        var mocked = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = "add" });
        var failing = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = "flaky" });

        var result = await _harness.WaitForWorkflowAsync(mocked, TimeSpan.FromSeconds(5));
        var ex = await Assert.ThrowsAsync<Exception>(() => _harness.WaitForWorkflowAsync(failing, TimeSpan.FromSeconds(5)));

        Assert.Equal(42, result.Data["result"]);
        Assert.Contains("mocked outage", ex.Message);
    }

    [Fact]
    public async Task Sleep_ends_when_time_is_skipped_and_signals_reach_nullable_parameters()
    {
        var id = await _harness.StartWorkflowAsync("activity-test", "acme", new() { ["activity"] = "sleep" });

        // The signal arrives while the run sleeps; steps of 600 s cover the one-hour sleep in six
        // steps.
        await _harness.SignalWorkflowAsync(id, "Snooze", new { hours = 2 });
        var result = await SkipUntilDoneAsync(id, stepSeconds: 600);

        Assert.Equal(true, result.Data["Slept"]);
        // The query returns the boxed int 2, which shows the value reached the int? parameter.
        Assert.Equal(2, await _harness.QueryWorkflowAsync(id, "GetSnoozeHours"));
        Assert.True(_harness.VirtualTime > DateTime.UtcNow.AddMinutes(59));
    }
}
