/*
 * Backs up InfluxDB buckets over the HTTP API and restores them from a folder. BackupAsync buffers
 * each named part of the multipart metadata response and passes them to BackupResult. BackupResult
 * parses the "buckets" part into BucketInfo records, downloads one bucket's shards and writes
 * parts and shards to files. RestoreAsync reads those files back: it patches the manifest with
 * organization and bucket fields, posts it, then uploads each old shard to the new shard id the
 * server returns. Every request goes through one shared HttpClient, which this object disposes.
 */
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TALDAREN.Data.Stressing;

/// <summary>
/// https://docs.influxdata.com/influxdb/cloud/backup-restore/backup/#backup-files
/// </summary>
public class InfluxDbBackupRestore(HttpClient client, string org, InfluxDB.Client.InfluxDBClient influxDBClient) : IDisposable
{
    /// <summary>
    /// Every request uses a relative path, so this client needs a BaseAddress. BackupResult shares
    /// the same instance.
    /// </summary>
    public HttpClient Client { get; } = client;
    /// <summary>
    /// Used only during restore, to look up the organization id by name.
    /// </summary>
    public InfluxDB.Client.InfluxDBClient InfluxDBClient { get; } = influxDBClient;

    /// <summary>
    /// Organization name passed to FindOrganizationsAsync; the first match's Id is written into the
    /// restored manifest.
    /// </summary>
    public string Org { get; } = org;

    /// <summary>
    /// https://docs.influxdata.com/influxdb/cloud/backup-restore/backup/#backup-with-http
    /// </summary>
    public async Task<BackupResult> BackupAsync()
    {
        // The response is not disposed here; BackupResult takes ownership and releases it in its
        // Dispose. The status code is not checked before parsing.
        var msg = await Client.GetAsync("/api/v2/backup/metadata");
        // The boundary comes from the Content-Type header with quotes removed, so boundary="abc"
        // yields abc.
        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(msg.Content.Headers.ContentType?.ToString()).Boundary).Value;
        var reader = new MultipartReader(boundary, await msg.Content.ReadAsStreamAsync());
        var contents = new Dictionary<string, Stream>();
        // MultipartReader reads forward only, and a section body is no longer readable after the
        // next section is requested. That is why each body is copied before moving on.
        var section = await reader.ReadNextSectionAsync();
        while (section != null)
        {
            // Sections whose Content-Disposition cannot be parsed are skipped and never stored.
            if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
            {
                var memoryStream = new MemoryStream();
                await section.Body.CopyToAsync(memoryStream);
                // The copy is rewound so consumers read the buffered part from its start.
                memoryStream.Seek(0, SeekOrigin.Begin);
                // The key is the part name without quotes, so name="kv" becomes kv. A repeated
                // name makes Dictionary.Add throw ArgumentException.
                contents.Add(contentDisposition.Name.Value.Trim('"'), memoryStream);
            }

            section = await reader.ReadNextSectionAsync();
        }

