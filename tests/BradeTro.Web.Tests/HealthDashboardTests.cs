/*
 * The health dashboard on PostgreSQL: the page (bUnit, over the started console's services, in one
 * scope as on a circuit) loads its chart history, and the CPU, memory and disk series each carry
 * the samples that TimeSeriesService holds.
 */
using Bunit;
using BradeTro.Web.Components.Pages.Health;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace BradeTro.Web.Tests;

public sealed class HealthDashboardTests : IClassFixture<PostgresConsoleFactory>
{
    private readonly PostgresConsoleFactory _factory;

    public HealthDashboardTests(PostgresConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task On_postgresql_the_history_chart_has_the_cpu_memory_and_disk_series()
    {
        if (PostgresConsoleFactory.Server is null) return;

        await using var services = _factory.Services.CreateAsyncScope();
        await services.ServiceProvider.GetRequiredService<TimeSeriesService>().RecordBatchAsync(new (string, double, string?, string?)[]
            { ("cpu", 11.5, "host", "%"), ("memory", 22.5, "host", "%"), ("disk", 33.5, "host", "%") });
        await using var context = ConsoleFactory.PageContext(services.ServiceProvider);

        var page = context.Render(builder =>
        {
            builder.OpenComponent<MudPopoverProvider>(0);
            builder.CloseComponent();
            builder.OpenComponent<Dashboard>(1);
            builder.CloseComponent();
        });

        page.WaitForAssertion(() =>
        {
            var series = page.FindComponent<MudChart>().Instance.ChartSeries;
            Assert.Contains(11.5, series[0].Data);
            Assert.Contains(22.5, series[1].Data);
            Assert.Contains(33.5, series[2].Data);
        }, TimeSpan.FromSeconds(30));
    }
}
