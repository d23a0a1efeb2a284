// Stand-in for the maker's GALREVAN.Framework.ElasticSearch: only the members this project calls.
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using Nest;

namespace GALREVAN.Framework.ElasticSearch;

public abstract class ElasticSearchServiceBase
{
    /// <summary>
    /// The index of the settings, or null when they name none.
    /// </summary>
    protected virtual string? BuildIndexName(ElasticSearchSettings settings)
        => string.IsNullOrEmpty(settings.IndexName) ? null : settings.IndexName;

    protected abstract Task<ElasticClient> BuildClient(ElasticSearchSettings settings);
}

public static class ElasticUtils
{
    /// <summary>
    /// A client on the settings' URL whose default index is the settings' index.
    /// </summary>
    public static ElasticClient BuildClient(ElasticSearchSettings settings)
        => new(new ConnectionSettings(new Uri(settings.ElasticSearchUrl)).DefaultIndex(settings.IndexName));

    /// <summary>
    /// Pings the server; a failed ping is logged, not thrown.
    /// </summary>
    public static async Task TryConnectToES(IElasticClient client)
    {
        var response = await client.PingAsync();
        if (!response.IsValid)
        {
            Serilog.Log.Error("Elasticsearch ping failed: {Response}", response.DebugInformation);
        }
    }

    /// <summary>
    /// Runs the search for the page of the paging model and returns its documents with the total.
    /// </summary>
    public static async Task<Pagination<T>> GetPagedAsync<T>(this IElasticClient client, SearchRequest<T> request, PagingModel paging)
        where T : class
    {
        request.From = (paging.PageIndex - 1) * paging.PageSize;
        request.Size = paging.PageSize;
        var response = await client.SearchAsync<T>(request);
        return new Pagination<T> { Items = response.Documents, TotalCount = response.Total };
    }
}
