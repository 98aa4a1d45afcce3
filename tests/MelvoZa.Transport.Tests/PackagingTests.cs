/*
 * Tests multi-file downloads that the service packages into a zip under /temp, and diff downloads
 * between two versions. A download with a guid starts a task keyed by that guid, and the test
 * polls /zipstatus or /diffstatus until the reply is Finished. AssertZip checks that the archive
 * holds versions 901 and 902 in that order. Some tests read the task objects from
 * downloadTaskCache, or clear zipCache and the zip file to see the task rebuilt.
 */
using System.IO.Compression;
using MelvoZa.Package.Cache;
using MelvoZa.Transport.Downloader;
using Newtonsoft.Json.Linq;
using Xunit;
using static MelvoZa.Transport.Tests.ServiceFixture;

namespace MelvoZa.Transport.Tests;

[Collection("service")]
public class PackagingTests(ServiceFixture f)
{
    private static string NewGuid() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Polling stops on a JSON null reply as well as on Complete or Error.
    /// </summary>
    private static bool Finished(JToken status) => status.Type == JTokenType.Null || (string)status["Status"] is "Complete" or "Error";

    private async Task AssertZip(string guid)
    {
        using var zip = new ZipArchive(new MemoryStream(await f.Client.GetByteArrayAsync($"/temp/{guid}.zip")));
        Assert.Equal(new[] { "a b.txt", "b.bin" }, zip.Entries.Select(e => e.FullName));
        foreach (var (entry, fileVerId) in zip.Entries.Zip(new[] { 901, 902 }))
        {
            using var content = new MemoryStream();
            entry.Open().CopyTo(content);
            Assert.Equal(f.Stored[fileVerId].Content, content.ToArray());
        }
    }

    [Fact]
    public async Task TheChecksFilesArePackagedInTheBackground()
    {
        string guid = NewGuid();
        Assert.Equal(0, (int)(await f.GetJson($"/download?regionHash={Hash("zip")}|k&guid={guid}"))["result"]);

        var status = await f.Poll($"/zipstatus?taskId={guid}", Finished);

        // TotalSize is 300,000 + 70,000, the sizes of versions 901 and 902.
        Assert.Equal(("Complete", guid + ".zip", 370_000L), ((string)status["Status"], (string)status["ZipName"], (long)status["TotalSize"]));
        await AssertZip(guid);
    }

    [Fact]
    public async Task WithoutAsyncTheZipIsReadyWhenTheCallReturns()
    {
        string guid = NewGuid();
        Assert.Equal(0, (int)(await f.GetJson($"/download?regionHash={Hash("zip")}|k&guid={guid}&async=false"))["result"]);

        await AssertZip(guid);
    }

    /// <summary>
    /// The query decides the task type kept in downloadTaskCache: a share code, a mail code, a
    /// message id and type pair, or nothing for the general type. Each case polls until finished so
    /// its task has ended before the test returns.
    /// </summary>
    [Theory]
    [InlineData("&shareCode=s", typeof(ShareDownloadInfo))]
    [InlineData("&mailCode=m", typeof(AttachmentDownloadInfo))]
    [InlineData("&msgId=1&msgType=2", typeof(AttachmentDownloadInfo))]
    [InlineData("", typeof(GeneralDownloadInfo))]
    public async Task TheRequestChoosesTheDownloader(string query, Type infoType)
    {
        string guid = NewGuid();
        await f.GetJson($"/download?regionHash={Hash("zip")}|k&guid={guid}{query}");

        Assert.IsType(infoType, new EDoc2CacheManager("downloadTaskCache", true)[guid]);
        await f.Poll($"/zipstatus?taskId={guid}", Finished);
    }

    [Fact]
    public async Task ALostStatusIsRestartedFromTheStoredTask()
    {
        string guid = NewGuid();
        // A posted code makes a publish task that keeps the code.
        await f.Client.PostAsync($"/download?regionHash={Hash("zip")}|k&guid={guid}", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "PUB" }));
        await f.Poll($"/zipstatus?taskId={guid}", Finished);
        Assert.Equal("PUB", Assert.IsType<PublishDownloadInfo>(new EDoc2CacheManager("downloadTaskCache", true)[guid]).Code);
        // Removing the status and the zip leaves only the stored task. /zipstatus must then answer
        // non-null and rebuild the zip, while an unknown id answers null.
        new EDoc2CacheManager("zipCache", true).Remove(guid);
        File.Delete(Path.Combine(f.TempPath, guid + ".zip"));

        Assert.NotEqual(JTokenType.Null, (await f.GetJson($"/zipstatus?taskId={guid}")).Type);
        Assert.Equal("Complete", (string)(await f.Poll($"/zipstatus?taskId={guid}", Finished))["Status"]);
        await AssertZip(guid);
        Assert.Equal(JTokenType.Null, (await f.GetJson("/zipstatus?taskId=unknown")).Type);
    }

    [Fact]
    public async Task ADiffDownloadGivesTheDiffFromTheSourceToTheTarget()
    {
        string guid = NewGuid();
        // Version 912 keeps the first 150,000 bytes of 911 and appends 60,000 new ones.
        Assert.Equal(0, (int)(await f.GetJson($"/download?regionHash={Hash("diff")}|k&guid={guid}&sourceFileVerId=911&fileVerId=912"))["result"]);

        var status = await f.Poll($"/diffstatus?taskId={guid}", Finished);

        Assert.Equal("Complete", (string)status["Status"]);
        string diff = Write(Path.Combine(f.Root, guid), await f.Client.GetByteArrayAsync("/temp/" + status["DiffFileName"]));
        // Decoding the served diff against 911's file with xdelta3 must give back 912's content.
        DiffUpdateTests.Xdelta3($"-d -f -s \"{f.StorePath(911)}\" \"{diff}\" \"{diff}.out\"");
        Assert.Equal(f.Stored[912].Content, File.ReadAllBytes(diff + ".out"));
    }

    [Fact]
    public async Task ADiffDownloadFailsOnAnotherSourceOrAMissingSourceFile()
    {
        // A source other than the check's 911 answers 1001 at once.
        Assert.Equal(1001, (int)(await f.GetJson($"/download?regionHash={Hash("diff")}|k&guid={NewGuid()}&sourceFileVerId=999&fileVerId=912"))["result"]);

        string guid = NewGuid();
        // Version 913's storage path is never written, so the task starts with result 0, then
        // fails with 1003 and leaves no df_ temp files.
        Assert.Equal(0, (int)(await f.GetJson($"/download?regionHash={Hash("diffbad")}|k&guid={guid}&sourceFileVerId=913&fileVerId=912"))["result"]);
        var status = await f.Poll($"/diffstatus?taskId={guid}", Finished);

        Assert.Equal(("Error", 1003), ((string)status["Status"], (int)status["Result"]));
        Assert.Empty(Directory.GetFiles(f.TempPath, $"df_{guid}_*"));
    }
}
