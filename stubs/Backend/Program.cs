// Stand-in for the EditVoicepack backend server (https://backend-service.example/ and the update
// check the client reaches through its `updatecheckurl` app setting). It answers exactly the calls
// the client makes, keeps what it is sent in memory, and hands out SAS tokens for Azurite, the
// stand-in for Azure Table and Blob storage (its public development account, ports 10000-10002).
// Started by ../start-backend.sh; listens on http://127.0.0.1:5080/.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

var account = CloudStorageAccount.DevelopmentStorageAccount;
var tableClient = account.CreateCloudTableClient();
// One table of DataUpdate rows per voice source (GvpContentIdentifier name), holding from the
// start the community updates of DataUpdates.json (by table name, each Payload uncompressed).
var updateTables = new[] { "FS9", "Dovetail" }.ToDictionary(v => v, v => tableClient.GetTableReference("DataUpdates" + v));
var shippedUpdates = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DataUpdates.json")));
foreach (var table in updateTables.Values)
{
    await table.CreateIfNotExistsAsync();
    foreach (var row in shippedUpdates[table.Name]?.AsArray() ?? new JsonArray())
    {
        await table.ExecuteAsync(TableOperation.InsertOrReplace(new DataUpdate
        {
            PartitionKey = (string)row["PartitionKey"],
            RowKey = (string)row["RowKey"],
            EntityType = (string)row["EntityType"],
            Operation = (string)row["Operation"],
            PayloadDecompressed = row["Payload"].ToJsonString()
        }));
    }
}
var errorDetails = account.CreateCloudBlobClient().GetContainerReference("uploaderrordetails");
await errorDetails.CreateIfNotExistsAsync();

// Uploaded modifications by full identifier, and the missing-modification reports by the token
// handed back for them.
var uploads = new ConcurrentDictionary<string, ModificationUpload>();
var missingReports = new ConcurrentDictionary<string, MissingModificationsReport>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var latest = app.Configuration.GetSection("LatestVersion").Get<ProductUpdate>();

// Update check: <updatecheckurl><client version>?OSVersion=...; the tables the client reads
// distributed modification updates from, with a query-only SAS each, and, when the setting
// LatestVersion (Version, DownloadPageUrl, NewFeatures) names a version above the client's, that
// version. Without it the client's version is the latest.
app.MapGet("/{version}", (string version) =>
{
    var newer = Version.TryParse(latest?.Version, out var latestVersion) && Version.TryParse(version, out var clientVersion) && clientVersion < latestVersion ? latest : null;
    return new ProductUpdate
    {
        Version = newer?.Version,
        DownloadPageUrl = newer?.DownloadPageUrl,
        NewFeatures = newer?.NewFeatures,
        ModificationUpdateParameters = updateTables.Select(t => new ModificationUpdateParameters
        {
            VoiceSourceIdentifier = t.Key,
            BaseUri = tableClient.BaseUri.ToString(),
            TableName = t.Value.Name,
            UpdateToken = t.Value.GetSharedAccessSignature(new SharedAccessTablePolicy
            {
                Permissions = SharedAccessTablePermissions.Query,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddDays(1)
            })
        }).ToList()
    };
});

app.MapGet("/api/v1/DirectUris", () => new[]
{
    new DirectUri { Id = DirectUri.HomepageUriId, Uri = "https://editvoicepack.example/" },
    new DirectUri { Id = DirectUri.DownloadUriId, Uri = "https://editvoicepack.example/download" },
    new DirectUri { Id = DirectUri.SupportUriId, Uri = "https://editvoicepack.example/support" },
    new DirectUri { Id = DirectUri.ForumUriId, Uri = "https://editvoicepack.example/forum" },
    new DirectUri { Id = DirectUri.SupportEmailUriId, Uri = "mailto:support@helpdesk.example" }
});

// A write-only SAS URL for one new blob, where the client puts the troubleshooting ZIP.
app.MapGet("/api/v1/UploadErrorDetailsToken", () =>
{
    var id = Guid.NewGuid().ToString();
    var blob = errorDetails.GetBlockBlobReference(id + ".zip");
    var sas = blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
    {
        Permissions = SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write,
        SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1)
    });
    return new GetUploadErrorDetailsTokenResponse { Id = id, BlobUri = blob.Uri + sas };
});

app.MapPost("/api/v1/Modifications", (ModificationUpload upload) =>
    uploads.TryAdd(upload.FullIdentifier, upload) ? Results.Ok() : Results.Conflict());

// Review mode: every uploaded modification's JSON.
app.MapGet("/api/v1/Modifications", () => new ModificationDownloadInfo
{
    ModificationsPendingReview = uploads.Values.Select(u => u.ModificationJson).ToList()
});

// A JSON string: empty when the upload is allowed, else the reason it is denied. The server
// decodes the path but leaves an escaped "/" (%2F) as it is.
app.MapGet("/api/v1/UploadStatus/{fullIdentifier}", (string fullIdentifier) =>
    Results.Json(uploads.ContainsKey(Uri.UnescapeDataString(fullIdentifier)) ? "A modification with this identifier has already been uploaded." : ""));

// Answers with the new reporting token as a JSON string.
app.MapPost("/api/v1/MissingModifications", (MissingModificationsReport report) =>
{
    var token = Guid.NewGuid().ToString();
    missingReports[token] = report;
    return Results.Json(token);
});

app.Run();
