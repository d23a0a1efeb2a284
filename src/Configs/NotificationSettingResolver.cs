using GALREVAN.Framework.ElasticSearch.Configs;

namespace GALREVAN.NotificationService.Business.Configs;

public interface INotificationSettingResolver
{
    /// <summary>
    /// The Elasticsearch settings of the application, or null when it has none.
    /// </summary>
    ElasticSearchSettings? GetSetting(string applicationId);
}

/// <summary>
/// Resolves the settings from those handed in, keyed by application id.
/// </summary>
public class NotificationSettingResolver(IDictionary<string, ElasticSearchSettings> settings) : INotificationSettingResolver
{
    public ElasticSearchSettings? GetSetting(string applicationId)
        => settings.TryGetValue(applicationId, out var setting) ? setting : null;
}
