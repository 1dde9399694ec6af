using Ease.Framework.Core.Services;
using Ease.Framework.Core.Workflows.Attributes;
using Ease.Framework.Core.Workflows.Base;
using Ease.Framework.Core.Workflows.Context;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Registry;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Ease.Framework.Core.Workflows.Testing;

/// <summary>
/// Test harness for end-to-end workflow testing without a Temporal server
/// Provides in-memory execution, signal simulation, query capabilities, and time manipulation
/// </summary>
/// <example>
/// <code>
/// await using var harness = new WorkflowTestHarness();
/// harness.RegisterWorkflow&lt;RideMatchingWorkflow&gt;();
/// harness.MockActivity("calculate_surge", 1.5);
/// 
/// var workflowId = await harness.StartWorkflowAsync("RideMatching", tenantSlug: "test-tenant", input);
/// await harness.SignalWorkflowAsync(workflowId, "ride_accepted", new { driver_id = "123" });
/// var result = await harness.WaitForWorkflowAsync(workflowId, timeout: TimeSpan.FromSeconds(5));
/// 
/// Assert.True(result.Success);
/// </code>
/// </example>
public class WorkflowTestHarness : IAsyncDisposable
{
    /// <summary>
    /// Keyed by workflow ID. A later start with the same explicit ID replaces the earlier entry,
    /// and the earlier run keeps going untracked.
    /// </summary>
    private readonly Dictionary<string, MockWorkflowExecution> _executions = new();
    /// <summary>
    /// Mocks are stored per activity name, and re-mocking a name replaces its earlier handler.
    /// Workflows started here run a mocked handler in place of the activity method.
    /// </summary>
    private readonly Dictionary<string, Func<object, Task<object>>> _activityMocks = new();
    private readonly Dictionary<string, Type> _registeredWorkflows = new();
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<WorkflowTestHarness> _logger;
    private readonly TimeSpan _defaultTimeout;
    private readonly bool _autoClearRegistry;
    private readonly MockTelemetryService _telemetryService;

    // Time manipulation for testing timeout scenarios: the clock of the workflows started here
    private readonly HarnessClock _clock = new();

    public WorkflowTestHarness(
        TimeSpan? defaultTimeout = null,
        bool autoClearRegistry = true,
        ILoggerFactory? loggerFactory = null)
    {
        _defaultTimeout = defaultTimeout ?? TimeSpan.FromMinutes(5);
        _autoClearRegistry = autoClearRegistry;
        _loggerFactory = loggerFactory ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<WorkflowTestHarness>();
        _telemetryService = new MockTelemetryService();

        // The registry is static and shared across the process, so clearing it here also drops
        // workflows that other harnesses or setup code registered.
        if (autoClearRegistry)
        {
            WorkflowRegistry.Clear();
        }

        _logger.LogDebug("WorkflowTestHarness initialized");
    }

    /// <summary>
    /// Registers a workflow for testing
    /// </summary>
    public void RegisterWorkflow<TWorkflow>()
        where TWorkflow : BaseWorkflow
    {
        RegisterWorkflow(typeof(TWorkflow));
    }

    /// <summary>
    /// Registers a workflow type for testing
    /// </summary>
    public void RegisterWorkflow(Type workflowType)
    {
        // Only an attribute declared on the type itself is read. An attribute on a base class is
        // ignored, so the class name is used.
        var attribute = workflowType.GetCustomAttribute<EaseWorkflowAttribute>(false);
        var name = attribute?.Name ?? workflowType.Name;

        // The local map only feeds the list of known names in error messages. The static registry
        // decides whether a start succeeds.
        _registeredWorkflows[name] = workflowType;
        WorkflowRegistry.Register(name, workflowType);

        _logger.LogDebug("Registered workflow for testing: {Name}", name);
    }

