/*
 * Copies a file or byte range from the input stream to the client in blocks, encrypting each block
 * through an instance of the given EncryptedEngine when the document needs it. The input is first
 * checked with IsSecFile to get a file id, each encrypted block is passed that id and its read
 * offset, and the id is released once the copy ends. Progress goes to the downloader's ZipStatus
 * when one exists, and the method returns true only when the whole input has been read.
 */
using MelvoZa.Downloader.Model;
using MelvoZa.Encryption;
using MelvoZa.Package.Log;
using System;
using System.IO;

namespace MelvoZa.Transport.Downloader
{
    /// <summary>
    /// 传芯掌印的写入实现
    /// </summary>
    public class TiprayWriter : WriterBase
    {
        public override bool WriteData(Stream inputStream, Stream outputStream, string fileName, string contentType, DownloadDocInfo downloadDocInfo, EncryptedEngine encryptedEngine)
        {
            int dfileId = -1;
            // A 512-byte header slot is reserved only when encryption is needed and the engine has
            // encryption info; otherwise HeaderSize keeps its current value.
            if (downloadDocInfo.isNeedEncryped && encryptedEngine.EncryptInfo != null)
            {
                HeaderSize = 512;
            }

            long start, end;
            SetStreamRange(inputStream, outputStream, fileName, contentType, out start, out end);
            // The position set by SetStreamRange is saved here and restored after the IsSecFile
            // check, so the copy starts where the range begins.
            long originPos = inputStream.Position;
            var encryInstance = encryptedEngine.CreateInstance();

            if (downloadDocInfo.isNeedEncryped)
            {
                var tipResult = encryInstance.IsSecFile(inputStream).Result;
                // When IsSecFile succeeds and reports true, its message holds the file id; a
                // negative id is released and the write fails. Otherwise the id stays -1 and is
                // still passed to Encrypt.
                if (tipResult.code == Package.Server.Const.SUCCESS && bool.Parse(tipResult.data.ToString()))
                {
                    dfileId = Convert.ToInt32(tipResult.message);
                    if (dfileId < 0)
                    {
                        encryInstance.Release(dfileId);
                        LogManager.Info($"Tipray_Api_C_DllCeBuf:{dfileId}");
                        return false;
                    }
                }
            }
            inputStream.Position = originPos;
            int readLenth = 0;
            if (Downloader.ZipStatus != null)
            {
                Downloader.ZipStatus.CurrentFileSize = inputStream.Length;
            }
            // Stops at the end of the file or the end of the range, whichever comes first. A range
            // that ends inside the header still encrypts the first byte, which brings the header.
            long lastByte = Math.Max(end, 0);
            while (inputStream.Position < inputStream.Length && inputStream.Position < (lastByte + 1))
            {
                // When IsConnected is false the loop ends, and the method returns true only if the
                // input had already been fully read.
                if (IsConnected())
                {
                    int blockLength = (int)Math.Min(lastByte + 1 - inputStream.Position, DownloaderConfig.GetPushBlockLength(inputStream.Length, start, end));
                    if (downloadDocInfo.isNeedEncryped)
                    {
                        byte[] fileBuffer = new byte[blockLength];
                        // The output buffer has room for the block plus HeaderSize, because the
                        // encrypted first block carries the header.
                        byte[] encryptBuffer = new byte[blockLength + HeaderSize];
                        int readPosition = (int)inputStream.Position;
                        readLenth = inputStream.Read(fileBuffer, 0, blockLength);

                        var encryptResult = encryInstance.Encrypt(encryptBuffer, blockLength + HeaderSize, fileBuffer, readLenth, readPosition, dfileId).Result;
                        if (encryptResult.code == Package.Server.Const.SUCCESS)
                        {
                            // The encryptor reports how many bytes it produced, and only those are
                            // written; the header that comes with the first block is cut to the
                            // range's HeaderStart and HeaderEnd.
                            int headerSkip = readPosition == 0 ? HeaderStart : 0;
                            int produced = end < 0 ? HeaderEnd : Convert.ToInt32(encryptResult.message);
                            outputStream.Write(encryptBuffer, headerSkip, produced - headerSkip);
                        }
                        else
                        {
                            LogManager.Error("WriteData", "BufferHandler>>>>>response.code:" + encryptResult.code, null);
                            encryInstance.Release(dfileId);
                            return false;
                        }
                    }
                    else
                    {
                        byte[] mFileBuffer = new byte[blockLength];
                        readLenth = inputStream.Read(mFileBuffer, 0, blockLength);
                        outputStream.Write(mFileBuffer, 0, readLenth);
                    }
                    if (IsConnected())
                    {
                        outputStream.Flush();
                    }
                    if (Downloader.ZipStatus != null)
                    {
                        Downloader.ZipStatus.CurrentPosition = inputStream.Position;
                        // ZipedSize grows by bytes read from the input, not bytes written, so
                        // header bytes are not counted.
                        Downloader.ZipStatus.ZipedSize += readLenth;
                    }
                }
                else
                {
                    break;
                }
            }
            // The id is released after the loop, even after a disconnect; a failed release is only
            // logged and does not change the result.
            if (downloadDocInfo.isNeedEncryped)
            {
                var result = encryInstance.Release(dfileId);
                if (result.Result.code != Package.Server.Const.SUCCESS)
                {
                    LogManager.Error("WriteData", "Release>>>>>response.code:" + result.Result.code, null);
                }
            }
            return inputStream.Position >= inputStream.Length;
        }
    }
}
