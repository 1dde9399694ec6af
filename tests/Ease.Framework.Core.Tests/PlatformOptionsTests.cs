/*
 * Tests how EasePlatformOptions resolves its service URLs, what Validate rejects, and that
 * AddEaseFramework fails at registration when the EasePlatform section is incomplete.
 */
using Ease.Framework.Core.Configuration;
using Ease.Framework.Core.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ease.Framework.Core.Tests;

public class PlatformOptionsTests
{
    [Fact]
    public void Urls_come_from_BaseUrl_before_legacy_hosts()
    {
        // With BaseUrl set, each URL is BaseUrl followed by the service name (logs, metrics,
        // traces, vault). The Logstash host and port given alongside are not used.
        var options = new EasePlatformOptions { BaseUrl = "http://gw.local/platform/", LogstashHost = "ls", LogstashPort = 5000 };

        Assert.Equal("http://gw.local/platform/logs", options.GetLogsUrl());
        Assert.Equal("http://gw.local/platform/metrics", options.GetMetricsUrl());
        Assert.Equal("http://gw.local/platform/traces", options.GetTracesUrl());
        Assert.Equal("http://gw.local/platform/vault", options.GetVaultUrl());
        Assert.True(options.IsKongBased());
    }

    [Fact]
    public void Legacy_hosts_give_plain_urls_and_missing_ones_throw()
    {
        // Without BaseUrl, each URL comes from its own host and port, or from VaultUrl as given.
        // No tracing setting is given, so GetTracesUrl throws, yet Validate still accepts this
        // set.
        var options = new EasePlatformOptions
        {
            LogstashHost = "ls", LogstashPort = 5000, PrometheusHost = "prom", PrometheusPort = 9090, VaultUrl = "http://vault:8200"
        };

        Assert.Equal("http://ls:5000", options.GetLogsUrl());
        Assert.Equal("http://prom:9090", options.GetMetricsUrl());
        Assert.Equal("http://vault:8200", options.GetVaultUrl());
        Assert.Throws<InvalidOperationException>(() => options.GetTracesUrl());
        options.Validate();
    }

    [Theory]
    [InlineData("platform", null, null)]
    [InlineData(null, "ls", null)]
    [InlineData(null, null, 5000)]
    public void Validate_rejects_relative_BaseUrl_and_incomplete_legacy(string? baseUrl, string? host, int? port)
    {
        var options = new EasePlatformOptions { BaseUrl = baseUrl, LogstashHost = host, LogstashPort = port };

        Assert.Throws<InvalidOperationException>(options.Validate);
    }

    [Fact]
    public void AddEaseFramework_fails_at_startup_naming_the_section()
    {
        // Only the host is configured, so the startup error must name the section in brackets and
        // the missing LogstashPort.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["EasePlatform:LogstashHost"] = "ls" })
            .Build();

        var ex = Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddEaseFramework(configuration));

        Assert.Contains("[EasePlatform]", ex.Message);
        Assert.Contains("LogstashPort", ex.Message);
    }
}