        return new BackupResult(msg, contents, Client);
    }

    public async Task<bool> RenameAsync(string oldBucket, string newBucket)
    {
        // Returns false only when no bucket with that name is found.
        var bucket = await GetBucketAsync(oldBucket);

        if (bucket == null) return false;
        // Only the name changes; id, org, rules and the other fields are sent back as they were
        // read.
        bucket = bucket with { Name = newBucket };
        var str = JsonSerializer.Serialize(bucket);
        using var content = new StringContent(str);
        using var message = await Client.PatchAsync($"/api/v2/buckets/{bucket.Id}", content);
        // This throws on any non-success status, so after the request the method either returns
        // true or throws.
        message.EnsureSuccessStatusCode();

        return message.IsSuccessStatusCode;
    }

    public async Task<Bucket?> GetBucketAsync(string bucketName)
    {
        // The unfiltered bucket listing is searched first; the per-organization search below runs
        // only when the name is not in it.
        var msg = await Client.GetAsync("/api/v2/buckets");
        using (msg)
        {
            var json = await msg.Content.ReadFromJsonAsync<BucketItem>();
            var bucket = json.Buckets.FirstOrDefault(x => x.Name == bucketName);

            if (bucket != null)
            {
                return bucket;
            }
        }

        var orgs = await GetOrgsAsync(Client);
        foreach (var org in orgs)
        {
            // Each organization is queried separately with limit=100, so only the first 100
            // buckets of each are searched.
            using var orgMsg = await Client.GetAsync($"/api/v2/buckets?orgID={org}&limit=100");
            var json = await orgMsg.Content.ReadFromJsonAsync<BucketItem>();
            var bucket = json.Buckets.FirstOrDefault(x => x.Name == bucketName);

            if (bucket != null)
            {
                return bucket;
            }
        }

        // Null means the name matched in neither the default listing nor any organization's
        // listing.
        return null;
    }

    /// <summary>
    /// Collects the "id" of every entry in the "orgs" array. GetProperty throws
    /// KeyNotFoundException if either property is absent.
    /// </summary>
    private async Task<List<string>> GetOrgsAsync(HttpClient client)
    {
        using var res = await client.GetAsync("/api/v2/orgs");
        using var con = JsonDocument.Parse(await res.Content.ReadAsStringAsync());

        var ret = new List<string>();
        foreach (var orgJson in con.RootElement.GetProperty("orgs").EnumerateArray())
        {
            var id = orgJson.GetProperty("id").GetString();
            ret.Add(id!);
        }

        return ret;
    }

    public async Task<bool> DeleteAsync(string bucketName)
    {
        var bucket = await GetBucketAsync(bucketName);

        if (bucket == null) return false;
        // Same contract as RenameAsync: false when the bucket is missing, otherwise true or an
        // exception.
        using var message = await Client.DeleteAsync($"/api/v2/buckets/{bucket.Id}");
        message.EnsureSuccessStatusCode();
        return message.IsSuccessStatusCode;
    }

    public Task RestoreAsync(string folder, string projectId, Func<int, Stream>? shardInputs = null, string? newBucketName = null)
    {
        //.manifest
        var manifest = Directory.GetFiles(folder).FirstOrDefault(x => x.EndsWith(".manifest"));

        // A folder without a manifest completes without sending any request.
        if (manifest == null) return Task.CompletedTask;

        var info = File.ReadAllText(manifest);

        if (!string.IsNullOrEmpty(newBucketName))
        {
            // Round-tripping through BucketInfo keeps only the properties that record declares;
            // other JSON properties in the manifest are dropped.
            var tmp = JsonSerializer.Deserialize<BucketInfo>(info) with {BucketName = newBucketName};
            info = JsonSerializer.Serialize(tmp);
        }

        // By default, shard n is read from the file ".n" in the folder, matching SaveToFolderAsync
        // without nameConfig. A custom shardInputs is needed when files were renamed.
        return RestoreAsync(Client, projectId, info, !string.IsNullOrEmpty(newBucketName),
            shardInputs ?? (idx => File.OpenRead(Path.Combine(folder, $".{idx}"))));
    }

    private async Task RestoreAsync(HttpClient client, string projectId, string info, bool hasNewName, Func<int, Stream> shardInputs)
    {
        RestoreResult? result = null;

        // FindOrganizationsAsync returns a list; if it is empty, org[0] throws.
        var org = await InfluxDBClient.GetOrganizationsApi().FindOrganizationsAsync(org: Org);
        var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(info);
        jsonObj["organizationID"] = org[0].Id;

        // With a new name, the manifest's bucketID is kept. Without one, the bucket is named after
        // projectId and gets a fresh id: the first 16 of the 32 hex digits of a new Guid.
        if (!hasNewName)
        {
            jsonObj["bucketName"] = projectId;
            jsonObj["bucketID"] = Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        info = jsonObj.ToString();
        using (var content = new StringContent(info, System.Text.Encoding.UTF8, "application/json"))
        using (var rep = await client.PostAsync("/api/v2/restore/bucketMetadata", content))
        {
            // A rejected metadata restore throws before any shard is uploaded; the message
            // includes the status and the response body.
            if (!rep.IsSuccessStatusCode)
            {
                var err = await rep.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Fail to restore influxdb, code:{rep.StatusCode}, Err:{err}");
            }

            // The reply maps each shard id from the backup to the id the server created for it.
            result = await rep.Content.ReadFromJsonAsync<RestoreResult>();
        }

        // Shards upload one at a time, each stream disposed after its request. A failure throws
        // partway, leaving earlier shards already restored.
        foreach (var map in result.ShardMappings)
        {
            using var fs = shardInputs(map.OldId!.Value);
            using var content = new StreamContent(fs);
            using var rep = await client.PostAsync($"/api/v2/restore/shards/{map.NewId}", content);
            rep.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Disposes the shared client, so BackupResult instances created by this object can no longer
    /// fetch shards.
    /// </summary>
    public void Dispose() => Client.Dispose();

    /// <summary>
    /// Pairs a shard id with its still-open HTTP response.
    /// </summary>
    public class ShardResult(int id, HttpResponseMessage content) : IDisposable
    {
        public int Id { get; } = id;
        public HttpResponseMessage Content { get; } = content;
        public void Dispose() => Content.Dispose();
    }

    /// <summary>
    /// Holds the buffered parts of one metadata backup. It lazily parses the bucket list and
    /// fetches shards through the shared client.
    /// </summary>
    public class BackupResult(HttpResponseMessage message, Dictionary<string, Stream> multipartContents, HttpClient client)
        : IDisposable
    {
        public HttpClient Client { get; } = client;
        public HttpResponseMessage Message { get; } = message;

        public Dictionary<string, Stream> MultipartContents { get; } = multipartContents;

        /// <summary>
        /// Null means the "buckets" part has not been read yet. An empty string means the backup
        /// had no such part.
        /// </summary>
        private string bucketsContent;
        private List<BucketInfo>? bucketInfos;

        public async Task<List<BucketInfo>?> GetBucketInfoAsync()
        {
            var str = await GetBucketsContentAsync();
            if (string.IsNullOrEmpty(str)) return null;
            // Parsed once and cached; later calls return the same list.
            bucketInfos ??= JsonSerializer.Deserialize<List<BucketInfo>>(str);
            return bucketInfos;
        }

        public async Task<string> GetBucketsContentAsync()
        {
            if (bucketsContent != null) return bucketsContent;

            if (MultipartContents.ContainsKey("buckets"))
            {
                // StreamReader disposes the "buckets" part stream when it is disposed, so the text
                // is cached. The stream cannot be read a second time.
                using var reader = new StreamReader(MultipartContents["buckets"]);
                bucketsContent = await reader.ReadToEndAsync();
            }
            else
            {
                bucketsContent = string.Empty;
            }

            return bucketsContent;
        }

        public async Task<IList<ShardResult>> GetShardsAsync(string bucketName)
        {
            var bucketInfos = await GetBucketInfoAsync();
            if (bucketInfos == null) return Array.Empty<ShardResult>();
            // First throws InvalidOperationException when no bucket has that name.
            var info = bucketInfos.First(x => x.BucketName == bucketName);
            var results = new List<ShardResult>();
            // Flattens the shards of every shard group in every retention policy of the bucket.
            foreach (var item in info.RetentionPolicies.SelectMany(x => x.ShardGroups.SelectMany(y => y.Shards)))
            {
                // Each response is kept open inside a ShardResult, unbuffered so that a shard is
                // streamed to its file, and the caller disposes it.
                var re = await Client.GetAsync($"/api/v2/backup/shards/{item.Id}", HttpCompletionOption.ResponseHeadersRead);
                results.Add(new ShardResult(item.Id!.Value, re));
            }

            return results;
        }

        /// <summary>
        /// shard file can larger then 1GB
        /// </summary>
        public async Task SaveToFolderAsync(string path, string bucketName, Func<string, string>? nameConfig = null)
        {
            var info = await GetBucketInfoAsync();

            // An unknown bucket name returns without writing any file.
            if (info.All(x => x.BucketName != bucketName))
                return;

            foreach (var item in MultipartContents)
            {
                // Part names map to file names: kv to .bolt, sql to .sqlite, buckets to .manifest,
                // anything else to ".". nameConfig may rename each one.
                var name = GetExtensions(item.Key);
                var filePath = Path.Combine(path, nameConfig?.Invoke(name) ?? name);
                if (item.Key == "buckets")
                {
                    // The manifest gets only the chosen bucket's BucketInfo, not the whole list.
                    // This is the single object RestoreAsync reads back.
                    var content = JsonSerializer.Serialize(info.First(x => x.BucketName == bucketName));
                    await File.WriteAllTextAsync(filePath, content);
                    continue;
                }

                // FileMode.Create overwrites an existing file with the same name. The part is
                // rewound, as an earlier call may have read it to its end.
                using var fs = File.Open(filePath, FileMode.Create);
                item.Value.Seek(0, SeekOrigin.Begin);
                await item.Value.CopyToAsync(fs);
            }

            // Shard downloads start only after all metadata files are written.
            var shards = await GetShardsAsync(bucketName);

            foreach (var item in shards)
            {
                // Each shard response is disposed once its file is written.
                using (item)
                {
                    // Shard files are named "." plus the shard id, the pattern the default reader
                    // in RestoreAsync opens.
                    var name = $".{item.Id}";
                    var filePath = Path.Combine(path, nameConfig?.Invoke(name) ?? name);
                    using var fs = File.Open(filePath, FileMode.Create);
                    await item.Content.Content.CopyToAsync(fs);
                }
            }
        }

        private string GetExtensions(string name) =>
            name.Trim('"') switch
            {
                "kv" => ".bolt",
                "sql" => ".sqlite",
                "buckets" => ".manifest",
                _ => ".",
            };

        /// <summary>
        /// This disposes only the metadata response. The buffered part streams are not disposed
        /// here, and ShardResult responses are disposed by SaveToFolderAsync.
        /// </summary>
        public void Dispose() => Message.Dispose();
    }

    /// <summary>
    /// One retention policy in a bucket's backup metadata. Its shard groups list the shards to
    /// download.
    /// </summary>
    public record RetentionPolicy
    (
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("replicaN")] int? ReplicaN,
        [property: JsonPropertyName("duration")] object? Duration,
        [property: JsonPropertyName("shardGroupDuration")]
        object? ShardGroupDuration,
        [property: JsonPropertyName("shardGroups")] IReadOnlyList<ShardGroup>? ShardGroups,
        [property: JsonPropertyName("subscriptions")]
        IReadOnlyList<object>? Subscriptions
    );

    /// <summary>
    /// One bucket entry of the "buckets" part. It is also the whole content of a saved manifest.
    /// </summary>
    public record BucketInfo
    (
        [property: JsonPropertyName("organizationID")] string OrganizationID,
        [property: JsonPropertyName("organizationName")]
        string OrganizationName,
        [property: JsonPropertyName("bucketID")] string BucketID,
        [property: JsonPropertyName("bucketName")] string BucketName,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("defaultRetentionPolicy")]
        string DefaultRetentionPolicy,
        [property: JsonPropertyName("retentionPolicies")]
        IReadOnlyList<RetentionPolicy> RetentionPolicies
    );

    /// <summary>
    /// A shard in backup metadata; its Id names both the download request and the saved file.
    /// </summary>
    public record Shard
    (
        [property: JsonPropertyName("id")] int? Id,
        [property: JsonPropertyName("shardOwners")]
        IReadOnlyList<object> ShardOwners
    );

    public record ShardGroup
    (
        [property: JsonPropertyName("id")] int? Id,
        [property: JsonPropertyName("startTime")]
        DateTime? StartTime,
        [property: JsonPropertyName("endTime")]
        DateTime? EndTime,
        [property: JsonPropertyName("shards")] IReadOnlyList<Shard> Shards
    );

    /// <summary>
    /// Reply to the bucket metadata restore; only ShardMappings is used.
    /// </summary>
    public record RestoreResult
    (
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("shardMappings")]
        IReadOnlyList<ShardMapping> ShardMappings
    );

    /// <summary>
    /// OldId selects the input stream; NewId is the restore target.
    /// </summary>
    public record ShardMapping(
        [property: JsonPropertyName("oldId")] int? OldId,
        [property: JsonPropertyName("newId")] int? NewId
    );

    /// <summary>
    /// A bucket as returned by the buckets listing. RenameAsync sends it back in its PATCH request.
    /// </summary>
    public record Bucket(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("orgID")] string OrgID,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("description")]
        string Description,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("retentionRules")]
        IReadOnlyList<RetentionRule> RetentionRules,
        [property: JsonPropertyName("createdAt")]
        string CreatedAt,
        [property: JsonPropertyName("updatedAt")]
        string UpdatedAt,
        [property: JsonPropertyName("links")] Links Links,
        [property: JsonPropertyName("labels")] IReadOnlyList<object> Labels
    );

    public record Links(
        [property: JsonPropertyName("self")] string Self,
        [property: JsonPropertyName("labels")] string Labels,
        [property: JsonPropertyName("members")] string Members,
        [property: JsonPropertyName("org")] string Org,
        [property: JsonPropertyName("owners")] string Owners,
        [property: JsonPropertyName("write")] string Write);

    public record RetentionRule(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("everySeconds")]
        int? EverySeconds,
        [property: JsonPropertyName("shardGroupDurationSeconds")]
        int? ShardGroupDurationSeconds);

    /// <summary>
    /// Body of a bucket listing response; GetBucketAsync searches its Buckets by exact name.
    /// </summary>
    public record BucketItem(
        [property: JsonPropertyName("links")] Links Links,
        [property: JsonPropertyName("buckets")]
        IReadOnlyList<Bucket> Buckets);
}