    /// <summary>
    /// Starts a workflow execution
    /// </summary>
    public async Task<string> StartWorkflowAsync(
        string workflowType,
        string tenantSlug,
        Dictionary<string, object> input,
        string? workflowId = null,
        string? correlationId = null,
        CancellationToken cancellationToken = default)
    {
        // Verify workflow is registered
        if (!WorkflowRegistry.IsRegistered(workflowType))
        {
            throw new WorkflowRegistryException(workflowType, _registeredWorkflows.Keys);
        }

        // The generated ID takes the form "tenant:type:guid", for example
        // "test-tenant:RideMatching:3f2a...". A fresh GUID makes each start unique.
        workflowId ??= $"{tenantSlug}:{workflowType}:{Guid.NewGuid()}";
        correlationId ??= Guid.NewGuid().ToString();

        var context = new EaseWorkflowContext(
            tenantSlug,
            correlationId,
            metadata: new Dictionary<string, object?> { ["source"] = "test-harness" }
        );

        // The input carries the context under "_ease_context". ExecuteWorkflowAsync strips that
        // key before RunAsync and passes the full map only to ExtractContext.
        var enrichedInput = WorkflowContextHelper.InjectContext(input, context);

        var workflowInstance = (BaseWorkflow)Activator.CreateInstance(
            WorkflowRegistry.Get(workflowType))!;

        // A separate GUID is passed as the run ID, so workflow ID and run ID never match.
        workflowInstance.Initialize(
            _loggerFactory,
            workflowId,
            Guid.NewGuid().ToString(),
            workflowType,
            _telemetryService
        );
        workflowInstance.TimeProvider = _clock;
        workflowInstance.ActivityMocks = _activityMocks;
        workflowInstance.RunCancellation = cancellationToken;

        var execution = new MockWorkflowExecution
        {
            WorkflowId = workflowId,
            WorkflowType = workflowType,
            TenantSlug = tenantSlug,
            CorrelationId = correlationId,
            Input = enrichedInput,
            WorkflowInstance = workflowInstance,
            Status = WorkflowExecutionStatus.Running
        };

        // The execution is stored before the run is scheduled, so signals, queries and waits can
        // find it at once.
        _executions[workflowId] = execution;

        _logger.LogDebug("Started test workflow: {WorkflowId}", workflowId);

        // Execute workflow asynchronously
        _ = Task.Run(async () => await ExecuteWorkflowAsync(execution, cancellationToken), cancellationToken);

        // A short real-time pause lets the background run begin before the caller signals or
        // queries. It gives no guarantee that the run has reached any given point.
        await Task.Delay(10, cancellationToken); // Give it time to start

        return workflowId;
    }

    /// <summary>
    /// Sends a signal to a running workflow
    /// </summary>
    public async Task SignalWorkflowAsync(
        string workflowId,
        string signalName,
        Dictionary<string, object>? data = null,
        CancellationToken cancellationToken = default)
    {
        if (!_executions.TryGetValue(workflowId, out var execution))
        {
            throw new WorkflowNotFoundException(workflowId, "signal");
        }

        // Completed, failed or timed-out runs reject signals. The same not-found exception is
        // used, with the status added to the message.
        if (execution.Status != WorkflowExecutionStatus.Running)
        {
            throw new WorkflowNotFoundException(workflowId, $"signal (workflow status: {execution.Status})");
        }

        // Record signal
        execution.SignalsReceived.Add(new SignalRecord
        {
            SignalName = signalName,
            Data = data ?? new Dictionary<string, object>(),
            Timestamp = DateTime.UtcNow
        });

        // Send to workflow instance
        execution.WorkflowInstance?.HandleSignal(signalName, data ?? new Dictionary<string, object>());

        _logger.LogDebug("Sent signal '{SignalName}' to workflow {WorkflowId}", signalName, workflowId);

        await Task.Delay(10, cancellationToken); // Allow time for signal processing
    }

    /// <summary>
    /// Sends a signal to a running workflow with anonymous object data
    /// </summary>
    public async Task SignalWorkflowAsync(
        string workflowId,
        string signalName,
        object data,
        CancellationToken cancellationToken = default)
    {
        // A Dictionary<string, object> passes through as the same instance. Any other object is
        // flattened into a map of its public property names and values.
        var dataDict = ObjectToDictionary(data);
        await SignalWorkflowAsync(workflowId, signalName, dataDict, cancellationToken);
    }

