// Stand-in for the metadata service: keys and paged queries over a dataset's metadata instances.
// An instance is {id, name, ancestorIds (nearest ancestor first), hasChildren, properties, geometry};
// a property leaf is an object holding "value".
using System.Text.Json.Nodes;

namespace CloudService;

static class MetadataQuery
{
    static readonly string[] k_Fields = { "id", "name", "ancestorIds", "hasChildren", "geometry" };

    /// <summary>
    /// The dotted paths of every property leaf, e.g. "Identity.Name".
    /// </summary>
    public static IEnumerable<string> Keys(JsonArray instances)
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var instance in instances)
            AddKeys(instance?["properties"] as JsonObject, "", keys);
        return keys;
    }

    static void AddKeys(JsonObject? node, string prefix, SortedSet<string> keys)
    {
        if (node == null)
            return;
        foreach (var (name, child) in node)
        {
            if (child is not JsonObject childObject)
                continue;
            if (childObject.ContainsKey("value"))
                keys.Add(prefix + name);
            else
                AddKeys(childObject, prefix + name + ".", keys);
        }
    }

    /// <summary>
    /// Filters by ids, ancestor (within maxDepth) and where conditions, then answers one page of
    /// <paramref name="limit"/> matches from the offset in <paramref name="cursor"/>; next is null on the last page.
    /// </summary>
    public static JsonObject Run(JsonArray instances, JsonObject request, int limit, string? cursor)
    {
        var ids = (request["ids"] as JsonArray)?.Select(i => (string?)i).ToHashSet();
        var parentId = (string?)request["parentId"];
        var maxDepth = (int?)request["maxDepth"] ?? int.MaxValue;
        var selectedKeys = (request["selectedKeys"] as JsonArray)?.Select(k => (string)k!).ToList();
        var fields = (request["fields"] as JsonArray)?.Select(f => ((string)f!).ToLowerInvariant()).ToHashSet();
        var conditions = (request["whereConditions"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();

        var matches = instances.OfType<JsonObject>().Where(instance =>
            (ids == null || ids.Count == 0 || ids.Contains((string?)instance["id"])) &&
            (parentId == null || HasAncestor(instance, parentId, maxDepth)) &&
            conditions.All(condition => Satisfies(instance, condition))).ToList();

        var offset = int.TryParse(cursor, out var value) ? value : 0;
        var results = new JsonArray();
        foreach (var instance in matches.Skip(offset).Take(limit))
        {
            var result = new JsonObject();
            foreach (var field in k_Fields)
            {
                if (fields == null || fields.Contains(field.ToLowerInvariant()))
                    result[field] = instance[field]?.DeepClone();
            }
            result["requestedMetadata"] = Select(instance["properties"] as JsonObject, selectedKeys);
            results.Add(result);
        }
        var next = offset + limit < matches.Count ? (offset + limit).ToString() : null;
        return new JsonObject { ["results"] = results, ["next"] = next };
    }

    static bool HasAncestor(JsonObject instance, string parentId, int maxDepth)
    {
        var ancestors = (instance["ancestorIds"] as JsonArray)?.Select(a => (string?)a).ToList() ?? new();
        var depth = ancestors.IndexOf(parentId) + 1;
        return depth > 0 && depth <= maxDepth;
    }

    /// <summary>
    /// With a value, Equals/NotEquals compare the node at the path; without one, Equals means the path does not
    /// exist and NotEquals that it does.
    /// </summary>
    static bool Satisfies(JsonObject instance, JsonObject condition)
    {
        JsonNode? node = instance["properties"];
        foreach (var segment in (condition["path"] as JsonArray ?? new JsonArray()).Select(s => (string)s!))
            node = (node as JsonObject)?[segment];

        var value = (string?)condition["value"];
        var equals = value == null ? node == null : node is JsonValue && node.ToString() == value;
        return (string?)condition["operator"] == "NotEquals" ? !equals : equals;
    }

    /// <summary>
    /// All properties when no keys are selected, otherwise only the subtrees at the selected dotted paths.
    /// </summary>
    static JsonObject Select(JsonObject? properties, List<string>? selectedKeys)
    {
        if (properties == null)
            return new JsonObject();
        if (selectedKeys == null)
            return (JsonObject)properties.DeepClone();

        var selected = new JsonObject();
        foreach (var key in selectedKeys)
        {
            var segments = key.Split('.');
            JsonNode? source = properties;
            foreach (var segment in segments)
                source = (source as JsonObject)?[segment];
            if (source == null)
                continue;

            var target = selected;
            foreach (var segment in segments[..^1])
                target = (JsonObject)(target[segment] ??= new JsonObject());
            target[segments[^1]] = source.DeepClone();
        }
        return selected;
    }
}
