// Plain stand-in for the encryption products (MelvoZa.Encryption, MelvoZa.Services), which can't be had.
// The setting EncryptEngine names the engine: none, Dse, VtExt or Tipray. Dse and VtExt give the changed bytes
// back as a new buffer, Tipray writes them into the caller's. The rule is reversible (each byte at file offset p
// is XORed with (p * 31 + header length) & 0xFF), behind a header that starts with "<engine> stand-in header", so
// a download can be checked by hand.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelvoZa.Server.Core;

namespace MelvoZa.Encryption
{
    public class EncryptInfo
    {
        public string Name { get; set; }
    }

    public class EncryptedEngine
    {
        /// <summary>
        /// The engine that the settings name; EncryptInfo is null when none is.
        /// </summary>
        public EncryptedEngine()
        {
            string name = PageHelper.GetConfigurationSettingsValue("EncryptEngine", "none");
            EncryptInfo = string.Equals(name, "none", StringComparison.OrdinalIgnoreCase) ? null : new EncryptInfo { Name = name };
        }

        public EncryptInfo EncryptInfo { get; }

        public Services.IEncryptedManagement CreateInstance()
        {
            return new Services.EncryptedManagement(EncryptInfo?.Name);
        }
    }
}

namespace MelvoZa.Services
{
    public class EncryptedResult
    {
        public int code { get; set; }
        public object data { get; set; }
        public string message { get; set; }
    }

    public interface IEncryptedManagement
    {
        Task<EncryptedResult> GetSecHeadBuff(byte[] headBuff);
        Task<EncryptedResult> Encrypt(byte[] buffer, int readCount, int position, byte[] headBuff);
        Task<EncryptedResult> Encrypt(long header, int position, byte[] buffer, int readCount);
        Task<EncryptedResult> IsSecFile(Stream stream);
        Task<EncryptedResult> Encrypt(byte[] encryptBuffer, int encryptLength, byte[] fileBuffer, int readCount, int position, int fileHandle);
        Task<EncryptedResult> Release(int fileHandle);
    }

    public class EncryptedManagement : IEncryptedManagement
    {
        private const int TiprayHeaderSize = 512;
        private static int handles;
        private readonly string name;

        public EncryptedManagement(string engineName)
        {
            name = engineName;
        }

        private static Task<EncryptedResult> Reply(object data, string message = "")
        {
            return Task.FromResult(new EncryptedResult { code = Package.Server.Const.SUCCESS, data = data, message = message });
        }

        /// <summary>
        /// The reversible rule: applying it twice gives the bytes back.
        /// </summary>
        public static void Transform(byte[] buffer, int offset, int count, long position, long headerSize)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] ^= (byte)((position + i) * 31 + headerSize);
            }
        }

        private byte[] Header(int length)
        {
            byte[] header = new byte[length];
            byte[] text = Encoding.ASCII.GetBytes(name + " stand-in header");
            Array.Copy(text, header, Math.Min(text.Length, length));
            return header;
        }

        public Task<EncryptedResult> GetSecHeadBuff(byte[] headBuff)
        {
            return Reply(Header(headBuff.Length), headBuff.Length.ToString());
        }

        public Task<EncryptedResult> Encrypt(byte[] buffer, int readCount, int position, byte[] headBuff)
        {
            byte[] data = (byte[])buffer.Clone();
            Transform(data, 0, readCount, position, headBuff.Length);
            return Reply(data);
        }

        public Task<EncryptedResult> Encrypt(long header, int position, byte[] buffer, int readCount)
        {
            byte[] data = (byte[])buffer.Clone();
            Transform(data, 0, readCount, position, header);
            return Reply(data);
        }

        public Task<EncryptedResult> IsSecFile(Stream stream)
        {
            return Reply(true, Interlocked.Increment(ref handles).ToString());
        }

        public Task<EncryptedResult> Encrypt(byte[] encryptBuffer, int encryptLength, byte[] fileBuffer, int readCount, int position, int fileHandle)
        {
            int headerLength = position == 0 ? TiprayHeaderSize : 0;
            Array.Copy(Header(TiprayHeaderSize), encryptBuffer, headerLength);
            Array.Copy(fileBuffer, 0, encryptBuffer, headerLength, readCount);
            Transform(encryptBuffer, headerLength, readCount, position, TiprayHeaderSize);
            return Reply(encryptBuffer, (headerLength + readCount).ToString());
        }

        public Task<EncryptedResult> Release(int fileHandle)
        {
            return Reply(fileHandle);
        }
    }
}
