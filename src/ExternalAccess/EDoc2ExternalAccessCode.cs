namespace MelvoZa.Transport.ExternalAccess
{
    /// <summary>
    /// Error codes that the external access handlers answer with.
    /// </summary>
    public enum EDoc2ExternalAccessCode
    {
        /// <summary>
        /// regionHash missing or unreadable
        /// </summary>
        ParamRegionHashInvalid = 4304,
        /// <summary>
        /// size differs from the regionHash's FileSize
        /// </summary>
        FileSizeErrorOfCheckStep = 4307,
        /// <summary>
        /// the posted content's MD5 differs from the one sent
        /// </summary>
        Hash404_1333 = 1333,
        /// <summary>
        /// the stored source file can't be read, or its size differs from its record
        /// </summary>
        GetFileStorageSizeError = 4317,
        /// <summary>
        /// the file version doesn't exist
        /// </summary>
        FileVerNotExists = 4318
    }
}
