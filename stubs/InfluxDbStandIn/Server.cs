// Stand-in for an InfluxDB 2 server: orgs, buckets and their shards held in memory, answering the
// HTTP API calls that the backup code and InfluxDB.Client make. A shard holds the line protocol
// written into its bucket. Start: dotnet run --project stubs/InfluxDbStandIn -- PORT [ORG] [TOKEN]
using System.Text;
using System.Text.Json.Nodes;

namespace InfluxDbStandIn;

public static class Server
{
    public static void Main(string[] args) =>
        Build(int.Parse(args[0]), args.ElementAtOrDefault(1) ?? "taldaren", args.ElementAtOrDefault(2) ?? "taldaren-token").Run();

    public static WebApplication Build(int port, string orgName, string token)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new Store(orgName);

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Token " + token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/api/v2/orgs", (string? org) => store.Locked(() => new JsonObject
        {
            ["orgs"] = new JsonArray(store.Orgs.Where(x => org == null || x.Value == org)
                .Select(x => (JsonNode)new JsonObject { ["id"] = x.Key, ["name"] = x.Value }).ToArray())
        }));

        app.MapGet("/api/v2/buckets", (string? orgID, string? name) => store.Locked(() => new JsonObject
        {
            ["links"] = new JsonObject { ["self"] = "/api/v2/buckets" },
            ["buckets"] = new JsonArray(store.Buckets.Values
                .Where(x => (orgID == null || x.OrgId == orgID) && (name == null || x.Name == name))
                .Select(x => (JsonNode)x.ToJson()).ToArray())
        }));

        // Any retentionRules in the body are ignored, and the bucket always reports one expire
        // rule of 0 seconds, unlike InfluxDB, which keeps the rules it is given.
        app.MapPost("/api/v2/buckets", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            return store.Locked(() =>
            {
                var orgId = (string)body["orgID"]!;
                var name = (string)body["name"]!;
                return store.Find(orgId, name) != null
                    ? Results.Conflict(new JsonObject { ["message"] = $"bucket with name {name} already exists" })
                    : Results.Created((string?)null, store.AddBucket(orgId, name, (string?)body["description"] ?? "").ToJson());
            });
        });

        // Only name is changed here; InfluxDB also applies description and retentionRules sent in
        // a PATCH.
        app.MapMethods("/api/v2/buckets/{id}", ["PATCH"], async (string id, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            return store.Locked(() =>
            {
                if (!store.Buckets.TryGetValue(id, out var bucket)) return Results.NotFound();
                bucket.Name = (string?)body["name"] ?? bucket.Name;
                bucket.UpdatedAt = DateTime.UtcNow;
                return Results.Ok(bucket.ToJson());
            });
        });

        app.MapDelete("/api/v2/buckets/{id}", (string id) => store.Locked(() =>
        {
            if (!store.Buckets.Remove(id, out var bucket)) return Results.NotFound();
            foreach (var shard in bucket.Groups.SelectMany(x => x.Shards))
            {
                store.Shards.Remove(shard);
            }
            return Results.NoContent();
        }));

        // The body is appended to the bucket's last shard as raw bytes, with a newline added if
        // missing, and line protocol is never parsed; InfluxDB parses each point and answers 400
        // to malformed lines.
        app.MapPost("/api/v2/write", async (string org, string bucket, HttpRequest request) =>
        {
            using var memory = new MemoryStream();
            await request.Body.CopyToAsync(memory);
            var lines = memory.ToArray();
            return store.Locked(() =>
            {
                var orgId = store.Orgs.FirstOrDefault(x => x.Key == org || x.Value == org).Key;
                var target = store.Buckets.TryGetValue(bucket, out var byId) ? byId : store.Find(orgId, bucket);
                if (target == null) return Results.NotFound(new JsonObject { ["message"] = $"bucket {bucket} not found" });
                if (target.Groups.Count == 0)
                {
                    target.Groups.Add(new ShardGroup(store.NextId(), DateTime.UtcNow, [store.AddShard()]));
                }
                var shard = target.Groups[^1].Shards[^1];
                store.Shards[shard] = [.. store.Shards[shard], .. lines, .. lines.LastOrDefault() == '\n' ? Array.Empty<byte>() : "\n"u8.ToArray()];
                return Results.NoContent();
            });
        });

        // kv and sql are small JSON documents here, where InfluxDB sends binary snapshots of its
        // key-value and SQL metadata stores.
        app.MapGet("/api/v2/backup/metadata", () => store.Locked(() =>
        {
            var multipart = new MultipartFormDataContent();
            var kv = new JsonObject
            {
                ["orgs"] = new JsonArray(store.Orgs.Select(x => (JsonNode)new JsonObject { ["id"] = x.Key, ["name"] = x.Value }).ToArray()),
                ["buckets"] = new JsonArray(store.Buckets.Values.Select(x => (JsonNode)x.ToJson()).ToArray()),
            };
            var sql = new JsonObject { ["shards"] = new JsonObject(store.Shards.Select(x => KeyValuePair.Create(x.Key.ToString(), (JsonNode?)x.Value.Length))) };
            var manifests = new JsonArray(store.Buckets.Values.Select(x => (JsonNode)x.Manifest(store.Orgs[x.OrgId])).ToArray());
            multipart.Add(new StringContent(kv.ToJsonString()), "kv");
            multipart.Add(new StringContent(sql.ToJsonString()), "sql");
            multipart.Add(new StringContent(manifests.ToJsonString()), "buckets");
            return Results.Stream(stream => multipart.CopyToAsync(stream), multipart.Headers.ContentType!.ToString());
        }));

        // The shard's stored line-protocol bytes are sent as they are, not the archive of shard
        // data files that InfluxDB produces.
        app.MapGet("/api/v2/backup/shards/{id:int}", (int id) => store.Locked(() =>
            store.Shards.TryGetValue(id, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound()));

        app.MapPost("/api/v2/restore/bucketMetadata", async (HttpRequest request) =>
        {
            var info = (await JsonNode.ParseAsync(request.Body))!;
            return store.Locked(() =>
            {
                var orgId = (string)info["organizationID"]!;
                var name = (string)info["bucketName"]!;
                if (!store.Orgs.ContainsKey(orgId)) return Results.NotFound(new JsonObject { ["message"] = $"organization {orgId} not found" });
                if (store.Find(orgId, name) != null) return Results.Conflict(new JsonObject { ["message"] = $"bucket with name {name} already exists" });
                var bucket = store.AddBucket(orgId, name, (string?)info["description"] ?? "");
                var mappings = new JsonArray();
                foreach (var group in info["retentionPolicies"]!.AsArray().SelectMany(x => x!["shardGroups"]!.AsArray()))
                {
                    var shards = new List<int>();
                    foreach (var shard in group!["shards"]!.AsArray())
                    {
                        var newId = store.AddShard();
                        shards.Add(newId);
                        mappings.Add(new JsonObject { ["oldId"] = (int)shard!["id"]!, ["newId"] = newId });
                    }
                    bucket.Groups.Add(new ShardGroup(store.NextId(), (DateTime?)group["startTime"] ?? DateTime.UtcNow, shards));
                }
                return Results.Ok(new JsonObject { ["id"] = bucket.Id, ["name"] = bucket.Name, ["shardMappings"] = mappings });
            });
        });

        app.MapPost("/api/v2/restore/shards/{id:int}", async (int id, HttpRequest request) =>
        {
            using var memory = new MemoryStream();
            await request.Body.CopyToAsync(memory);
            return store.Locked(() =>
            {
                if (!store.Shards.ContainsKey(id)) return Results.NotFound();
                store.Shards[id] = memory.ToArray();
                return Results.NoContent();
            });
        });

        return app;
    }

    private record ShardGroup(int Id, DateTime StartTime, List<int> Shards);

    private class Bucket(string id, string orgId, string name, string description)
    {
        public string Id { get; } = id;
        public string OrgId { get; } = orgId;
        public string Name { get; set; } = name;
        public string Description { get; } = description;
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public List<ShardGroup> Groups { get; } = new();

        public JsonObject ToJson() => new()
        {
            ["id"] = Id,
            ["orgID"] = OrgId,
            ["type"] = "user",
            ["description"] = Description,
            ["name"] = Name,
            ["retentionRules"] = new JsonArray(new JsonObject { ["type"] = "expire", ["everySeconds"] = 0, ["shardGroupDurationSeconds"] = 604800 }),
            ["createdAt"] = CreatedAt,
            ["updatedAt"] = UpdatedAt,
            ["links"] = new JsonObject { ["self"] = $"/api/v2/buckets/{Id}", ["org"] = $"/api/v2/orgs/{OrgId}" },
            ["labels"] = new JsonArray(),
        };

        public JsonObject Manifest(string orgName) => new()
        {
            ["organizationID"] = OrgId,
            ["organizationName"] = orgName,
            ["bucketID"] = Id,
            ["bucketName"] = Name,
            ["description"] = Description,
            ["defaultRetentionPolicy"] = "autogen",
            ["retentionPolicies"] = new JsonArray(new JsonObject
            {
                ["name"] = "autogen",
                ["replicaN"] = 1,
                ["duration"] = 0,
                ["shardGroupDuration"] = 604800000000000,
                ["shardGroups"] = new JsonArray(Groups.Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id,
                    ["startTime"] = x.StartTime,
                    ["endTime"] = x.StartTime.AddDays(7),
                    ["shards"] = new JsonArray(x.Shards.Select(y => (JsonNode)new JsonObject { ["id"] = y, ["shardOwners"] = new JsonArray() }).ToArray()),
                }).ToArray()),
                ["subscriptions"] = new JsonArray(),
            }),
        };
    }

    private class Store
    {
        private int lastId;

        public Store(string orgName) => Orgs[NextId().ToString("x16")] = orgName;

        public Dictionary<string, string> Orgs { get; } = new();
        public Dictionary<string, Bucket> Buckets { get; } = new();
        public Dictionary<int, byte[]> Shards { get; } = new();

        public int NextId() => ++lastId;

        public T Locked<T>(Func<T> action)
        {
            lock (this)
            {
                return action();
            }
        }

        public Bucket? Find(string? orgId, string name) => Buckets.Values.FirstOrDefault(x => x.OrgId == orgId && x.Name == name);

        public Bucket AddBucket(string orgId, string name, string description)
        {
            var bucket = new Bucket(NextId().ToString("x16"), orgId, name, description);
            Buckets[bucket.Id] = bucket;
            return bucket;
        }

        public int AddShard()
        {
            var id = NextId();
            Shards[id] = [];
            return id;
        }
    }
}
