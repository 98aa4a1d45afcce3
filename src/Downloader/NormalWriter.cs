/*
 * Writer that adds nothing to WriterBase and uses its inherited behaviour unchanged.
 */
namespace MelvoZa.Transport.Downloader
{
    public class NormalWriter : WriterBase
    {
    }
}
