/*
 * Tests /multiupload, where the chunks of one upload may arrive in any order or at the same time.
 * It covers parallel chunks, an empty file, an instant upload by known MD5, and failures. Chunk
 * sends a slice of the content together with the chunk count, index, chunk size and block size the
 * service uses to place it. The region hash names file 3 and the target version.
 */
using MelvoZa.Package.Cache;
using MelvoZa.Package.Cache.CacheDependency;
using Newtonsoft.Json.Linq;
using Xunit;
using static MelvoZa.Transport.Tests.ServiceFixture;

namespace MelvoZa.Transport.Tests;

[Collection("service")]
public class MultiThreadUploadTests(ServiceFixture f)
{
    private Task<JObject> Chunk(string key, int fileVerId, byte[] content, int chunkSize, int chunk, byte[] part = null)
    {
        // Unless a part is given, chunk n is up to chunkSize bytes starting at n × chunkSize, so
        // the last chunk may be shorter.
        part ??= content.Skip(chunk * chunkSize).Take(chunkSize).ToArray();
        // The chunk count is a ceiling division: 1,000,000 in chunks of 200,000 gives 5, and
        // 150,000 in chunks of 100,000 gives (150,000 + 99,999) / 100,000 = 2.
        return f.Post("/multiupload", part, ("uploadId", key), ("regionHash", f.RegionHash(key, 3, fileVerId, content.Length)), ("fileName", key + ".bin"),
            ("size", content.Length), ("chunks", (content.Length + chunkSize - 1) / chunkSize), ("chunk", chunk), ("chunkSize", chunkSize), ("blockSize", part.Length));
    }

    [Fact]
    public async Task ParallelChunksMakeTheWholeFile()
    {
        byte[] content = Bytes(1_000_000, 20);
        // Chunk 0 goes first on its own, then chunks 1–3 together, then the last chunk alone,
        // whose reply must report End at 100 percent.
        await Chunk("multi", 201, content, 200_000, 0);
        await Task.WhenAll(Enumerable.Range(1, 3).Select(chunk => Chunk("multi", 201, content, 200_000, chunk)));

        var reply = await Chunk("multi", 201, content, 200_000, 4);

        Assert.Equal(("End", 100), ((string)reply["Status"], (int)reply["Percent"]));
        Assert.Equal(content, File.ReadAllBytes(f.StorePath(201)));
        Assert.Equal(Md5(content), f.Records.Versions.Single(v => v.FileVerId == 201).FileMd5);
    }

    [Fact]
    public async Task AnEmptyFileIsStoredInOneRequest()
    {
        var reply = await f.Post("/multiupload", new byte[0], ("uploadId", "multiempty"), ("regionHash", f.RegionHash("multiempty", 3, 205, 0)),
            ("fileName", "empty.txt"), ("size", 0));

        Assert.Equal("End", (string)reply["Status"]);
        Assert.Equal(0, new FileInfo(f.StorePath(205)).Length);
    }

    [Fact]
    public async Task AKnownMd5IsAnInstantUpload()
    {
        byte[] content = f.Stored[902].Content;
        var reply = await f.Post("/multiupload", content, ("uploadId", "multiinstant"), ("regionHash", f.RegionHash("multiinstant", 3, 202, content.Length)),
            ("fileName", "b.bin"), ("size", content.Length), ("chunk", 0), ("chunkSize", content.Length), ("fileMd5", Md5(content)));

        Assert.Equal(("End", "true"), ((string)reply["Status"], (string)reply["Tag"]));
        Assert.False(File.Exists(f.StorePath(202)));
    }

    [Fact]
    public async Task AFailedChunkOrAWrongLastSizeFailsTheUpload()
    {
        byte[] content = Bytes(500_000, 21);
        await Chunk("failed", 203, content, 100_000, 0);
        // Putting the upload id into multiThreadErrorCache with the value "false" makes the next
        // chunk of that upload answer 4315.
        new EDoc2CacheManager("multiThreadErrorCache", true).Add("failed", "false", new ExpirationCacheDependency(TimeSpan.FromMinutes(5)));
        Assert.Equal(4315, (int)(await Chunk("failed", 203, content, 100_000, 2))["ErrorCode"]);

        byte[] small = Bytes(150_000, 22);
        await Chunk("lastsize", 204, small, 100_000, 0);
        // The last chunk should hold 150,000 − 100,000 = 50,000 bytes; sending 60,000 answers
        // Error with code 650.
        var reply = await Chunk("lastsize", 204, small, 100_000, 1, part: Bytes(60_000, 23));
        Assert.Equal(("Error", 650), ((string)reply["Status"], (int)reply["ErrorCode"]));

        // A storage path outside the store root is refused with 4304, and nothing is written
        // there.
        string outside = Path.Combine(f.Root, "outside", "206.bin");
        var outsideStorage = await f.Post("/multiupload", small, ("uploadId", "multioutside"), ("regionHash", f.RegionHash("multioutside", 3, 206, small.Length, storagePath: outside)),
            ("fileName", "a.bin"), ("size", small.Length));
        Assert.Equal(4304, (int)outsideStorage["ErrorCode"]);
        Assert.False(File.Exists(outside));
        Assert.Equal("Begin", (string)(await f.PostWithoutFile("/multiupload"))["Status"]);
    }
}
