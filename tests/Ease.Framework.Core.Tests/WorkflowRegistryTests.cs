/*
 * Checks the static WorkflowRegistry and the helpers that carry an EaseWorkflowContext inside
 * workflow input. The registry tests call Clear first, because other classes in RegistryCollection
 * leave registrations behind. They then discover or register types and read back the types, the
 * metadata and the error details. The context tests inject a context under EASE_CONTEXT_KEY and
 * extract it again, both directly and after a JSON round trip. They use no registry state and are
 * left out of the collection.
 */
using System.Text.Json;
using Ease.Framework.Core.Workflows.Context;
using Ease.Framework.Core.Workflows.Examples;
using Ease.Framework.Core.Workflows.Exceptions;
using Ease.Framework.Core.Workflows.Registry;

namespace Ease.Framework.Core.Tests;

/// <summary>
/// The workflow registry is static: every test class that touches it joins this collection so
/// that none of them runs in parallel with another.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class RegistryCollection
{
    public const string Name = "WorkflowRegistry";
}

[Collection(RegistryCollection.Name)]
public class WorkflowRegistryTests
{
    [Fact]
    public void DiscoverWorkflows_finds_the_approval_workflow_with_its_metadata()
    {
        WorkflowRegistry.Clear();

        // Discovery returns the names it registered, here exactly approval, and fills the registry
        // with the type and its metadata.
        var names = WorkflowRegistry.DiscoverWorkflows(typeof(ApprovalWorkflow).Assembly);

        Assert.Equal(new[] { "approval" }, names);
        Assert.Equal(typeof(ApprovalWorkflow), WorkflowRegistry.Get("approval"));
        var metadata = WorkflowRegistry.GetMetadata("approval")!;
        Assert.Equal("ease_approval", metadata.TaskQueue);
        Assert.StartsWith("Generic approval workflow", metadata.Description);
    }

    [Fact]
    public void Get_of_an_unknown_name_lists_the_registered_ones()
    {
        WorkflowRegistry.Clear();
        WorkflowRegistry.Register("approval", typeof(ApprovalWorkflow));

        // The error carries both the requested name and the registered names, in the message and
        // in Details.
        var ex = Assert.Throws<WorkflowRegistryException>(() => WorkflowRegistry.Get("invoice"));

        Assert.Contains("invoice", ex.Message);
        Assert.Contains("approval", ex.Message);
        Assert.Equal("invoice", ex.Details["workflow_type"]);
        Assert.Equal(new[] { "approval" }, (IEnumerable<string>)ex.Details["registered_names"]);
    }
}

public class WorkflowContextTests
{
    /// <summary>
    /// RequestId is not passed in; the tests compare it with whatever the context holds, so it must
    /// survive the round trip.
    /// </summary>
    private static readonly EaseWorkflowContext Context = new("acme", "corr-1", "user-7", "billing",
        new Dictionary<string, object?> { ["source"] = "api" });

    [Fact]
    public void Inject_then_extract_keeps_the_context()
    {
        var input = new Dictionary<string, object?> { ["item_id"] = "X1" };

        // InjectContext returns a new dictionary and leaves input unchanged, as the next assertion
        // checks.
        var extracted = WorkflowContextHelper.ExtractContext(WorkflowContextHelper.InjectContext(input, Context))!;

        Assert.False(input.ContainsKey(WorkflowContextHelper.EASE_CONTEXT_KEY));
        Assert.Equal(("acme", "corr-1", "user-7", "billing"), (extracted.TenantSlug, extracted.CorrelationId, extracted.UserId, extracted.AppId));
        Assert.Equal(Context.RequestId, extracted.RequestId);
        Assert.Equal("api", extracted.Metadata["source"]);
    }

    [Fact]
    public void Extract_reads_input_that_went_through_json()
    {
        // InjectContext also accepts null input. Deserializing to Dictionary<string, object?> with
        // System.Text.Json stores the values as JsonElement, so ExtractContext must read that form
        // too.
        var json = JsonSerializer.Serialize(WorkflowContextHelper.InjectContext(null, Context));

        var extracted = WorkflowContextHelper.ExtractContext(JsonSerializer.Deserialize<Dictionary<string, object?>>(json)!)!;

        Assert.Equal(("acme", "corr-1", "user-7", "billing"), (extracted.TenantSlug, extracted.CorrelationId, extracted.UserId, extracted.AppId));
        // Input without the context key yields null rather than an error.
        Assert.Null(WorkflowContextHelper.ExtractContext(new Dictionary<string, object?> { ["item_id"] = "X1" }));
    }

    [Fact]
    public void FromDictionary_of_empty_data_throws()
    {
        Assert.Throws<ArgumentException>(() => EaseWorkflowContext.FromDictionary(new Dictionary<string, object?>()));
    }
}
