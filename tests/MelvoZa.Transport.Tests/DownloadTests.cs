/*
 * Exercises the /download route on stored version 901, 300,000 bytes named "a b.txt". It covers
 * whole and ranged reads, the Content-Disposition name chosen by User-Agent, which region hashes
 * can be served again, publish messages and encrypted output. Requests go through Get, which sends
 * the Chrome agent by default so the name form stays fixed, plus an optional Range header. The
 * encryption test changes the shared PageHelper configuration and restores it in a finally block.
 */
using System.Text;
using MelvoZa.Server.Core;
using MelvoZa.Transport.Downloader;
using Xunit;
using static MelvoZa.Transport.Tests.ServiceFixture;

namespace MelvoZa.Transport.Tests;

[Collection("service")]
public class DownloadTests(ServiceFixture f)
{
    public const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
    /// <summary>
    /// A 32-character hash followed by |k; the fixture's checks map Hash("gen") to a download of
    /// version 901.
    /// </summary>
    private static readonly string Url = $"/download?regionHash={Hash("gen")}|k";
    private byte[] Content => f.Stored[901].Content;

    private Task<HttpResponseMessage> Get(string url, string range = null, string agent = Chrome)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (agent != null) request.Headers.TryAddWithoutValidation("User-Agent", agent);
        // The range is passed without its unit, so "10-19" becomes "bytes=10-19".
        if (range != null) request.Headers.TryAddWithoutValidation("Range", "bytes=" + range);
        return f.Client.SendAsync(request);
    }

    private async Task<byte[]> Body(string url, string range = null) => await (await Get(url, range)).Content.ReadAsByteArrayAsync();

    [Fact]
    public async Task AFileIsDownloadedWholeOrFromAPosition()
    {
        var whole = await Get(Url);
        Assert.Equal(Content, await whole.Content.ReadAsByteArrayAsync());
        Assert.Equal("text/plain", whole.Content.Headers.ContentType.MediaType);

        var rest = await Get(Url, "1000-");
        Assert.Equal(206, (int)rest.StatusCode);
        // The Content-Range end is inclusive: from 1000 to the last byte, 299,999, of 300,000.
        Assert.Equal("bytes 1000-299999/300000", rest.Content.Headers.GetValues("Content-Range").Single());
        Assert.Equal(Content[1000..], await rest.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// A bare number is read as a start, a leading minus as a count of final bytes, and an
    /// unparseable start as 0. For example, "-500" gives 300,000 − 500 = 299,500 through 299,999.
    /// </summary>
    [Theory]
    [InlineData("500", 500, 299_999)]
    [InlineData("-500", 299_500, 299_999)]
    [InlineData("10-19", 10, 19)]
    [InlineData("x-", 0, 299_999)]
    public async Task RangeFormsGiveTheirBytes(string range, int start, int end)
    {
        var response = await Get(Url, range);

        Assert.Equal($"bytes {start}-{end}/300000", response.Content.Headers.GetValues("Content-Range").Single());
        // The end + 1 is needed because a C# range end is exclusive while the Content-Range end is
        // inclusive.
        Assert.Equal(Content[start..(end + 1)], await response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Chrome and a missing agent get the plain name in quotes, while Firefox gets a MIME
    /// encoded-word form.
    /// </summary>
    [Theory]
    [InlineData(Chrome, "a b.txt")]
    [InlineData("Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0", "=?UTF-8?B?YSBiLnR4dA==?=")]
    [InlineData(null, "a b.txt")]
    public async Task TheFileNameIsEncodedForTheBrowser(string agent, string name)
    {
        var response = await Get(Url, agent: agent);

        Assert.Equal($"attachment; filename=\"{name}\";", response.Content.Headers.GetValues("Content-Disposition").Single());
    }

    [Fact]
    public void ThePushBlockIsTheChunkSizeCutToTheFileAndTheRange()
    {
        // Reading Client makes sure the fixture has started the service, so its configured chunk
        // size is loaded before the static calls. With 4 MB chunks, a 1,000-byte file gives 1,000,
        // a 10 MB file gives 4 MB, and the range 100–199 gives 100.
        Assert.NotNull(f.Client); // the service's settings are loaded: 4 MB chunks
        Assert.Equal(1000, DownloaderConfig.GetPushBlockLength(1000));
        Assert.Equal(4 * 1024 * 1024, DownloaderConfig.GetPushBlockLength(10L * 1024 * 1024));
        Assert.Equal(100, DownloaderConfig.GetPushBlockLength(10L * 1024 * 1024, 100, 199));
    }

    [Fact]
    public async Task KeyedAnd33CharacterHashesServeAgainAndOthersOnce()
    {
        // Both a keyed hash and one with a 33rd character serve twice. The plain check "once"
        // serves its first request and answers result 404 after that, and an unknown keyed hash
        // answers a non-zero result.
        foreach (string hash in new[] { Hash("gen") + "|k", Hash("gen") + "x" })
        {
            Assert.Equal(Content, await Body("/download?regionHash=" + hash));
            Assert.Equal(Content, await Body("/download?regionHash=" + hash));
        }
        Assert.Equal(Content, await Body("/download?regionHash=once"));
        Assert.Equal(404, (int)(await f.GetJson("/download?regionHash=once"))["result"]);
        Assert.NotEqual(0, (int)(await f.GetJson($"/download?regionHash={Hash("nope")}|k"))["result"]);
    }

    [Fact]
    public async Task APublishDownloadSendsItsMessageOnlyForTheRequestedVersion()
    {
        // Only the post for version 901, the version the check names, should send a message; the
        // post for 555 must not.
        foreach (var (fileVerId, code) in new[] { (901, "PUB1"), (555, "PUB2") })
        {
            var response = await f.Client.PostAsync($"{Url}&needMessage=true&fileVerId={fileVerId}",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code }));
            Assert.Equal(Content, await response.Content.ReadAsByteArrayAsync());
        }
        const string sent = "SendDownloadMessage fileId=90 address= code=PUB1";
        // The message arrives in the background, so this waits up to 100 × 50 ms for it, then 300
        // ms more so a late PUB2 message would also have shown up.
        for (int i = 0; i < 100 && !Messages().Contains(sent); i++) await Task.Delay(50);
        await Task.Delay(300);

        Assert.Contains(sent, Messages());
        Assert.DoesNotContain(Messages(), m => m.EndsWith("PUB2"));
    }

    private List<string> Messages()
    {
        // Records is locked while its messages are copied, because the main server may append to
        // them during the copy.
        lock (f.Records) return f.Records.Messages.ToList();
    }

    [Fact]
    public async Task AnEncryptedDocumentGoesOutBehindTheEngineHeader()
    {
        string url = $"/download?regionHash={Hash("enc")}|k";
        try
        {
            // Each engine comes with its header size, and the body after the header is the content
            // XORed with (position × 31 + header size). Ranges are checked against slices of the
            // whole encrypted body, so their offsets count header bytes.
            foreach (var (engine, headerSize) in new[] { ("Dse", 4096), ("VtExt", 1024), ("Tipray", 512) })
            {
                PageHelper.Configuration["EncryptEngine"] = engine;
                byte[] body = await Body(url);
                Assert.StartsWith(engine + " stand-in header", Encoding.ASCII.GetString(body, 0, 40));
                Assert.Equal(body[5000..6000], await Body(url, "5000-5999"));
                Assert.Equal(body[5000..], await Body(url, "5000-"));
                Assert.Equal(body[100..], await Body(url, "100-"));
                Assert.Equal(body[100..200], await Body(url, "100-199"));
                byte[] plain = body[headerSize..].Select((b, p) => (byte)(b ^ (byte)(p * 31 + headerSize))).ToArray();
                Assert.Equal(Content, plain);
            }
        }
        finally
        {
            PageHelper.Configuration["EncryptEngine"] = "none";
        }
    }
}
