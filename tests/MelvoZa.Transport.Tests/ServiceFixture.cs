/*
 * Starts two servers that the whole test collection shares. The main server comes from the
 * MainServer project and is fed a JSON data file of files, versions and download checks. The
 * service under test runs through WebApplicationFactory, with settings that point it at the main
 * server's bound URL and at folders under a fresh temp directory. Version files are written to the
 * store folder before the main server starts, and helpers build region hashes, seeded bytes and
 * MD5s, post multipart forms and poll JSON.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MainServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelvoZa.Transport.Tests;

/// <summary>
/// The stand-in main server on a loopback port, loaded from a data file written here, and the service joined by
/// its own Program, pointed at it.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets a new temp directory, so runs don't see each other's files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("melvoza-").FullName;
    public WebApplication Main { get; private set; }
    /// <summary>
    /// Resolved from the main server's services, so it works only after InitializeAsync.
    /// </summary>
    public Records Records => Main.Services.GetRequiredService<Records>();
    public WebApplicationFactory<Program> Service { get; private set; }
    public HttpClient Client { get; private set; }
    public string TempPath => Path.Combine(Root, "temp");

    /// <summary>
    /// Stored versions: id → (file id, name, content).
    /// </summary>
    public Dictionary<int, (int FileId, string Name, byte[] Content)> Stored { get; } = new()
    {
        [901] = (90, "a b.txt", Bytes(300_000, 1)),
        [902] = (91, "b.bin", Bytes(70_000, 2)),
        [911] = (92, "s.txt", Bytes(200_000, 3)),
        [912] = (92, "s.txt", Bytes(200_000, 3)[..150_000].Concat(Bytes(60_000, 4)).ToArray()),
        [921] = (93, "d.txt", Bytes(120_000, 5)),
    };

    public async Task InitializeAsync()
    {
        // Each stored version is written to disk here, and its path, size and MD5 go into the data
        // the main server reads.
        var versions = Stored.Select(v => new { FileVerId = v.Key, v.Value.FileId, FileName = v.Value.Name, FileSize = v.Value.Content.Length, FileMd5 = Md5(v.Value.Content), StoragePath = Write(StorePath(v.Key), v.Value.Content), StoragePlatform = "LOCAL", StorageId = 1 }).ToList<object>();
        // Version 913 claims 10 bytes at a path that is never written.
        versions.Add(new { FileVerId = 913, FileId = 92, FileName = "s.txt", FileSize = 10, StoragePath = StorePath(913), StoragePlatform = "LOCAL" });
        // The checks are keyed by region hash; "once" is the one key that is not a 32-character
        // hash.
        var checks = new Dictionary<string, object>
        {
            ["once"] = Check(901),
            [Hash("gen")] = Check(901),
            [Hash("enc")] = new { DownloadDocInfos = new[] { new { FileVerId = 901, isNeedEncryped = true } } },
            [Hash("zip")] = Check(901, 902),
            [Hash("diff")] = new { SourceFileVerId = 911, DownloadDocInfos = new[] { new { FileVerId = 912 } } },
            [Hash("diffbad")] = new { SourceFileVerId = 913, DownloadDocInfos = new[] { new { FileVerId = 912 } } },
        };
        string dataFile = Write(Path.Combine(Root, "data.json"), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
        {
            Files = Enumerable.Range(1, 99).Select(i => new { FileId = i, FileName = $"file{i}.txt" }),
            Versions = versions,
            DownloadChecks = checks
        })));
        // Port 0 lets the OS pick a free port, and after StartAsync, Main.Urls gives the bound
        // address that the service receives as PrimaryUrl.
        Main = MainServer.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--DataFile", dataFile });
        await Main.StartAsync();
        // Settings given through UseSetting override the service's own configuration.
        Service = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("PrimaryUrl", Main.Urls.First())
            .UseSetting("TempPath", TempPath)
            .UseSetting("StorageRoot", Path.Combine(Root, "store"))
            .UseSetting("CFSecondPass", "true"));
        // Creating the client builds and starts the service host.
        Client = Service.CreateClient();
    }

    public async Task DisposeAsync()
    {
        // The service is disposed before the main server it calls.
        Service.Dispose();
        await Main.DisposeAsync();
    }

    /// <summary>
    /// Builds a check that lists the given versions as DownloadDocInfos.
    /// </summary>
    private static object Check(params int[] fileVerIds) => new { DownloadDocInfos = fileVerIds.Select(id => new { FileVerId = id }) };

    /// <summary>
    /// A 32-character region hash made from a word.
    /// </summary>
    public static string Hash(string word) => word.PadRight(32, '0');

    public string StorePath(int fileVerId) => Path.Combine(Root, "store", $"{fileVerId}.bin");

    public static string Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The same length and seed always give the same bytes, so 912 can reuse Bytes(200_000, 3) as
    /// its prefix.
    /// </summary>
    public static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Gives the MD5 as 32 lower-case hex characters.
    /// </summary>
    public static string Md5(byte[] content) => Convert.ToHexString(MD5.HashData(content)).ToLower();

    /// <summary>
    /// An upload's regionHash: key|base64 of the RegionHashInfo JSON.
    /// </summary>
    public string RegionHash(string key, int fileId, int fileVerId, long size, string fileName = null, string storagePath = null) =>
        key + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
        {
            FileId = fileId, FileVerId = fileVerId, FileSize = size, StoragePath = storagePath ?? StorePath(fileVerId),
            StoragePlatform = "LOCAL", RegionId = 1, StorageId = 1, FileName = fileName
        })));

    /// <summary>
    /// Posts the fields first and the file part last, as a client does, and reads the JSON reply.
    /// </summary>
    public async Task<JObject> Post(string route, byte[] file, params (string Name, object Value)[] fields)
    {
        using var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value.ToString()), name);
        var part = new ByteArrayContent(file);
        part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The file part is always named "file" with the file name "blob", and the reply is parsed
        // as JSON whatever the status code.
        form.Add(part, "file", "blob");
        var response = await Client.PostAsync(route, form);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Posts a multipart body that holds only a form field, or a multipart type without a boundary.
    /// </summary>
    public async Task<JObject> PostWithoutFile(string route, bool boundary = true)
    {
        HttpContent content = new MultipartFormDataContent { { new StringContent("nofile"), "uploadId" } };
        // Replacing the content type drops the boundary parameter that MultipartFormDataContent
        // sets.
        if (!boundary) content.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
        return JObject.Parse(await (await Client.PostAsync(route, content)).Content.ReadAsStringAsync());
    }

    public async Task<JToken> GetJson(string url) => JToken.Parse(await Client.GetStringAsync(url));

    /// <summary>
    /// Reads the JSON at the url until it is done, for at most ten seconds.
    /// </summary>
    public async Task<JToken> Poll(string url, Func<JToken, bool> done)
    {
        JToken reply = null;
        // Makes up to 200 reads 50 ms apart, and returns the last reply even when it is not done,
        // so callers assert on it.
        for (int i = 0; i < 200 && !done(reply = await GetJson(url)); i++) await Task.Delay(50);
        return reply;
    }
}

/// <summary>
/// Every class marked [Collection("service")] shares this one fixture, and xUnit runs those classes
/// one after another.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