    /// <summary>
    /// Queries workflow state
    /// </summary>
    public Task<object?> QueryWorkflowAsync(string workflowId, string queryName)
    {
        if (!_executions.TryGetValue(workflowId, out var execution))
        {
            throw new WorkflowNotFoundException(workflowId, "query");
        }

        // A query is allowed in any status, including after completion or failure. A null instance
        // yields null.
        var result = execution.WorkflowInstance?.HandleQuery(queryName);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Waits for workflow to complete
    /// </summary>
    public async Task<WorkflowResult> WaitForWorkflowAsync(
        string workflowId,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (!_executions.TryGetValue(workflowId, out var execution))
        {
            throw new WorkflowNotFoundException(workflowId, "wait");
        }

        timeout ??= _defaultTimeout;
        var startTime = DateTime.UtcNow;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Failed throws, and Completed and Timeout return a result. A null result becomes a
            // plain success result.
            if (execution.Status == WorkflowExecutionStatus.Completed ||
                execution.Status == WorkflowExecutionStatus.Failed ||
                execution.Status == WorkflowExecutionStatus.Timeout)
            {
                if (execution.Status == WorkflowExecutionStatus.Failed)
                {
                    throw new Exception($"Workflow failed: {execution.Error}");
                }

                return execution.Result ?? new WorkflowResult { Success = true };
            }

            // The timeout is measured in wall-clock time, so SkipTimeAsync does not shorten this
            // wait. Polling runs every 10 ms until a terminal status is reached.
            var elapsed = DateTime.UtcNow - startTime;
            if (elapsed > timeout)
            {
                throw new TimeoutException($"Workflow {workflowId} did not complete within {timeout}");
            }

            await Task.Delay(10, cancellationToken);
        }
    }

    /// <summary>
    /// Advances time by the specified duration (for testing timeout scenarios)
    /// </summary>
    public async Task SkipTimeAsync(TimeSpan duration)
    {
        // The offset adds up across calls. After skipping 1h and then 30m, VirtualTime is the
        // current UTC time plus 1h30m, and every workflow timer that fell due in between fires.
        _clock.Skip(duration);

        _logger.LogDebug("Skipped time by {Duration}", duration);

        await Task.Delay(10); // Allow any timing-based operations to process
    }

    /// <summary>
    /// Advances time by specified seconds (convenience method)
    /// </summary>
    public async Task SkipTimeAsync(int seconds = 0, int minutes = 0, int hours = 0, int days = 0)
    {
        // Units are combined as seconds in int arithmetic. For example, minutes: 2, hours: 1 gives
        // 120 + 3600 = 3720 s. About 24,855 days or more overflows int.
        var totalSeconds = seconds + (minutes * 60) + (hours * 3600) + (days * 86400);
        await SkipTimeAsync(TimeSpan.FromSeconds(totalSeconds));
    }

    /// <summary>
    /// Mocks an activity to return a specific value
    /// </summary>
    public void MockActivity(string activityName, object returnValue)
    {
        _activityMocks[activityName] = _ => Task.FromResult(returnValue);

        _logger.LogDebug("Mocked activity: {ActivityName}", activityName);
    }

    /// <summary>
    /// Mocks an activity with a custom handler
    /// </summary>
    public void MockActivity(string activityName, Func<object, Task<object>> handler)
    {
        _activityMocks[activityName] = handler;

        _logger.LogDebug("Mocked activity with handler: {ActivityName}", activityName);
    }

    /// <summary>
    /// Mocks an activity to throw an exception
    /// </summary>
    public void MockActivityToFail(string activityName, Exception exception)
    {
        // The lambda throws synchronously rather than returning a faulted task, so a caller sees
        // the exception when it invokes the handler, not when it awaits.
        _activityMocks[activityName] = _ => throw exception;

        _logger.LogDebug("Mocked activity to fail: {ActivityName}", activityName);
    }

    /// <summary>
    /// Gets workflow execution status for assertions
    /// </summary>
    public Dictionary<string, object> GetWorkflowStatus(string workflowId)
    {
        if (!_executions.TryGetValue(workflowId, out var execution))
        {
            throw new WorkflowNotFoundException(workflowId, "status");
        }

        return new Dictionary<string, object>
        {
            ["workflow_id"] = workflowId,
            ["workflow_type"] = execution.WorkflowType,
            ["status"] = execution.Status.ToString(),
            ["tenant_slug"] = execution.TenantSlug,
            ["start_time"] = execution.StartTime.ToString("O"),
            ["end_time"] = execution.EndTime?.ToString("O"),
            ["signals_received"] = execution.SignalsReceived.Count
        };
    }

