/*
 * Streams a file into the HTTP response, honouring byte ranges. For the Dse and VtExt engines it
 * also puts an encrypted header in front and encrypts each block. WriteData drives the work: it
 * picks the engine and HeaderSize, calls SetStreamRange to parse Range, set headers and seek, gets
 * the head from GetEncryptionHead, writes the header slice, then reads, encrypts, writes and
 * flushes block by block. The response is treated as one virtual stream of header plus file, and
 * HeaderSize, HeaderStart, HeaderEnd and header are instance state set in that order and read
 * later. For non-zip files over 5 MB the encrypted head is cached in a static cache keyed by
 * region hash, so resumed requests can reuse it; it is evicted once the file is fully read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Code_Expand;
using MelvoZa.Downloader.Model;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Log;
using MelvoZa.Services;

namespace MelvoZa.Transport.Downloader
{
    public abstract class WriterBase
    {
        /// <summary>
        /// 头部信息
        /// </summary>
        protected int HeaderSize;
        /// <summary>
        /// The part of the header that the range asks for: from HeaderStart up to HeaderEnd.
        /// </summary>
        protected int HeaderStart, HeaderEnd;
        /// <summary>
        /// Numeric header value returned by GetSecHeadBuff for VtExt; it is passed to each VtExt
        /// block call and is set when that engine's head is computed or read from the cache.
        /// </summary>
        private long header;
        /// <summary>
        /// Static, so shared by every writer and request; holds the encrypted head under the region
        /// hash key and the VtExt numeric header under that key plus "_header".
        /// </summary>
        public static EDoc2CacheManager EncryptionHeadCache = new EDoc2CacheManager("DownloadEncryptionHeadCache", true);
        /// <summary>
        /// Supplies ZipGuid, ZipStatus, RegionHash and IsIE, and must be set before WriteData runs.
        /// </summary>
        public DownloaderBase Downloader;

        /// <summary>
        /// WriteData checks this before each block and before each flush; returning false stops the
        /// loop, which the base version never does.
        /// </summary>
        protected virtual bool IsConnected()
        {
            return true;
        }

        /// <summary>
        /// 设置文件下载时 断点续传
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="outputStream"></param>
        /// <param name="fileName"></param>
        /// <param name="contentType"></param>
        /// <param name="pStart"></param>
        /// <param name="pEnd"></param>
        protected virtual void SetStreamRange(Stream stream, Stream outputStream, string fileName,String contentType,out long pStart,out long pEnd )
        {
            // Range math uses a virtual length of header plus file: a 10000-byte file with
            // HeaderSize 4096 is sent as 14096 bytes, last index 14095.
            var totalLength = stream.Length;
            pStart = 0;
            pEnd = totalLength + HeaderSize - 1;
            HeaderStart = 0;
            HeaderEnd = HeaderSize;
            // With a non-empty ZipGuid no response headers are set and these defaults stand, so
            // the whole header and then the whole file are written from the current position.
            var length = totalLength + HeaderSize;
            //如果是 压缩包直接封装数据返回，暂不处理断点续传
            if (String.IsNullOrEmpty(Downloader.ZipGuid))
            {//设置断点续传 Content-Range

                var name = DownloaderConfig.GetDownloadFileName(fileName);
                //dm360 下载返回头 attachment;filename=
                HttpContext.Current.Response.Headers
                    .Add("Content-Disposition", "attachment; filename=\"" + name + "\";");

                // Only a request that carries Range gets status 206; without Range, pStart stays 0
                // and the Content-Range block below is skipped.
                if (HttpContext.Current.Request.Headers["Range"].Count > 0)
                {
                    HttpContext.Current.Response.StatusCode = 206;
                    var requestRange = HttpContext.Current.Request.Headers["Range"].ToString().Replace("bytes=", "");
                    // Forms handled: "500" (start only), "500-" (open end), "-500" (the last 500
                    // bytes), "0-499". A value that fails to parse leaves the default
                    // already held.
                    if (requestRange.IndexOf("-") < 0)
                    {
                        long.TryParse(requestRange, out pStart);
                    }
                    else if (requestRange.EndsWith("-"))
                    {
                        long.TryParse(requestRange.Replace("-", ""), out pStart);
                    }
                    else if (requestRange.IndexOf("-") == 0)
                    {
                        long.TryParse(requestRange.Replace("-", ""), out pStart);
                        // The suffix form counts back from the virtual length: "-500" on 14096
                        // bytes gives start 13596.
                        pStart = length - pStart;
                    }
                    else if (requestRange.IndexOf("-") > 0)
                    {
                        long.TryParse(requestRange.Split('-')[0], out pStart);
                        long.TryParse(requestRange.Split('-')[1], out pEnd);
                    }
                    // Clamps an end past the virtual last byte; length then becomes the byte count
                    // of this response, so "0-499" gives 500.
                    pEnd = Math.Min(pEnd, totalLength + HeaderSize - 1);
                    length = pEnd - pStart + 1;
                }
                HttpContext.Current.Response.Headers
                    .Add("Content-Length", length.ToString());

                if (pStart != 0 || HttpContext.Current.Request.Headers["Range"].Count > 0)
                {
                    // The total in Content-Range is always the virtual length, header included.
                    var cr = $"bytes {pStart}-{pEnd}/{totalLength + HeaderSize}";
                    HttpContext.Current.Response.Headers
                        .Add("Content-Range", cr);
                    // Converts client offsets to file offsets by removing the header. Example:
                    // HeaderSize 4096, request "5000-" gives file start 904. A start inside the
                    // header gives file start 0, behind the header's part of the range.
                    if (HeaderSize > 0)
                    {
                        // Request "100-199" with HeaderSize 4096 gives HeaderStart 100, HeaderEnd
                        // 200, file start 0 and file end -3897, so only header bytes 100 to 199
                        // are sent and the read loop writes nothing.
                        HeaderStart = (int)Math.Min(pStart, HeaderSize);
                        HeaderEnd = (int)Math.Min(pEnd + 1, HeaderSize);
                        if (pStart > 0)
                        {
                            pStart = Math.Max(pStart - HeaderSize, 0);
                        }
                        // pEnd becomes a file offset, and the read loop in WriteData stops after
                        // it.
                        pEnd = pEnd - HeaderSize;
                    }

                    // The stream is only moved here; on other paths it is read from its current
                    // position.
                    stream.Position = pStart;
                }
            }
        }

        /// <summary>
        /// 将文件的流数据返回到响应流
        /// </summary>
        /// <param name="inputStream">输入流</param>
        /// <param name="outputStream">响应流</param>
        /// <param name="fileName">文件名称</param>
        /// <param name="contentType">文件类型</param>
        public virtual bool WriteData(Stream inputStream, Stream outputStream, string fileName, string contentType, DownloadDocInfo downloadDocInfo,MelvoZa.Encryption.EncryptedEngine encryptedEngine)
        {

            //数据加密
            //按照不同的加密算法解密

            bool isDseOrVtext = false;
            // The name stays empty unless the document needs encryption and the engine has info,
            // and then neither block handler runs.
            string encryptEngineName = string.Empty;
            if (downloadDocInfo.isNeedEncryped && encryptedEngine.EncryptInfo != null)
            {
                encryptEngineName = encryptedEngine.EncryptInfo.Name;
            }
            if (encryptEngineName == "Dse" || encryptEngineName == "VtExt")
                isDseOrVtext = true;

            MelvoZa.Services.IEncryptedManagement encryInstance = null;

            // An empty stream gets no engine instance and keeps its current HeaderSize.
            if (inputStream.Length > 0 & isDseOrVtext)
            {
                if (encryptEngineName == "Dse")
                    HeaderSize = 4096;
                else if (encryptEngineName == "VtExt")
                    HeaderSize = 1024;
                encryInstance = encryptedEngine.CreateInstance();
            }

            long start, end;
            // Must follow the HeaderSize choice above because the range math subtracts it; start
            // and end come back as file offsets.
            SetStreamRange(inputStream, outputStream, fileName, contentType, out start, out end);
            
            //数据加密 获取头部或加密位移
            long originPos = inputStream.Position;
            byte[] headBuff = GetEncryptionHead(isDseOrVtext, inputStream, downloadDocInfo, encryInstance, start, encryptEngineName);
            inputStream.Position = originPos;
            int read = 0;
            // Zip progress is tracked per file: the size here, then position and running total
            // inside the loop.
            if (this.Downloader.ZipStatus != null)
            {
                this.Downloader.ZipStatus.CurrentFileSize = inputStream.Length;
            }
            // The header's part of the range goes out before the file's bytes, so resumed ranges
            // do not repeat it.
            if (downloadDocInfo.isNeedEncryped && HeaderEnd > HeaderStart)
            {
                outputStream.Write(headBuff, HeaderStart, HeaderEnd - HeaderStart);
            }
            // Ends at the range end or the stream end, whichever comes first; for a range that
            // lies inside the header, end is negative and nothing is read.
            while (inputStream.Position < inputStream.Length && inputStream.Position < (end + 1))
            {

                if (!IsConnected())
                {
                    break;
                }

                // The block size is capped by the bytes left in the range, so the last block is
                // short instead of going past end.
                int count = (int)Math.Min(end + 1 - inputStream.Position, DownloaderConfig.GetPushBlockLength(inputStream.Length, start, end));

                // The engines get the file offset from before the read, so each block is encrypted
                // by its offset in the file.
                int readPosition = (int)inputStream.Position;
                byte[] buffer = new byte[count];
                read = inputStream.Read(buffer, 0, count);
                if (downloadDocInfo.isNeedEncryped)
                {
                    // A block that the engine fails to encrypt is not sent.
                    if(encryptEngineName=="Dse" && !BufferHandlerDSE(buffer, read, readPosition, headBuff, encryInstance))
                        return false;
                    if (encryptEngineName == "VtExt" && !BufferHandlerVTEXT(header, readPosition, buffer, read, encryInstance))
                        return false;
                }

                // Writes only the bytes actually read, which can be fewer than count.
                outputStream.Write(buffer, 0, read);

                if (IsConnected())
                {
                    outputStream.Flush();
                }
                if (this.Downloader.ZipStatus!=null)
                {
                    this.Downloader.ZipStatus.CurrentPosition = inputStream.Position;
                    this.Downloader.ZipStatus.ZipedSize+= read;
                }
                // When a non-zip file over 5 MB using Dse or VtExt has been fully read, its cached
                // head and numeric header are evicted; a failure is logged and the download goes
                // on.
                if (isDseOrVtext && inputStream.Position >= inputStream.Length&&this.Downloader.ZipStatus==null&& downloadDocInfo.FileSize > 1024 * 1024 * 5)
                {
                    try
                    {
                        var regionHashKey = this.Downloader.RegionHash.Split("|")[0];
                        EncryptionHeadCache.Remove(regionHashKey);
                        EncryptionHeadCache.Remove(regionHashKey + "_header");
                    }
                    catch (Exception exe)
                    {
                        LogManager.Error("WriteData", exe.Message, exe.ToString());

                    }

                }
            }

            if (String.IsNullOrEmpty(Downloader.ZipGuid))
            {
                //dm110 ie 浏览器多线程下载时，存在两条记录
                if (Downloader.IsIE|| inputStream.Length< 1024 * 1024 * 10)
                {
                    // When not zipping, removes the download check cache entry for this region
                    // hash for IE clients or for files under 10 MB.
                    var regionHashKey = DownloadManager.Downloader.GetRegionHashKey(this.Downloader.RegionHash);
                    DownloadManager.Downloader.RemoveDownloadCheckCache(regionHashKey);
                }
            }

            // True only for a complete read that began at file offset 0 or is part of a zip; start
            // has the header taken off, so a range starting inside the header counts as 0, while a
            // resumed range returns false even when it reaches the end.
            return (!String.IsNullOrEmpty(Downloader.ZipGuid) || start == 0) && inputStream.Position >= inputStream.Length;
        }

        /// <summary>
        /// 写数据流
        /// </summary>
        /// <param name="buffer">二进制流</param>
        /// <param name="readCount">数据流的读取长度</param>
        /// <param name="position">数据流开始位置</param>
        protected virtual void BufferHandler(byte[] buffer, int readCount, long position,byte[] headBuff, MelvoZa.Encryption.EncryptedEngine encryptedEngine)
        {
            // Acts only for the Dse engine and makes a new engine instance on each call; a failed
            // code is logged, not returned.
            if (encryptedEngine.EncryptInfo.Name == "Dse")
            {
                var result = encryptedEngine.CreateInstance().Encrypt(buffer, readCount, (int)position, headBuff).Result;
                if (result.code == Package.Server.Const.SUCCESS)
                {
                    buffer = ((byte[])result.data);
                }
                else
                {
                    LogManager.Error("WriteData","BufferHandler>>>>>response.code:"+ result.code.ToString()
                        );
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="readCount"></param>
        /// <param name="position"></param>
        /// <param name="headBuff"></param>
        /// <param name="encryInstance"></param>
        protected virtual bool BufferHandlerDSE(byte[] buffer, int readCount, long position, byte[] headBuff, MelvoZa.Services.IEncryptedManagement encryInstance)
        {
            // The engine gets the plain block, its file offset and the encrypted head; on success
            // the first readCount bytes of the result overwrite the buffer in place, so the caller
            // then writes the encrypted bytes.
            var result = encryInstance.Encrypt(buffer, readCount, (int)position, headBuff).Result;
            if (result.code == Package.Server.Const.SUCCESS)
            {
                Array.Copy((byte[])result.data, buffer, readCount);
                return true;
            }
            else
            {
                LogManager.Error("WriteData", "BufferHandler>>>>>response.code:" + result.code.ToString()
                    );
                // False makes WriteData return at once, with the response only partly written.
                return false;
            }
        }

        protected virtual bool BufferHandlerVTEXT(long header, int readPosition, byte[] buffer, int read, MelvoZa.Services.IEncryptedManagement  encryInstance)
        {
            // VtExt encrypts each block from the numeric header set by GetEncryptionHead and the
            // block's file offset, not from the head buffer.
            var result = encryInstance.Encrypt(header, readPosition, buffer, read).Result;
            if (result.code == Package.Server.Const.SUCCESS)
            {
                Array.Copy((byte[])result.data, buffer, read);
                return true;
            }
            else
            {
                LogManager.Error("WriteData", "BufferHandler>>>>>response.code:" + result.code.ToString()
                    );
                return false;
            }
        }

        /// <summary>
        /// 写数据流
        /// </summary>
        /// <param name="header">加密头部信息</param>
        /// <param name="readPosition">数据流开始位置</param>
        /// <param name="buffer">二进制流</param>
        /// <param name="read">数据流的读取长度</param>
        protected virtual void BufferHandler(long header, int readPosition, byte[] buffer, int read, MelvoZa.Encryption.EncryptedEngine encryptedEngine=null)
        {
            // Acts only for the VtExt engine and makes a new engine instance on each call; a
            // failed code is logged.
            if (encryptedEngine.EncryptInfo.Name == "VtExt")
            {

                var result = encryptedEngine.CreateInstance().Encrypt(header, readPosition, buffer, read).Result;
                if (result.code == Package.Server.Const.SUCCESS)
                {
                    buffer = ((byte[])result.data);
                }
                else
                {
                    LogManager.Error("WriteData", "BufferHandler>>>>>response.code:" + result.code.ToString()
                    );
                }

            }
        }

        /// <summary>
        /// 加密头部数据
        /// </summary>
        /// <param name="isDSEorVTEXT"></param>
        /// <param name="inputStream"></param>
        /// <param name="downloadDocInfo"></param>
        /// <param name="encryInstance"></param>
        /// <param name="start"></param>
        protected virtual byte[] GetEncryptionHead(bool isDSEorVTEXT, Stream inputStream, DownloadDocInfo downloadDocInfo, MelvoZa.Services.IEncryptedManagement encryInstance,long start,string encryptEngineName)
        {
            byte[] headBuff = null; 
            if (isDSEorVTEXT && inputStream.Length > 0)
            {
                //起始为0 表示分块下载，要么需要重新计算加密头。
                var regionHashKey = this.Downloader.RegionHash.Split("|")[0];
                // The cache is read only for resumed requests (file start above 0) of non-zip
                // files over 5 MB; Convert.ToInt64 turns a null entry into 0.
                if (this.Downloader.ZipStatus == null && downloadDocInfo.FileSize > 1024 * 1024 * 5)//大于5M超过分片本身大小，否则读取路径为null
                {
                    if (start > 0)
                    {
                        headBuff = EncryptionHeadCache[regionHashKey] as byte[];
                        header = Convert.ToInt64(EncryptionHeadCache[regionHashKey + "_header"]);
                    }
              
                }

                // On a cache miss or empty entry the header is rebuilt. Only Dse reads it from the
                // start of the file; VtExt passes a zeroed buffer.
                if (headBuff == null|| headBuff.Length == 0)
                {

                    headBuff = new byte[HeaderSize];
                    // This leaves the stream just past the head, and WriteData restores the range
                    // position afterwards.
                    inputStream.Position = 0;
                    if(encryptEngineName=="Dse")
                        inputStream.Read(headBuff, 0, HeaderSize);
                    // On a failed code the buffer built above is returned as it is and header
                    // keeps its earlier value.
                    var result= encryInstance.GetSecHeadBuff(headBuff).Result;
                    if (result.code == Package.Server.Const.SUCCESS)
                    {
                        headBuff = ((byte[])result.data);

                        if (encryptEngineName == "VtExt")
                            header = Convert.ToInt64(result.message);
                            // Runs for both engines, not only VtExt: a first request (start 0) for
                            // a file over 5 MB stores the head and header for later resumed
                            // requests.
                            if (start == 0 && downloadDocInfo.FileSize > 1024 * 1024 * 5)
                            {
                                EncryptionHeadCache[regionHashKey] = headBuff;
                                EncryptionHeadCache[regionHashKey + "_header"] = header;
                            }
                    }
                }
            }

            // Streams that are unencrypted or empty get a zeroed buffer of HeaderSize, so the
            // caller never receives null.
            if (headBuff == null)
            {
                headBuff = new byte[HeaderSize];
            }
            return headBuff;
        }
    }
}
