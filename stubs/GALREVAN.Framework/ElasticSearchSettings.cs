// Stand-in for the maker's GALREVAN.Framework.ElasticSearch.Configs: only the members this project calls.
namespace GALREVAN.Framework.ElasticSearch.Configs;

public class ElasticSearchSettings
{
    public string ElasticSearchUrl { get; set; } = "";
    public string IndexName { get; set; } = "";
}
