// Stand-in for an Elasticsearch 7 server: evaluates the query clauses this project sends against a
// document's JSON, as Elasticsearch's default dynamic mapping would (text with a keyword subfield).
using System.Globalization;
using System.Text.Json.Nodes;

public static class Query
{
    public static bool Matches(JsonNode document, JsonNode query)
    {
        var (kind, body) = query.AsObject().First();
        switch (kind)
        {
            case "bool":
                return body!["must"]!.AsArray().All(clause => Matches(document, clause!));
            case "match":
                var (field, match) = body!.AsObject().First();
                return Match(document, field, Text(match!["query"]), (string?)match["minimum_should_match"] == "100%");
            case "multi_match":
                return body!["fields"]!.AsArray().Any(name => Match(document, (string)name!, Text(body["query"]), false));
            case "term":
                var (termField, term) = body!.AsObject().First();
                return JsonNode.DeepEquals(Field(document, termField), term!["value"]);
            case "terms":
                var (termsField, terms) = body!.AsObject().First();
                return terms!.AsArray().Any(value => Match(document, termsField, Text(value), true));
            case "range":
                var (rangeField, range) = body!.AsObject().First();
                // Both bounds are days, so the value is compared by its day and both are inclusive.
                var day = Date(Field(document, rangeField))?.Date;
                return day >= Date(range!["gte"]) && day <= Date(range["lte"]);
            default:
                throw new NotSupportedException($"The stand-in doesn't serve the query '{kind}'.");
        }
    }

    public static (DateTime?, string?) SortKey(JsonNode document, string field)
    {
        var value = Field(document, field);
        return (Date(value), Text(value));
    }

    /// <summary>
    /// A field ending in .keyword compares the whole value; any other compares tokens, any one of
    /// the query's, or all of them.
    /// </summary>
    private static bool Match(JsonNode document, string field, string? text, bool all)
    {
        if (field.EndsWith(".keyword"))
        {
            var whole = Text(Field(document, field[..^".keyword".Length]));
            return whole != null && whole == text;
        }
        var value = Text(Field(document, field));
        if (value == null || text == null)
        {
            return false;
        }
        var tokens = Tokens(value);
        var queryTokens = Tokens(text);
        return all ? queryTokens.Length > 0 && queryTokens.All(tokens.Contains) : queryTokens.Any(tokens.Contains);
    }

    /// <summary>
    /// Splits lowercase text at every character that is not a letter or digit, as the standard
    /// analyzer does.
    /// </summary>
    private static string[] Tokens(string text)
        => text.ToLowerInvariant().Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The value at a dotted path, such as metadata.LicenseNo; null when any step is missing.
    /// </summary>
    private static JsonNode? Field(JsonNode document, string path)
        => path.Split('.').Aggregate((JsonNode?)document, (node, step) => node is JsonObject parent ? parent[step] : null);

    private static string? Text(JsonNode? value)
        => value is JsonValue ? value.ToString() : null;

    /// <summary>
    /// A date value in UTC, read as UTC when it has no offset.
    /// </summary>
    private static DateTime? Date(JsonNode? value)
        => DateTimeOffset.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.UtcDateTime : null;
}
