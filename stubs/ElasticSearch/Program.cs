// Stand-in for an Elasticsearch 7 server: it serves just the requests this project sends (bulk, get,
// search, count) and keeps the documents of each index in memory, as the JSON that was sent.
using System.Text.Json.Nodes;

ElasticSearchStandIn.Build(args).Run();

public static class ElasticSearchStandIn
{
    /// <summary>
    /// The stand-in's app, on the URL that --urls gives, else http://localhost:9200.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:9200");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        // Writes land in these dictionaries at once, so searches see them immediately;
        // Elasticsearch shows new documents to search only after a refresh.
        var indices = new Dictionary<string, Dictionary<string, JsonNode>>();
        Dictionary<string, JsonNode> Index(string name)
            => indices.TryGetValue(name, out var index) ? index : indices[name] = [];

        app.Use((context, next) =>
        {
            context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
            return next(context);
        });
        app.MapMethods("/", ["HEAD"], () => Results.Ok());
        app.MapGet("/", () => new JsonObject { ["version"] = new JsonObject { ["number"] = "7.17.0" } });

        async Task<IResult> Bulk(HttpRequest request, string? pathIndex)
        {
            var lines = (await new StreamReader(request.Body).ReadToEndAsync())
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var items = new JsonArray();
            lock (indices)
            {
                for (var i = 0; i < lines.Length; i++)
                {
                    var (action, meta) = JsonNode.Parse(lines[i])!.AsObject().First();
                    var indexName = (string?)meta!["_index"] ?? pathIndex!;
                    var id = (string)meta["_id"]!;
                    var index = Index(indexName);
                    var item = new JsonObject { ["_index"] = indexName, ["_type"] = "_doc", ["_id"] = id };
                    if (action == "delete")
                    {
                        var found = index.Remove(id);
                        item["status"] = found ? 200 : 404;
                        item["result"] = found ? "deleted" : "not_found";
                    }
                    else
                    {
                        var found = index.ContainsKey(id);
                        // Every action other than delete overwrites the document here, so a create
                        // on an existing id succeeds; Elasticsearch rejects that with a 409
                        // conflict.
                        index[id] = JsonNode.Parse(lines[++i])!;
                        item["status"] = found ? 200 : 201;
                        item["result"] = found ? "updated" : "created";
                    }
                    items.Add(new JsonObject { [action] = item });
                }
            }
            return Results.Json(new JsonObject { ["took"] = 0, ["errors"] = false, ["items"] = items });
        }
        app.MapPost("/_bulk", (HttpRequest request) => Bulk(request, null));
        app.MapPost("/{index}/_bulk", (HttpRequest request, string index) => Bulk(request, index));

        app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
        {
            lock (indices)
            {
                var found = Index(index).TryGetValue(id, out var source);
                var answer = new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = found };
                if (found)
                {
                    answer["_source"] = source!.DeepClone();
                }
                return Results.Json(answer, statusCode: found ? 200 : 404);
            }
        });

        List<(string Id, JsonNode Source)> Matches(string index, JsonObject body)
        {
            lock (indices)
            {
                // A search or count without a query fails here; Elasticsearch matches every
                // document in that case.
                return Index(index).Where(pair => Query.Matches(pair.Value, body["query"]!))
                    .Select(pair => (pair.Key, pair.Value.DeepClone())).ToList();
            }
        }
        app.MapPost("/{index}/_count", async (HttpRequest request, string index) =>
        {
            var body = await ReadBody(request);
            return Results.Json(new JsonObject { ["count"] = Matches(index, body).Count });
        });
        app.MapPost("/{index}/_search", async (HttpRequest request, string index) =>
        {
            var body = await ReadBody(request);
            IEnumerable<(string Id, JsonNode Source)> hits = Matches(index, body);
            var total = hits.Count();
            // Only the first sort clause is applied; Elasticsearch uses any further clauses as
            // tie-breakers.
            if (body["sort"]?[0] is JsonObject sort)
            {
                var (field, order) = sort.First();
                hits = (string?)order!["order"] == "desc"
                    ? hits.OrderByDescending(hit => Query.SortKey(hit.Source, field))
                    : hits.OrderBy(hit => Query.SortKey(hit.Source, field));
            }
            var page = hits.Skip((int?)body["from"] ?? 0).Take((int?)body["size"] ?? 10)
                .Select(hit => (JsonNode)new JsonObject { ["_index"] = index, ["_id"] = hit.Id, ["_source"] = hit.Source });
            return Results.Json(new JsonObject
            {
                ["took"] = 0,
                ["timed_out"] = false,
                ["hits"] = new JsonObject
                {
                    ["total"] = new JsonObject { ["value"] = total, ["relation"] = "eq" },
                    ["hits"] = new JsonArray(page.ToArray()),
                },
            });
        });
        return app;
    }

    private static async Task<JsonObject> ReadBody(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return text.Length == 0 ? [] : JsonNode.Parse(text)!.AsObject();
    }
}
