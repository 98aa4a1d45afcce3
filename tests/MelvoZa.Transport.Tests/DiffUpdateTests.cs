/*
 * Tests the /diffupdate route against the shared service. Each case builds a new version from the
 * first 100,000 bytes of stored version 921 followed by 30,000 seeded random bytes, and encodes it
 * with xdelta3 as a diff against 921's stored file. It then posts that diff with the fields a
 * client sends. The success case checks the rebuilt file, the recorded MD5 and that no temp files
 * named after the upload id remain, and the other case checks the error code that each wrong field
 * gives.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;
using static MelvoZa.Transport.Tests.ServiceFixture;

namespace MelvoZa.Transport.Tests;

[Collection("service")]
public class DiffUpdateTests(ServiceFixture f)
{
    /// <summary>
    /// Runs the xdelta3 command-line tool with the given arguments and fails the calling test
    /// unless the tool exits with 0; the packaging tests reuse it to decode a served diff.
    /// </summary>
    internal static void Xdelta3(string arguments)
    {
        using var process = Process.Start("xdelta3", arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private (byte[] Content, byte[] Diff) NewContent(int seed)
    {
        // Example: seed 30 gives 130,000 bytes, the first 100,000 shared with version 921, so the
        // diff stays small.
        byte[] content = f.Stored[921].Content[..100_000].Concat(Bytes(30_000, seed)).ToArray();
        string newFile = Write(Path.Combine(f.Root, $"new{seed}"), content), diff = Path.Combine(f.Root, $"diff{seed}");
        Xdelta3($"-e -f -s \"{f.StorePath(921)}\" \"{newFile}\" \"{diff}\"");
        return (content, File.ReadAllBytes(diff));
    }

    /// <summary>
    /// Temp files left under the service's wwwroot/external/DiffUpdate folder are named with the
    /// upload id followed by an underscore.
    /// </summary>
    private static string[] TempFiles(string key) => Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "wwwroot", "external", "DiffUpdate"), key + "_*");

    /// <summary>
    /// Defaults give valid MD5s and source 921, so each error case overrides just one field. The
    /// region hash names file 93, the file id of version 921.
    /// </summary>
    private Task<JObject> Post(string key, int fileVerId, byte[] content, byte[] diff, string fileMd5 = null, string chunkMd5 = null, int sourceFileVerId = 921, string storagePath = null) =>
        f.Post("/diffupdate", diff, ("uploadId", key), ("regionHash", f.RegionHash(key, 93, fileVerId, content.Length, storagePath: storagePath)), ("fileName", "d.txt"),
            ("size", content.Length), ("fileMd5", fileMd5 ?? Md5(content)), ("chunkMd5", chunkMd5 ?? Md5(diff)), ("sourceFileVerId", sourceFileVerId));

    [Fact]
    public async Task TheDiffRebuildsTheNewVersion()
    {
        var (content, diff) = NewContent(30);

        var reply = await Post("diffupdate", 301, content, diff);

        Assert.Equal("End", (string)reply["Status"]);
        Assert.Equal(content, File.ReadAllBytes(f.StorePath(301)));
        Assert.Equal(Md5(content), f.Records.Versions.Single(v => v.FileVerId == 301).FileMd5);
        Assert.Empty(TempFiles("diffupdate"));
    }

    [Fact]
    public async Task MistakesAnswerTheirErrorCodes()
    {
        var (content, diff) = NewContent(31);

        // A wrong whole-file MD5 gives 3203 and must leave neither the target file nor temp files
        // behind.
        Assert.Equal(3203, (int)(await Post("diffmd5", 302, content, diff, fileMd5: Md5(new byte[1])))["ErrorCode"]);
        Assert.False(File.Exists(f.StorePath(302)));
        Assert.Empty(TempFiles("diffmd5"));
        Assert.Equal(4318, (int)(await Post("diffsource", 303, content, diff, sourceFileVerId: 0))["ErrorCode"]);
        Assert.Equal(1333, (int)(await Post("diffchunk", 304, content, diff, chunkMd5: Md5(new byte[1])))["ErrorCode"]);
        string outside = Path.Combine(f.Root, "outside", "305.bin");
        // A storage path outside the store root gives 4304, and nothing may be written there.
        Assert.Equal(4304, (int)(await Post("diffoutside", 305, content, diff, storagePath: outside))["ErrorCode"]);
        Assert.False(File.Exists(outside));
        // A multipart body without a file part answers Begin, while one whose content type has no
        // boundary answers Error.
        Assert.Equal("Begin", (string)(await f.PostWithoutFile("/diffupdate"))["Status"]);
        Assert.Equal("Error", (string)(await f.PostWithoutFile("/diffupdate", boundary: false))["Status"]);
    }
}