    /// <summary>
    /// Gets all signals received by a workflow
    /// </summary>
    public IReadOnlyList<SignalRecord> GetSignalsReceived(string workflowId)
    {
        if (!_executions.TryGetValue(workflowId, out var execution))
        {
            throw new WorkflowNotFoundException(workflowId, "get_signals");
        }

        // A snapshot copy is returned, so later signals do not change a list the test already
        // holds.
        return execution.SignalsReceived.ToList();
    }

    /// <summary>
    /// Gets all telemetry events captured during testing
    /// </summary>
    public IReadOnlyList<TelemetryEvent> GetTelemetryEvents()
    {
        // Events returns a fresh copy taken under the lock, so it is safe to enumerate while the
        // background run is still logging.
        return _telemetryService.Events;
    }

    /// <summary>
    /// Gets typed telemetry events by event type
    /// </summary>
    public IReadOnlyList<TelemetryEvent> GetTelemetryEvents(string eventType)
    {
        return _telemetryService.Events.Where(e => e.EventType == eventType).ToList();
    }

    /// <summary>
    /// Clears captured telemetry events
    /// </summary>
    public void ClearTelemetryEvents()
    {
        _telemetryService.Clear();
    }

    /// <summary>
    /// Gets the current virtual time for testing time-sensitive operations
    /// </summary>
    public DateTime VirtualTime => _clock.GetUtcNow().UtcDateTime;

    private async Task ExecuteWorkflowAsync(
        MockWorkflowExecution execution,
        CancellationToken cancellationToken)
    {
        try
        {
            // Clean input (remove context for workflow execution)
            var cleanInput = execution.Input
                .Where(kvp => kvp.Key != WorkflowContextHelper.EASE_CONTEXT_KEY)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Extract context (for telemetry, logging, multi-tenancy)
            execution.WorkflowInstance!.GetType()
                .GetMethod("ExtractContext", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.Invoke(execution.WorkflowInstance, new object[] { execution.Input });

            await execution.WorkflowInstance!.TrackWorkflowStartedAsync(cleanInput);
            var result = await execution.WorkflowInstance.RunAsync(cleanInput, cancellationToken);
            await execution.WorkflowInstance.TrackWorkflowCompletedAsync(result);

            // Result and EndTime are set before Status. WaitForWorkflowAsync polls Status, so when
            // it sees Completed, the result is already filled in.
            execution.Result = result;
            execution.Status = WorkflowExecutionStatus.Completed;
            execution.EndTime = DateTime.UtcNow;

            _logger.LogDebug("Workflow {WorkflowId} completed", execution.WorkflowId);
        }
        catch (Exception ex)
        {
            // If TrackWorkflowFailedAsync throws, Status stays Running. Waiters then run until
            // they time out.
            await execution.WorkflowInstance!.TrackWorkflowFailedAsync(ex);

            execution.Error = ex.Message;
            execution.Status = WorkflowExecutionStatus.Failed;
            execution.EndTime = DateTime.UtcNow;

            _logger.LogDebug(ex, "Workflow {WorkflowId} failed", execution.WorkflowId);
        }
    }

    private static Dictionary<string, object> ObjectToDictionary(object obj)
    {
        if (obj == null)
            return new Dictionary<string, object>();

        if (obj is Dictionary<string, object> dict)
            return dict;

        var result = new Dictionary<string, object>();
        var properties = obj.GetType().GetProperties();

        foreach (var prop in properties)
        {
            // Indexed properties would throw here. Null property values are stored as null despite
            // the non-null value type.
            result[prop.Name] = prop.GetValue(obj)!;
        }

        return result;
    }

    public async ValueTask DisposeAsync()
    {
        // Runs that are still in flight are not cancelled. They simply stop being reachable
        // through this harness.
        _executions.Clear();
        _activityMocks.Clear();

        if (_autoClearRegistry)
        {
            WorkflowRegistry.Clear();
        }

        _logger.LogDebug("WorkflowTestHarness cleaned up");

        await Task.CompletedTask;
    }
}

/// <summary>
/// The harness's clock: real time plus the time skipped so far. Its timers fire when real time
/// reaches them or when a skip moves the clock past them.
/// </summary>
internal sealed class HarnessClock : TimeProvider
{
    private readonly List<HarnessTimer> _timers = new();
    private TimeSpan _offset;

    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + _offset;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new HarnessTimer(this, callback, state);
        lock (_timers) _timers.Add(timer);
        timer.Change(dueTime, period);
        return timer;
    }

