/*
 * Contract for a filter that takes a stream and returns one, with a settable FileHandle context.
 */
using System.IO;

namespace MelvoZa.Transport.Preview
{
    public interface IfilterStream
    {
        FileHandle FilterContext { get; set; }

        Stream filterStream(Stream stream);
    }
}
