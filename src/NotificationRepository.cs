/*
 * Stores and queries notification documents in Elasticsearch, with the index and connection chosen
 * per application. Each method that reaches the index first resolves settings from the application
 * id and returns 0 or null when none exist. It then derives the index name and awaits a client
 * from BuildClient, which attempts a connection before handing it back. Search filters come from
 * BuildQueryContainer, which always starts with an application-id clause and ANDs on one clause
 * per populated field of the query model. Counting adds an unread clause, listing sorts newest
 * first and pages, and saving bulk-indexes with an immediate refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;
using System.Linq;
using GALREVAN.NotificationService.Business.Configs;
namespace GALREVAN.NotificationService.Business;

public class NotificationRepository : ElasticSearchServiceBase, INotificationRepository
{

    /// <summary>
    /// Maps an application id string to its Elasticsearch settings; a null result means the
    /// application has no configuration, and every method stops early on it.
    /// </summary>
    private readonly INotificationSettingResolver _notificationSettingResolver;
    /// <summary>
    /// Typed for NotificationService; the only use is the diagnostic line in
    /// GetUnreadNotificationCountAsync.
    /// </summary>
    protected readonly ILogger<NotificationService> _logger;


    public NotificationRepository(INotificationSettingResolver notificationServiceSettingsResolver, ILogger<NotificationService> logger)
    {
        _notificationSettingResolver = notificationServiceSettingsResolver;
        _logger = logger;
    }

    public async Task<long> GetUnreadNotificationCountByOwnerAsync(Guid applicationId, string ownerId)
    {

        // Only OwnerId is set, so the count is filtered by application, by owner (exact keyword)
        // and by IsRead false.
        var query = new NotificationQueryModel
        {
            OwnerId = ownerId,
        };
        return await GetUnreadNotificationCountAsync(applicationId, query);
    }

    public async Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel model)
    {
        var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
        // A missing configuration yields 0, which callers cannot tell apart from an application
        // with no unread notifications.
        if (settings == null)
        {
            return 0;
        }
        // A null index name becomes an empty string, so the request targets no named index.
        var indexName = BuildIndexName(settings) ?? "";
        ElasticClient esClient = await BuildClient(settings);
        var queryContainer = BuildQueryContainer(applicationId, model);
        _logger.LogError($"GetUnreadNotificationCountAsync,ElasticSearchUrl={settings.ElasticSearchUrl},IndexName={settings.IndexName}");
        // The & operator merges the filters and the unread test into one bool query; IsRead is
        // matched through the text form "false".
        queryContainer = queryContainer & new MatchQuery
        {
            Field = Infer.Field<NotificationEntity>(x => x.IsRead),
            Query = "false"
        };

        // Only the number of matches is requested, not the documents, so this stays cheap for
        // large result sets.
        var countRequest = new CountRequest<NotificationEntity>(indexName)
        {
            Query = new BoolQuery { Must = new[] { queryContainer } }
        };
        var documents = await esClient.CountAsync(countRequest);
        return documents.Count;
    }

    public virtual async Task<NotificationEntity> FindAsync(Guid applicationId, string notificationId)
    {
        var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (settings == null)
        {
            return null;
        }

        var indexName = BuildIndexName(settings) ?? "";
        ElasticClient esClient = await BuildClient(settings);
        // The lookup uses the document _id, which SaveAsync sets equal to the entity Id. When no
        // such document exists, the response carries no source and null is returned.
        var request = new GetRequest<NotificationEntity>(indexName, notificationId);
        return (await esClient.GetAsync<NotificationEntity>(request)).Source;
    }

    public virtual async Task<Pagination<NotificationEntity>> GetAllAsync(Guid applicationId, NotificationQueryModel model)
    {
        var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (settings == null)
        {
            return null;
        }

        var indexName = BuildIndexName(settings) ?? "";
        ElasticClient esClient = await BuildClient(settings);
        var queryContainer = BuildQueryContainer(applicationId, model);
        // The same filters as the unread count are used, without the unread clause. Results are
        // sorted by CreatedAt descending, so the newest notifications come first, and paging comes
        // from the model.
        var searchReq = new SearchRequest<NotificationEntity>(indexName)
        {
            Query = new BoolQuery { Must = new[] { queryContainer } },
            Sort = new List<ISort>() { new FieldSort() { Field = Infer.Field<NotificationEntity>(x => x.CreatedAt), Order = SortOrder.Descending } }
        };
        return await esClient.GetPagedAsync(searchReq, model);
    }

    /// <summary>
    /// Returns the same sequence it was given, or null when the application has no settings.
    /// </summary>
    public virtual async Task<IEnumerable<NotificationEntity>> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications)
    {
        var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (settings == null)
        {
            return null;
        }
        var indexName = BuildIndexName(settings) ?? "";
        ElasticClient esClient = await BuildClient(settings);
        var bulkRequest = new BulkRequest()
        {
            Refresh = Elasticsearch.Net.Refresh.True,
            Operations = new List<IBulkOperation>()
        };
        foreach (var item in notifications)
        {
            // A null or empty Id gets a new GUID string, written into the caller's entity, so the
            // returned items carry the ids they were stored under.
            if (string.IsNullOrEmpty(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
            }
            // Setting the operation Id to item.Id makes the document _id match the entity Id.
            // Re-saving an entity with the same Id overwrites its document.
            var bulkIndex = new BulkIndexOperation<NotificationEntity>(item)
            {
                Id = item.Id,
                Index = indexName
            };
            bulkRequest.Operations.Add(bulkIndex);
        }
        var response = await esClient.BulkAsync(bulkRequest);
        // A failed bulk response is only logged; the method still returns the notifications as
        // though they were stored.
        if (!response.IsValid)
        {
            Serilog.Log.Error(response.ToString());
        }
        return notifications;

    }

    protected virtual QueryContainer BuildQueryContainer(Guid applicationId, NotificationQueryModel model)
    {
        // Starting from null works because NEST's && with a null operand yields the other operand,
        // so the first clause stands alone.
        QueryContainer queryContainer = null;
        queryContainer = queryContainer && new MatchQuery
        {
            Field = Infer.Field<NotificationEntity>(x => x.ApplicationId),
            Query = applicationId.ToString()
        };
        // Matching the keyword subfield compares the whole stored owner id, not analyzed tokens.
        if (!string.IsNullOrWhiteSpace(model.OwnerId))
        {
            queryContainer = queryContainer && new MatchQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.OwnerId.Suffix("keyword")),
                Query = model.OwnerId
            };
        }
        if (!string.IsNullOrWhiteSpace(model.SenderId))
        {
            queryContainer = queryContainer && new MatchQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.CreatedByUserId.Suffix("keyword")),
                Query = model.SenderId
            };
        }
        // Requiring 100% minimum-should-match forces every token of the GUID string to match, not
        // just one.
        if (model.Id != null)
        {
            queryContainer = queryContainer && new MatchQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.Id),
                Query = model.Id.Value.ToString(),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
            };
        }
        if (model.ListId != null && model.ListId.Any())
        {

            // The keyword subfield holds each whole id, so a document whose id is any listed id
            // passes this clause.
            queryContainer = queryContainer && new TermsQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.Id.Suffix("keyword")),
                Terms = model.ListId.Select(x => x.ToString())

            };

        }
        // A negative State disables this filter, in the same way a null State does.
        if (model.State != null && model.State >= 0)
        {
            queryContainer = queryContainer && new TermQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.State),
                Value = model.State
            };
        }
        if (!string.IsNullOrWhiteSpace(model.ObjectId))
        {
            queryContainer = queryContainer && new MatchQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.ObjectId.Suffix("keyword")),
                Query = model.ObjectId
            };
        }

        if (model.IsRead != null)
        {
            queryContainer = queryContainer && new TermQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.IsRead),
                Value = model.IsRead
            };
        }

        if (model.IsSentToDevices != null)
        {
            queryContainer = queryContainer && new TermQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.IsSentToDevices),
                Value = model.IsSentToDevices
            };
        }

        // The filter applies only when DateFrom is strictly earlier than DateTo; equal dates add
        // no filter. Both bounds are sent as day-only strings, so any time of day on DateFrom and
        // DateTo is dropped.
        if (model.DateFrom < model.DateTo)
        {
            var dateFormat = "yyyy-MM-dd";
            queryContainer = queryContainer && new DateRangeQuery
            {
                Name = "createat_query",
                Field = Infer.Field<NotificationEntity>(x => x.CreatedAt),
                GreaterThanOrEqualTo = model.DateFrom.ToString(dateFormat),
                LessThanOrEqualTo = model.DateTo.ToString(dateFormat),
                Format = dateFormat

            };
        }
        // All modules are joined into one match query. With match's default OR operator, a
        // notification matching any one listed module passes.
        if(model.Modules!=null && model.Modules.Any())
        {
            queryContainer = queryContainer && new MatchQuery
            {
                Field = Infer.Field<NotificationEntity>(x => x.Module),
                Query = string.Join(" ",model.Modules)

            };

        }
        // Each metadata pair adds its own clause on Metadata.<key>, so a document must match every
        // pair to pass.
        if (model.Metadata != null && model.Metadata.Any())
        {
            foreach (var o in model.Metadata)
            {
                queryContainer = queryContainer && new MatchQuery
                {
                    Field = Infer.Field<NotificationEntity>(x => x.Metadata.Suffix(o.Key)),
                    Query = o.Value
                };
            
            }
        }
        if(model.ListTextSearch!= null && model.ListTextSearch.Any())
        {
            
           // Every text adds a separate multi-match clause, so a document must hit each text
           // somewhere in the six fields, though different texts may hit different fields.
           model.ListTextSearch.ForEach(txt =>
            {
                queryContainer = queryContainer && new MultiMatchQuery
                {
                    Fields = Infer.Field<NotificationEntity>(x => x.Title)
                    .And(Infer.Field<NotificationEntity>(x => x.Message))
                    .And(Infer.Field<NotificationEntity>(x => x.SearchKeywords))
                    .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("LicenseNo")))
                    .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("Construction")))
                    .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("ConstructionName"))),
                    Query = txt
                };
            });

        }
        if(!string.IsNullOrWhiteSpace(model.FullTextSearch))
        {
            
            // Uses the same six fields as the ListTextSearch clauses; both can apply together, and
            // every clause must match.
            queryContainer = queryContainer && new MultiMatchQuery
            {
                Fields = Infer.Field<NotificationEntity>(x => x.Title)
                .And(Infer.Field<NotificationEntity>(x => x.Message))
                .And(Infer.Field<NotificationEntity>(x => x.SearchKeywords))
                .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("LicenseNo")))
                .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("Construction")))
                .And(Infer.Field<NotificationEntity>(x => x.MetadataContent.Suffix("ConstructionName"))),
                Query = model.FullTextSearch
            };

        }
        // Never null, because the application-id clause is always added before any optional one.
        return queryContainer;
    }

    protected override async Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
    {
        // The client is built from the resolved settings, and a connection attempt is awaited
        // before the client is returned to the caller.
        var esClient = ElasticUtils.BuildClient(settings);
        await ElasticUtils.TryConnectToES(esClient);
        return esClient;
    }
    
}
