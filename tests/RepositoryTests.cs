using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace GALREVAN.NotificationService.Tests;

/// <summary>
/// The Elasticsearch stand-in, started in the test process on a free loopback port.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private readonly WebApplication _app = ElasticSearchStandIn.Build(["--urls", "http://127.0.0.1:0"]);
    public string Url => _app.Urls.First();
    public Task InitializeAsync() => _app.StartAsync();
    public Task DisposeAsync() => _app.StopAsync();
}

/// <summary>
/// The repository as the program joins it, on an application and index of each test's own.
/// </summary>
public abstract class RepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    protected readonly Guid App = Guid.NewGuid();

    protected INotificationRepository Repository => new EsNotificationRepository(
        new NotificationSettingResolver(new Dictionary<string, ElasticSearchSettings>
        {
            [App.ToString()] = new() { ElasticSearchUrl = standIn.Url, IndexName = App.ToString() },
        }),
        NullLogger<NotificationService.Business.NotificationService>.Instance);

    protected async Task<List<NotificationEntity>> Save(params NotificationEntity[] notifications)
    {
        foreach (var notification in notifications)
        {
            notification.ApplicationId = App;
        }
        return (await Repository.SaveAsync(App, notifications))!.ToList();
    }

    protected static string Titles(IEnumerable<NotificationEntity>? notifications)
        => string.Join(",", notifications!.Select(n => n.Title));
}
