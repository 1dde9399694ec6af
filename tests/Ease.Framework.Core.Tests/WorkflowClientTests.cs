/*
 * Runs WorkflowClient end to end against a separate server process started from
 * PlatformStandIn.dll. StandInProcess starts that process once per test class on a loopback port
 * and kills it afterwards. Each test builds its own client through ClientFor, which turns a flat
 * key map into a Temporal configuration section and resolves the client from AddEaseWorkflows.
 * Runs started by one test stay on the shared server for the rest of the class, so the listing
 * test uses its own app id and tenants. The tests cover start, signal, query, result, listing,
 * cancellation and the exception type raised for each failure.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ease.Framework.Core.Workflows.Client;
using Ease.Framework.Core.Workflows.Examples;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ease.Framework.Core.Tests;

/// <summary>
/// The platform stand-in, started as its own process on a free loopback port.
/// </summary>
public sealed class StandInProcess : IAsyncLifetime
{
    private Process? _process;
    /// <summary>
    /// The port is picked once, when the fixture is built, so Url and the --urls argument given to
    /// the process always agree.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public static int FreePort()
    {
        // Binding to port 0 makes the OS choose an unused port; the port is read back from
        // LocalEndpoint and freed when the listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        _process = Process.Start(new ProcessStartInfo("dotnet", $"PlatformStandIn.dll --urls {Url}")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, UseShellExecute = false
        })!;
        // Reading standard output asynchronously with an empty handler keeps the redirected pipe
        // drained, so the child process does not block on a full output buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls the health endpoint up to 200 times; each refused connection throws
        // HttpRequestException and waits 100 ms, which allows about 20 seconds of waiting before
        // the fixture gives up.
        for (var i = 0; i < 200; i++)
        {
            try
            {
                if ((await http.GetAsync($"{Url}/api/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        throw new InvalidOperationException("The stand-in did not start");
    }

    public Task DisposeAsync()
    {
        // Killing the entire process tree also stops any child processes the dotnet host started,
        // so no server is left listening once the class finishes.
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

[Collection(RegistryCollection.Name)]
public class WorkflowClientTests(StandInProcess standIn) : IClassFixture<StandInProcess>
{
    /// <summary>
    /// Prefixes every key with Temporal:, so { Url = x } becomes Temporal:Url = x and ends up in
    /// the section passed to AddEaseWorkflows, which is also given the assembly that holds
    /// ApprovalWorkflow.
    /// </summary>
    private static WorkflowClient ClientFor(Dictionary<string, string?> temporal)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(temporal.ToDictionary(kv => $"Temporal:{kv.Key}", kv => kv.Value)).Build();
        return new ServiceCollection()
            .AddEaseWorkflows(configuration.GetSection("Temporal"), typeof(ApprovalWorkflow).Assembly)
            .BuildServiceProvider().GetRequiredService<WorkflowClient>();
    }

    private WorkflowClient Client(string appId = "shop") => ClientFor(new() { ["Url"] = standIn.Url, ["AppId"] = appId });

    /// <summary>
    /// Starts an approval run with a fixed purchase-order input and correlation id corr-client; the
    /// tests check that the amount, approvers and correlation id come back through query and
    /// result.
    /// </summary>
    private static Task<string> StartApproval(WorkflowClient client, string tenant = "acme") =>
        client.StartWorkflowAsync("approval", tenant, new Dictionary<string, object?>
        {
            ["item_id"] = "PO-7", ["amount"] = 120.5, ["approvers"] = new[] { "bob", "eve" }, ["timeout_days"] = 3
        }, correlationId: "corr-client");

    [Fact]
    public async Task Start_signal_query_and_result_of_an_approval()
    {
        using var client = Client();

        var id = await StartApproval(client);
        var waiting = await client.QueryWorkflowAsync(id, "GetStatus");
        await client.SignalWorkflowAsync(id, "Approve", new { approvedBy = "bob", comments = "ok" });
        var result = await client.WaitForResultAsync(id, TimeSpan.FromSeconds(10));

        // The namespace is derived from AppId: shop gives app-shop.
        Assert.Equal("app-shop", client.Namespace);
        Assert.StartsWith("acme:approval:", id);
        // Query values are compared through ToString, so the amount 120.5 is expected as the text
        // 120.5 and the approver array as its compact JSON form.
        Assert.Equal(("pending", "120.5", "acme"), (waiting["status"]?.ToString(), waiting["amount"]?.ToString(), waiting["tenant_slug"]?.ToString()));
        Assert.Equal("[\"bob\",\"eve\"]", waiting["approvers"]?.ToString());
        Assert.True(result.Success);
        Assert.Equal(("approved", "bob", "corr-client"), (result.Data["status"]?.ToString(), result.Data["approved_by"]?.ToString(), result.CorrelationId));
        // After completion the same query still answers and now reports approved, so queries also
        // work on finished runs.
        Assert.Equal("approved", (await client.QueryWorkflowAsync(id, "GetStatus"))["status"]?.ToString());
    }

    [Fact]
    public async Task A_rejected_approval_ends_unsuccessful_with_the_reason()
    {
        using var client = Client();

        var id = await StartApproval(client);
        await client.SignalWorkflowAsync(id, "Reject", new Dictionary<string, object?> { ["rejectedBy"] = "eve", ["reason"] = "no budget" });
        var result = await client.WaitForResultAsync(id, TimeSpan.FromSeconds(10));

        Assert.False(result.Success);
        Assert.Equal(("rejected", "no budget"), (result.Data["status"]?.ToString(), result.Data["reason"]?.ToString()));
    }

    [Fact]
    public async Task Status_and_list_filter_by_tenant_type_and_status()
    {
        // The north list below must hold exactly done and open, in start order, so no other run
        // may share this app id and tenant.
        using var client = Client("listing");
        var done = await StartApproval(client, "north");
        var open = await StartApproval(client, "north");
        await StartApproval(client, "south");
        await client.SignalWorkflowAsync(done, "Approve", new { approvedBy = "bob" });
        await client.WaitForResultAsync(done, TimeSpan.FromSeconds(10));

        var status = await client.GetWorkflowStatusAsync(done);
        var north = await client.ListWorkflowsAsync("north", "approval");
        // After done was approved only open is still running, so filtering by RUNNING leaves one
        // entry with no CloseTime.
        var running = await client.ListWorkflowsAsync("north", status: "RUNNING");
        // At least three runs exist under this app, so a limit of 2 must cut the list.
        var limited = await client.ListWorkflowsAsync(limit: 2);

        Assert.Equal((done, "approval", "COMPLETED"), (status.WorkflowId, status.WorkflowType, status.Status));
        Assert.True(status.StartTime <= status.CloseTime);
        Assert.Equal(new[] { done, open }, north.Select(w => w.WorkflowId));
        Assert.Equal(open, Assert.Single(running).WorkflowId);
        Assert.Null(running[0].CloseTime);
        Assert.Equal(2, limited.Count);
        // invoice is not a registered type, so listing by it returns an empty list rather than
        // throwing.
        Assert.Empty(await client.ListWorkflowsAsync(workflowType: "invoice"));
    }

    [Fact]
    public async Task Cancel_ends_a_waiting_run()
    {
        using var client = Client();
        var id = await StartApproval(client);

        // Cancelling a run that is waiting for a signal ends it; the result carries error code
        // CANCELED and the status reads CANCELED as well.
        await client.CancelWorkflowAsync(id, "withdrawn");
        var result = await client.WaitForResultAsync(id, TimeSpan.FromSeconds(10));

        Assert.False(result.Success);
        Assert.Equal("CANCELED", result.Error?.Code);
        Assert.Equal("CANCELED", (await client.GetWorkflowStatusAsync(id)).Status);
    }

    [Fact]
    public async Task Configuration_and_connection_errors()
    {
        // The unconfigured client has no Url key; the unreachable one gets a freshly freed port
        // where nothing listens, so its connect fails and IsConnected stays false.
        using var unconfigured = ClientFor(new() { ["AppId"] = "shop" });
        using var unreachable = ClientFor(new() { ["Url"] = $"http://127.0.0.1:{StandInProcess.FreePort()}", ["AppId"] = "shop" });

        await Assert.ThrowsAsync<WorkflowNotConfiguredException>(() => unconfigured.ConnectAsync());
        await Assert.ThrowsAsync<WorkflowConnectionException>(() => unreachable.ConnectAsync());
        Assert.False(unreachable.IsConnected);
    }

    [Fact]
    public async Task Unregistered_types_unknown_ids_and_wait_timeouts_throw()
    {
        using var client = Client();
        var id = await StartApproval(client);

        // An unregistered type fails in the registry; an unknown id gives
        // WorkflowNotFoundException for query, cancel and status, but WorkflowSignalException for
        // a signal.
        await Assert.ThrowsAsync<WorkflowRegistryException>(() => client.StartWorkflowAsync("invoice", "acme", new()));
        await Assert.ThrowsAsync<WorkflowNotFoundException>(() => client.QueryWorkflowAsync("acme:approval:missing"));
        await Assert.ThrowsAsync<WorkflowNotFoundException>(() => client.CancelWorkflowAsync("acme:approval:missing"));
        await Assert.ThrowsAsync<WorkflowNotFoundException>(() => client.GetWorkflowStatusAsync("acme:approval:missing"));
        await Assert.ThrowsAsync<WorkflowSignalException>(() => client.SignalWorkflowAsync("acme:approval:missing", "Approve", new { approvedBy = "bob" }));
        // The run is still waiting for a decision, so a 300 ms wait must end in
        // WorkflowTimeoutException.
        await Assert.ThrowsAsync<WorkflowTimeoutException>(() => client.WaitForResultAsync(id, TimeSpan.FromMilliseconds(300)));
    }
}
