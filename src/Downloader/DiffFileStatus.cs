/*
 * Stages of a diff file job, ending in completion or error.
 */
namespace MelvoZa.Transport.Downloader
{
    public enum DiffFileStatus
    {
        Begin = 0,
        Error = 1,
        GetSourceVer = 2,
        GetTargetVer = 3,
        GeneratingDiff = 4,
        Complete = 5
    }
}