    public void Skip(TimeSpan duration)
    {
        lock (_timers)
        {
            _offset += duration;
            foreach (var timer in _timers) timer.Reschedule();
        }
    }

    private sealed class HarnessTimer : ITimer
    {
        private readonly HarnessClock _clock;
        private readonly Timer _timer;
        private DateTimeOffset? _due;
        private TimeSpan _period = Timeout.InfiniteTimeSpan;

        public HarnessTimer(HarnessClock clock, TimerCallback callback, object? state)
        {
            _clock = clock;
            // A one-shot timer that has fired is no longer due, so a later skip does not fire it again.
            _timer = new Timer(_ =>
            {
                if (_period == Timeout.InfiniteTimeSpan) _due = null;
                callback(state);
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            _due = dueTime == Timeout.InfiniteTimeSpan ? null : _clock.GetUtcNow() + dueTime;
            _period = period;
            return _timer.Change(dueTime, period);
        }

        public void Reschedule()
        {
            if (_due is { } due)
            {
                var remaining = due - _clock.GetUtcNow();
                _timer.Change(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, _period);
            }
        }

        public void Dispose()
        {
            lock (_clock._timers) _clock._timers.Remove(this);
            _timer.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Execution status of a workflow run in the test harness
/// </summary>
public enum WorkflowExecutionStatus
{
    Running,
    Completed,
    Failed,
    Timeout
}

/// <summary>
/// Mock workflow execution for testing
/// </summary>
public class MockWorkflowExecution
{
    public string WorkflowId { get; set; } = null!;
    public string WorkflowType { get; set; } = null!;
    public string TenantSlug { get; set; } = null!;
    public string CorrelationId { get; set; } = null!;
    public Dictionary<string, object> Input { get; set; } = null!;
    public WorkflowExecutionStatus Status { get; set; }
    public WorkflowResult? Result { get; set; }
    public string? Error { get; set; }
    public List<SignalRecord> SignalsReceived { get; } = new();
    /// <summary>
    /// The start time is taken when the object is built, which happens just before the run is
    /// scheduled in StartWorkflowAsync.
    /// </summary>
    public DateTime StartTime { get; } = DateTime.UtcNow;
    public DateTime? EndTime { get; set; }
    public BaseWorkflow? WorkflowInstance { get; set; }
}

/// <summary>
/// Represents a signal received by a workflow
/// </summary>
public class SignalRecord
{
    public string SignalName { get; set; } = null!;
    public Dictionary<string, object> Data { get; set; } = null!;
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Mock telemetry service for capturing and asserting telemetry events in tests
/// </summary>
public class MockTelemetryService : ITelemetryService
{
    private readonly List<TelemetryEvent> _events = new();
    private readonly object _lock = new();

    /// <summary>
    /// Gets all captured telemetry events (thread-safe)
    /// </summary>
    public IReadOnlyList<TelemetryEvent> Events
    {
        get
        {
            lock (_lock)
            {
                return _events.ToList();
            }
        }
    }

    /// <summary>
    /// Captures a telemetry event
    /// </summary>
    public Task SendEventAsync(TelemetryEvent @event)
    {
        if (@event == null)
            return Task.CompletedTask;

        lock (_lock)
        {
            _events.Add(@event);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Captures multiple telemetry events
    /// </summary>
    public Task SendBatchAsync(IEnumerable<TelemetryEvent> events)
    {
        if (events == null)
            return Task.CompletedTask;

        lock (_lock)
        {
            _events.AddRange(events);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Always returns true for testing
    /// </summary>
    public bool IsEnabled()
    {
        return true;
    }

    /// <summary>
    /// Clears all captured events
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _events.Clear();
        }
    }
}
