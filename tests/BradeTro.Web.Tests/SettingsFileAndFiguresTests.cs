/*
 * The shipped settings file and the figures the console reports: a general rate limit written into
 * the content root's appsettings.json the way /admin/settings/rate-limiting writes it is the limit
 * applied after a start; a webhook tested twice on one page (one DbContext) is delivered twice and
 * reported sent twice; the health dashboard's on-demand CPU figure moves with load.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Observability;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace BradeTro.Web.Tests;

/// <summary>The console on a content root of its own whose appsettings.json allows 3 requests a minute.</summary>
public sealed class RateLimitedConsoleFactory : ConsoleFactory
{
    public const int GeneralLimit = 3;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // The shipped file as the build copies it, with the page's RateLimiting:General entry changed.
        var contentRoot = Path.Combine(Root, "content");
        Directory.CreateDirectory(contentRoot);
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
        settings["RateLimiting"]!["General"]!["PermitLimit"] = GeneralLimit;
        File.WriteAllText(Path.Combine(contentRoot, "appsettings.json"), settings.ToJsonString());
        builder.UseContentRoot(contentRoot);
    }
}

public sealed class RateLimitFileTests : IClassFixture<RateLimitedConsoleFactory>
{
    private readonly RateLimitedConsoleFactory _factory;

    public RateLimitFileTests(RateLimitedConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task General_limit_from_the_settings_file_rejects_the_request_past_it()
    {
        using var client = _factory.CreateAdminClient();
        for (var i = 0; i < RateLimitedConsoleFactory.GeneralLimit; i++)
            Assert.NotEqual(HttpStatusCode.TooManyRequests, (await client.GetAsync("/account/login")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.GetAsync("/account/login")).StatusCode);
    }
}

public sealed class WebhookAndCpuTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public WebhookAndCpuTests(ConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task Webhook_tested_twice_on_one_page_is_delivered_and_counted_twice()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/hook/");
        listener.Start();
        var received = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Only the test events count; an ops alert of the running console may also post.
                if ((await new StreamReader(context.Request.InputStream).ReadToEndAsync()).Contains("\"Event\":\"Test\""))
                    Interlocked.Increment(ref received);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });

        // One scope stands for the page's circuit: save, test, reload, test again.
        using var scope = _factory.Services.CreateScope();
        var webhooks = scope.ServiceProvider.GetRequiredService<WebhookService>();
        var saved = await webhooks.UpsertAsync(new WebhookConfig { Url = $"http://127.0.0.1:{port}/hook/", IsEnabled = true });
        Assert.True(await webhooks.SendAsync(saved, WebhookEventKind.Test, "t", "m"));
        var reloaded = (await webhooks.GetAllAsync())[0];
        Assert.True(await webhooks.SendAsync(reloaded, WebhookEventKind.Test, "t", "m"));

        Assert.Equal(2, received);
        Assert.Equal(2, (await webhooks.GetAllAsync())[0].TriggerCount);
    }

    [Fact]
    public async Task On_demand_cpu_figure_moves_with_load()
    {
        var sampler = _factory.Services.GetRequiredService<HostMetricsSampler>();
        // The sampler's loop takes its first reading shortly after the start.
        for (var i = 0; i < 100 && sampler.Latest is null; i++) await Task.Delay(100);
        Assert.NotNull(sampler.Latest);

        // A reading just before the load, then every core busy for a second and a half.
        await sampler.SampleNowAsync();
        var until = DateTime.UtcNow.AddSeconds(1.5);
        await Task.WhenAll(Enumerable.Range(0, Environment.ProcessorCount)
            .Select(_ => Task.Run(() => { while (DateTime.UtcNow < until) { } })));
        var loaded = await sampler.SampleNowAsync();

        Assert.True(loaded.CpuUsagePercent > 50, $"CPU under load: {loaded.CpuUsagePercent} %");
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
