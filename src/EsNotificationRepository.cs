/*
 * Stores and queries notification documents in Elasticsearch. Each application id is resolved to
 * its own connection settings and index. Every public method first looks up the setting for the
 * application and returns 0 or null when there is none; otherwise it builds a fresh client and
 * sends one request. Reads share BuildQueryContainer, which turns a NotificationQueryModel into an
 * AND of filters that always includes the application id. Counting adds an unread filter, listing
 * sorts newest first, and paging is handed to GetPagedAsync, while DeleteManyAsync first lists
 * matches through ListAllAsync and then deletes them by id.
 */
using System.Linq.Expressions;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Enums;
using GALREVAN.NotificationService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using Microsoft.Extensions.Logging;
using LinqKit;
using Nest;

namespace GALREVAN.NotificationService.Business;

/// <summary>
/// Implements INotificationRepository over ElasticSearchServiceBase, which supplies the
/// BuildIndexName call used by every method; BuildClient is overridden at the end of the class.
/// </summary>
public class EsNotificationRepository(
    INotificationSettingResolver notificationServiceSettingsResolver,
    ILogger<NotificationService> logger) : ElasticSearchServiceBase, INotificationRepository
{
    /// <summary>
    /// Resolves settings keyed by the application id as a string; a null result makes each method
    /// stop before touching Elasticsearch.
    /// </summary>
    private readonly INotificationSettingResolver _notificationSettingResolver = notificationServiceSettingsResolver;
    protected readonly ILogger<NotificationService> _logger = logger;

    /// <summary>
    /// Passes a model with only OwnerId set, so the application, owner and unread conditions are
    /// the only filters applied.
    /// </summary>
    public async Task<long> GetUnreadNotificationCountByOwnerAsync(Guid applicationId, string ownerId)
    {
        var query = new NotificationQueryModel() { OwnerId = ownerId };
        return await GetUnreadNotificationCountAsync(applicationId, query);
    }
    public async Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel model)
    {
        // Without settings for the application there is no index to count in, so the count is 0.
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return 0;
        }

        var indexName = BuildIndexName(setting) ?? "";

        var esClient = await BuildClient(setting);
        var queryContainer = BuildQueryContainer(applicationId, model);

        _logger.LogError($"GetUnreadNotificationCountAsync,ElasticSearchUrl={setting.ElasticSearchUrl},IndexName={setting.IndexName}");

        // Adds the unread condition to the caller's filters; if the model also asks for IsRead
        // true, both must hold and the count is 0.
        queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.IsRead), Query = "false" };

        // A count request returns just the number of matching documents, not the documents
        // themselves.
        var request = new CountRequest<NotificationEntity>(indexName)
        {
            Query = new BoolQuery()
            {
                Must = [queryContainer],
            },
        };

        var result = await esClient.CountAsync(request);
        return result.Count;
    }
    /// <summary>
    /// Returns every match up to the size cap, newest first; a null model lists all notifications
    /// of the application.
    /// </summary>
    public virtual async Task<IEnumerable<NotificationEntity>?> ListAllAsync(Guid applicationId, NotificationQueryModel? queryModel)
    {
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return null;
        }

        var indexName = BuildIndexName(setting) ?? "";
        var esClient = await BuildClient(setting);
        var queryContainer = BuildQueryContainer(applicationId, queryModel ?? new NotificationQueryModel());

        var request = new SearchRequest<NotificationEntity>(indexName)
        {
            Query = new BoolQuery()
            {
                Must = [queryContainer],
            },
            Sort = new List<ISort>
            {
               new FieldSort
                {
                    Field = Infer.Field<NotificationEntity>(x=>x.CreatedAt),
                    Order = SortOrder.Descending,
                }
            },
            // Elasticsearch returns 10 hits unless a size is given; 10000 is the most that one search
            // may return by default (index.max_result_window).
            Size = 10000,
        };

        var queryResult = await esClient.SearchAsync<NotificationEntity>(request);
        return queryResult.Documents;
    }

    /// <summary>
    /// Uses the same query and newest-first sort as ListAllAsync but sets no size; GetPagedAsync
    /// takes the page details from the model.
    /// </summary>
    public virtual async Task<Pagination<NotificationEntity>?> GetAllAsync(Guid applicationId, NotificationQueryModel model)
    {
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return null;
        }

        var indexName = BuildIndexName(setting) ?? "";
        var esClient = await BuildClient(setting);
        var queryContainer = BuildQueryContainer(applicationId, model);

        var request = new SearchRequest<NotificationEntity>(indexName)
        {
            Query = new BoolQuery()
            {
                Must = [queryContainer],
            },
            Sort = new List<ISort>
            {
               new FieldSort
                {
                    Field = Infer.Field<NotificationEntity>(x=>x.CreatedAt),
                    Order = SortOrder.Descending,
                }
            },
        };

        return await esClient.GetPagedAsync(request, model);
    }

    /// <summary>
    /// Fetches one document directly by its id in the application's index rather than searching;
    /// Source is null when no document has that id.
    /// </summary>
    public virtual async Task<NotificationEntity?> FindAsync(Guid applicationId, string notificationId)
    {
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return null;
        }

        var indexName = BuildIndexName(setting) ?? "";
        var esClient = await BuildClient(setting);
        var response = await esClient.GetAsync<NotificationEntity>(new GetRequest<NotificationEntity>(indexName, notificationId));
        return response.Source;
    }

    public virtual async Task<IEnumerable<NotificationEntity>?> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications)
    {
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return null;
        }

        var indexName = BuildIndexName(setting) ?? "";
        var esClient = await BuildClient(setting);

        // Refresh True makes the indexed documents visible to searches as soon as the bulk call
        // returns, so a following list or count already sees them.
        var bulkRequest = new BulkRequest()
        {
            Refresh = Elasticsearch.Net.Refresh.True,
            Operations = new List<IBulkOperation>()
        };

        foreach (var notification in notifications)
        {
            // A notification without an id gets a new Guid written into the entity itself, so the
            // returned collection carries the stored ids; an existing id makes the bulk index
            // replace the document with that id.
            if (string.IsNullOrEmpty(notification.Id))
            {
                notification.Id = Guid.NewGuid().ToString();
            }
            var operation = new BulkIndexOperation<NotificationEntity>(notification)
            {
                Id = notification.Id,
                Index = indexName
            };
            bulkRequest.Operations.Add(operation);
        }

        var bulkResponse = await esClient.BulkAsync(bulkRequest);
        // A failed bulk response is only logged; the same notifications are still returned to the
        // caller.
        if (!bulkResponse.IsValid)
        {
            Serilog.Log.Error(bulkResponse.ToString());
        }

        return notifications;
    }

    public virtual async Task<IEnumerable<NotificationEntity>> DeleteManyAsync(Guid applicationId, NotificationQueryModel queryModel)
    {
        var setting = _notificationSettingResolver.GetSetting(applicationId.ToString());
        if (setting == null)
        {
            return null;
        }

        var esClient = await BuildClient(setting);

        // Reuses ListAllAsync, so the same filters and the 10000 cap decide what is deleted; only
        // the ids of the found notifications are used.
        var notifications = await ListAllAsync(applicationId, queryModel);

        var lsId = notifications.Select(x => x.Id);
        // NEST refuses to build a bulk delete of no ids, so a query that matches nothing ends here.
        if (!lsId.Any())
        {
            return notifications;
        }

        // Each entity sent for deletion carries nothing but its id.
        var response = await esClient.DeleteManyAsync(lsId.Select(x => new NotificationEntity() { Id = x }));

        // Only the notifications whose delete succeeded are returned as removed.
        var removedIds = response.Items.Where(item => item.IsValid).Select(item => item.Id).ToHashSet();
        return notifications.Where(x => removedIds.Contains(x.Id));
    }

    /// <summary>
    /// Builds one conjunction. It starts from null, and each &amp;= adds a condition while NEST
    /// treats the null side as absent, so the result is a bool query whose parts must all match.
    /// The application id is always included, so results never cross applications; every other
    /// filter applies only when its model value is set.
    /// </summary>
    protected virtual QueryContainer BuildQueryContainer(Guid applicationId, NotificationQueryModel model)
    {
        QueryContainer queryContainer = null;

        queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.ApplicationId), Query = applicationId.ToString() };


        if (!string.IsNullOrWhiteSpace(model.OwnerId))
        {
            // The keyword subfield matches the whole owner id exactly rather than its analyzed
            // words; the sender and object filters below use the same form.
            queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.OwnerId.Suffix("keyword")), Query = model.OwnerId };
        }

        if (!string.IsNullOrWhiteSpace(model.SenderId))
        {
            queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.CreatedByUserId.Suffix("keyword")), Query = model.SenderId };
        }

        if (model.Id != null)
        {
            // With 100 percent minimum should match, every token of the given id must appear in
            // the Id field.
            queryContainer &= new MatchQuery()
            {
                Field = Infer.Field<NotificationEntity>(x => x.Id),
                Query = model.Id.Value.ToString(),
                MinimumShouldMatch = Nest.MinimumShouldMatch.Percentage(100)
            };
        }

        if (model.ListId != null && model.ListId.Any())
        {
            // The keyword subfield holds each whole id, so a notification matches if its id is any
            // one of the list.
            queryContainer &= new TermsQuery() { Field = Infer.Field<NotificationEntity>(x => x.Id.Suffix("keyword")), Terms = model.ListId.Select(x => x.ToString()) };
        }

        // A state of All or below means "any state" and adds no filter.
        if (model.State != null && model.State.Value > NotificationState.All)
        {
            queryContainer &= new TermQuery() { Field = Infer.Field<NotificationEntity>(x => x.State), Value = model.State };
        }

        if (!string.IsNullOrWhiteSpace(model.ObjectId))
        {
            queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.ObjectId.Suffix("keyword")), Query = model.ObjectId };
        }

        if (model.IsRead != null)
        {
            queryContainer &= new TermQuery() { Field = Infer.Field<NotificationEntity>(x => x.IsRead), Value = model.IsRead };
        }

        if (model.IsSentToDevices != null)
        {
            queryContainer &= new TermQuery() { Field = Infer.Field<NotificationEntity>(x => x.IsSentToDevices), Value = model.IsSentToDevices };
        }

        // A date filter is added only when both dates are set and DateFrom is earlier than DateTo;
        // equal or reversed dates add none. Both ends are inclusive and formatted as days only, so
        // any time of day on either value is dropped.
        if (model.DateFrom != null)
        {
            if (model.DateTo != null)
            {
                if (model.DateFrom < model.DateTo)
                {
                    var dateTimeFormat = "yyyy-MM-dd";
                    queryContainer &= new DateRangeQuery
                    {
                        Name = "createat_query",
                        Field = Infer.Field<NotificationEntity>(d => d.CreatedAt),
                        GreaterThanOrEqualTo = model.DateFrom.Value.ToString(dateTimeFormat),
                        LessThanOrEqualTo = model.DateTo.Value.ToString(dateTimeFormat),
                        Format = dateTimeFormat
                    };
                }
            }
        }


        if (model.Modules != null && model.Modules.Any())
        {
            // Modules are joined with spaces into one match query, which matches if any of its
            // terms is found, so modules A and B match a notification in either module.
            queryContainer &= new MatchQuery() { Field = Infer.Field<NotificationEntity>(x => x.Module), Query = string.Join(" ", model.Modules) };
        }

        if (model.Metadata != null && model.Metadata.Any())
        {
            foreach (var item in model.Metadata)
            {
                // Each metadata pair targets the Metadata subfield named by its key, and every
                // pair must match.
                queryContainer &= new MatchQuery()
                {
                    Field = Infer.Field<NotificationEntity>(x => x.Metadata.Suffix(item.Key)),
                    Query = item.Value
                };
            }
        }

        if (model.ListTextSearch != null && model.ListTextSearch.Any())
        {
            // Each text must match in at least one of the listed fields, and all texts must match;
            // with texts x and y, a notification needs both somewhere in those fields.
            model.ListTextSearch.ForEach(txt =>
            {
                queryContainer &= new MultiMatchQuery()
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

        if (!string.IsNullOrWhiteSpace(model.FullTextSearch))
        {
            // FullTextSearch adds one more such condition over the same fields, combined by AND
            // with any ListTextSearch terms.
            queryContainer &= new MultiMatchQuery()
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

        return queryContainer;
    }

    /// <summary>
    /// Creates a new client from the settings on every call and tries to connect before returning
    /// it, so each repository method works with its own client.
    /// </summary>
    protected override async Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
    {
        var esClient = ElasticUtils.BuildClient(settings);
        await ElasticUtils.TryConnectToES(esClient);
        return esClient;
    }
}
