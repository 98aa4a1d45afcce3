/*
 * Tests /upload, the in-order chunked upload. It covers a single-request upload, appended chunks
 * with a resume after a truncated stored file, instant upload by a known MD5, and the error code
 * for each kind of bad request. Chunk sends one slice with its own MD5, the chunk count and its
 * index. The region hash names file 1 and the version's store path, which is where the checks
 * expect the service to write the file.
 */
using Xunit;
using static MelvoZa.Transport.Tests.ServiceFixture;

namespace MelvoZa.Transport.Tests;

[Collection("service")]
public class UploadTests(ServiceFixture f)
{
    private Task<Newtonsoft.Json.Linq.JObject> Chunk(string key, int fileVerId, byte[] content, int chunkSize, int chunk, string chunkMd5 = null)
    {
        // Chunk n starts at n × chunkSize; 600,000 bytes in chunks of 250,000 make 3 chunks, the
        // last 100,000 long.
        byte[] part = content.Skip(chunk * chunkSize).Take(chunkSize).ToArray();
        return f.Post("/upload", part, ("uploadId", key), ("regionHash", f.RegionHash(key, 1, fileVerId, content.Length)), ("fileName", key + ".bin"),
            ("size", content.Length), ("chunks", (content.Length + chunkSize - 1) / chunkSize), ("chunk", chunk), ("chunkSize", chunkSize),
            ("blockSize", part.Length), ("chunkMd5", chunkMd5 ?? Md5(part)));
    }

    [Fact]
    public async Task OneRequestStoresTheFileAndClosesTheVersion()
    {
        byte[] content = Bytes(250_000, 10);
        var reply = await f.Post("/upload", content, ("uploadId", "one"), ("regionHash", f.RegionHash("one", 1, 101, content.Length)),
            ("fileName", "one.txt"), ("size", content.Length));

        Assert.Equal("End", (string)reply["Status"]);
        Assert.Equal(100, (int)reply["Percent"]);
        Assert.Equal(content, File.ReadAllBytes(f.StorePath(101)));
        var version = f.Records.Versions.Single(v => v.FileVerId == 101);
        Assert.Equal((content.Length, Md5(content)), (version.FileSize, version.FileMd5));
    }

    [Fact]
    public async Task ChunksAreAppendedAndAResentChunkResumesFromTheStoredSize()
    {
        byte[] content = Bytes(600_000, 11);
        Assert.Equal("Uploading", (string)(await Chunk("chunked", 102, content, 250_000, 0))["Status"]);
        Assert.Equal("Uploading", (string)(await Chunk("chunked", 102, content, 250_000, 1))["Status"]);
        // The stored part holds only some of chunk 1 when it is sent again.
        using (var stored = File.OpenWrite(f.StorePath(102))) stored.SetLength(350_000);
        Assert.Equal("Uploading", (string)(await Chunk("chunked", 102, content, 250_000, 1))["Status"]);

        var reply = await Chunk("chunked", 102, content, 250_000, 2);

        Assert.Equal("End", (string)reply["Status"]);
        Assert.Equal(content, File.ReadAllBytes(f.StorePath(102)));
        Assert.Equal(Md5(content), f.Records.Versions.Single(v => v.FileVerId == 102).FileMd5);
    }

    [Fact]
    public async Task AKnownMd5IsAnInstantUpload()
    {
        byte[] content = f.Stored[921].Content;
        var reply = await f.Post("/upload", content, ("uploadId", "instant"), ("regionHash", f.RegionHash("instant", 2, 103, content.Length)),
            ("fileName", "instant.txt"), ("size", content.Length), ("fileMd5", Md5(content)));

        // No file is written for 103, and its version record points at 921's stored file instead.
        Assert.Equal(("End", "true"), ((string)reply["Status"], (string)reply["Tag"]));
        Assert.False(File.Exists(f.StorePath(103)));
        Assert.Equal(f.StorePath(921), f.Records.Versions.Single(v => v.FileVerId == 103).StoragePath);
    }

    [Fact]
    public async Task MistakesAnswerTheirErrorCodes()
    {
        byte[] content = Bytes(600_000, 12);
        // A chunk MD5 that doesn't match the part answers Error with 4305.
        var badMd5 = await Chunk("badmd5", 104, content, 250_000, 0, chunkMd5: Md5(new byte[1]));
        Assert.Equal(("Error", 4305), ((string)badMd5["Status"], (int)badMd5["ErrorCode"]));

        // A missing region hash gives 4304.
        var noHash = await f.Post("/upload", content, ("uploadId", "nohash"), ("fileName", "a.bin"), ("size", content.Length));
        Assert.Equal(4304, (int)noHash["ErrorCode"]);

        // A size that differs from the region hash's size gives 4307.
        var wrongSize = await f.Post("/upload", content, ("uploadId", "size"), ("regionHash", f.RegionHash("size", 1, 105, 10)),
            ("fileName", "a.bin"), ("size", content.Length));
        Assert.Equal(4307, (int)wrongSize["ErrorCode"]);

        // Sending chunk 2 before chunk 0 gives 4310 and creates no file.
        var early = await Chunk("early", 106, content, 250_000, 2);
        Assert.Equal(4310, (int)early["ErrorCode"]);
        Assert.False(File.Exists(f.StorePath(106)));

        string outside = Path.Combine(f.Root, "outside", "107.bin");
        // A storage path outside the store root gives 4304, and nothing is written there.
        var outsideStorage = await f.Post("/upload", content, ("uploadId", "outside"), ("regionHash", f.RegionHash("outside", 1, 107, content.Length, storagePath: outside)),
            ("fileName", "a.bin"), ("size", content.Length));
        Assert.Equal(4304, (int)outsideStorage["ErrorCode"]);
        Assert.False(File.Exists(outside));

        // A multipart body without a file part answers Begin, while one without a boundary answers
        // Error.
        Assert.Equal("Begin", (string)(await f.PostWithoutFile("/upload"))["Status"]);
        Assert.Equal("Error", (string)(await f.PostWithoutFile("/upload", boundary: false))["Status"]);
    }

    [Fact]
    public async Task APostWithoutAMultipartBodyPassesOn()
    {
        // A form-urlencoded body is not taken as an upload, and the request ends as 404.
        var response = await f.Client.PostAsync("/upload", new FormUrlEncodedContent(new Dictionary<string, string> { ["a"] = "b" }));

        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
    }
}
