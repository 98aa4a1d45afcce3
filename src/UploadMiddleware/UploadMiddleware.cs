/*
 * Receives multipart upload requests and writes each file part into a storage stream obtained from
 * a PostedFile, reporting progress through an UploadProgress record keyed by the uploadId field.
 * Form fields go into a KeyValueAccumulator as their sections arrive, and the first file part
 * creates the PostedFile from them. If second-pass is enabled and the server recognises the file's
 * MD5, the upload is closed without reading the data. Otherwise the part is buffered in memory,
 * checked, and copied to the target stream in slices, while the progress record is refreshed with
 * Fetch and saved with Push. When earlier chunks plus this block reach the file's Length, Close is
 * called and the upload is marked End. On failure the catch undoes the file creation, clears cache
 * and reports an error code.
 */
using MelvoZa.Common;
using MelvoZa.Package.Log;
using static MelvoZa.Server.Core.ExtUtils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace MelvoZa.Transport.UploadMiddleware
{
    public class UploadMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// 209715200 is 200 × 1024 × 1024, so in chunked mode each write to the target stream is at
        /// most 200 MiB. The field is static and shared by every request.
        /// </summary>
        private static long toStorageSize = 209715200;//transfer to storage -- one progress size
        public UploadMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // Start time for the total-duration log written in the finally block.
            DateTime dtMethodAdd = DateTime.Now;
            // The CORS headers are set before the content-type check, so passed-through requests
            // carry them as well. Preflight answers may be cached for 30 seconds.
            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            context.Response.Headers.Add("Access-Control-Allow-Headers", "content-type");
            context.Response.Headers.Add("Access-Control-Max-Age", "30");

            // Requests that are not multipart go to the next middleware untouched.
            if (!MultipartRequestHelper.IsMultipartContentType(context.Request.ContentType))
            {
                await _next(context);
                return;
            }

            // Stays null until the first file part. The catch uses it to choose between
            // second-pass recovery, rollback, or a plain error report.
            PostedFile postedFile = null;
            // An empty record is ready for the catch even if parsing fails before any file part is
            // seen.
            UploadProgress uploadProgress = new UploadProgress();
            try
            {
                var formAccumulator = new KeyValueAccumulator();


                // Used to accumulate all the form url encoded key value pairs in the request.

                var formOptions = new FormOptions();
                string boundary = MultipartRequestHelper.GetBoundary(
                    MediaTypeHeaderValue.Parse(context.Request.ContentType),
                    formOptions.MultipartBoundaryLengthLimit);
                // The third argument sets the reader's buffer size to 10 MiB.
                var reader = new MultipartReader(boundary, context.Request.Body, 10 * 1024 * 1024);
                MultipartSection section = await reader.ReadNextSectionAsync();
                while (section != null)
                {
                    ContentDispositionHeaderValue contentDisposition;
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition,
                        out contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            var uploadId = string.Empty;
                            // uploadId is only known if its field precedes the file part in the
                            // body; otherwise the progress record is keyed by an empty string.
                            if (formAccumulator.GetResults().ContainsKey("uploadId"))
                            {
                                uploadId = (string)formAccumulator.GetResults()["uploadId"];
                            }
                            uploadProgress = new UploadProgress(uploadId);
                            // The presence of an approved field rejects the upload, with the
                            // reason field's text as the error message.
                            if (formAccumulator.GetResults().ContainsKey("approved"))
                            {
                                throw new Exception((string)formAccumulator.GetResults()["reason"]);
                            }
                            uploadProgress = uploadProgress.Fetch();
                            // A resend of a finished upload gets the stored final state back, and
                            // the file part is not read.
                            if (uploadProgress.Status == UploadStatus.End)
                            {
                                await context.Response.WriteAsync(uploadProgress.ToString(), context.RequestAborted);
                                return;
                            }

                            uploadProgress.Status = UploadStatus.Uploading;

                            Stream targetStream = null;
                            bool bSecondPass = false;
                            // Only the first file part in a request creates the PostedFile, using
                            // the fields accumulated so far.
                            if (postedFile == null)
                            {
                                // A non-zero ErrorCode fetched for this uploadId is cleared and
                                // pushed before the new attempt starts, so the client stops seeing
                                // the old error.
                                if (uploadProgress.ErrorCode != 0)
                                {
                                    uploadProgress.ErrorCode = 0;
                                    uploadProgress.Message = string.Empty;
                                    uploadProgress.Push();
                                }

                                postedFile = new PostedFile(ref formAccumulator, uploadProgress);
                                // Second-pass is tried only when it is enabled in
                                // PrimaryServerConfig and the client sent fileMd5.
                                if (PrimaryServerConfig.CFSecondPass && !string.IsNullOrEmpty(postedFile.FileMd5))
                                {
                                    bSecondPass = postedFile.CheckSecondPass();
                                }
                                if (bSecondPass)
                                {
                                    if (targetStream != null)
                                    {
                                        targetStream.Dispose();
                                        targetStream = null;
                                    }

                                    // The file is closed at once as a second-pass upload. The
                                    // part's body is never read here and is skipped by the next
                                    // ReadNextSectionAsync.
                                    UpdateProgressBySecondPass(postedFile, uploadProgress);
                                }
                                else
                                {
                                    targetStream = await postedFile.OutputStream();
                                    uploadProgress = uploadProgress.Fetch();
                                }
                            }

                            if (!bSecondPass)
                            {
                                // Each part is first read in full into this memory buffer, so the
                                // size and MD5 checks see the complete bytes before anything is
                                // written.
                                using var tempStream = new MemoryStream();
                                // contentStream is the same object as targetStream, so the using
                                // block disposes the target stream when it ends.
                                using (var contentStream = targetStream)
                                {
                                    // File upload
                                    int read = 0;
                                    int iOneBufferSize = 5 * 1024 * 1024;
                                    byte[] b = new byte[iOneBufferSize];
                                    // The chunks field selects chunked mode, where the percent
                                    // covers the whole file. Without it, receiving fills 0 to 80
                                    // percent and writing fills 80 to 100.
                                    if (formAccumulator.GetResults().ContainsKey("chunks"))
                                    {
                                        DateTime dtTemp = DateTime.Now;
                                        while (true)
                                        {
                                            if ((read = await section.Body.ReadAsync(b, 0, iOneBufferSize)) <= 0)
                                            {
                                                LogManager.Info($"{postedFile?.FileName ?? ""} 单，body.read,网络流读取耗时:{(DateTime.Now - dtTemp).TotalMilliseconds},length={tempStream.Length},start:{dtTemp.ToString("yyyy-MM-dd HH:mm:ss.ffff")},end:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff")}");
                                                break;
                                            }
                                            await tempStream.WriteAsync(b, 0, read);
                                        }

                                        tempStream.Position = 0;
                                        // The MD5 is compared case-insensitively, and only when
                                        // the client sent chunkMd5. A mismatch throws the
                                        // UploadFilePackageIsNotMatch code as digits, which
                                        // becomes that ErrorCode. The position is set back to 0
                                        // before copying.
                                        if (!string.IsNullOrEmpty(postedFile.ChunkMd5))
                                        {
                                            var sChunkRecvMd5 = CrypFile.GetFileMD5(tempStream);
                                            if (!postedFile.ChunkMd5.ToLower().Equals(sChunkRecvMd5.ToLower()))
                                            {
                                                LogManager.Info($"块md5验证不一致,paramChunkMd5={postedFile.ChunkMd5},serverChumkMd5={sChunkRecvMd5},verId:{postedFile.UploadData.FileVerId},BlockSize={postedFile.BlockSize},ReceivedChunkLength={tempStream.Length}");
                                                throw new Exception(((int)MelvoZa.Common.Error.UploadFilePackageIsNotMatch).ToString());
                                            }
                                            tempStream.Position = 0;
                                        }

                                        //write stream to cache file
                                        int iCurLen = 0;
                                        //to storage size
                                        Stopwatch stopwatch = Stopwatch.StartNew();
                                        // A Length of 0 is replaced by this block's received
                                        // length, so a single block then counts as the whole file.
                                        if (postedFile.Length == 0)
                                        {
                                            postedFile.Length = tempStream.Length;
                                        }
                                        // The received byte count must equal BlockSize exactly;
                                        // otherwise the request fails with UploaderFailed and this
                                        // text.
                                        if (tempStream.Length !=
                                            postedFile.BlockSize)
                                        {
                                            throw new Exception(
                                                $"The requested size does not match the received size. received:{tempStream.Length}，blockSize:{postedFile.BlockSize}");
                                        }
                                        // Copies the buffer in slices of at most 200 MiB. Example:
                                        // a 300 MiB block is written as 200 MiB and then 100 MiB.
                                        while (tempStream.Position < postedFile.BlockSize)
                                        {
                                            int size = (int)Math.Min(postedFile.BlockSize - tempStream.Position,
                                                toStorageSize);
                                            byte[] buffer = new Byte[size];
                                            // A positive Offset means the first Offset bytes of
                                            // this block are skipped. If Offset is larger than
                                            // BlockSize, nothing is written: progress is pushed
                                            // using the received length, and the request ends
                                            // early with that reply.
                                            if (postedFile.Offset > 0)
                                            {
                                                if (postedFile.Offset > 0 &&
                                                    postedFile.Offset > postedFile.BlockSize)
                                                {
                                                    uploadProgress = uploadProgress.Fetch();
                                                    uploadProgress.Percent =
                                                        (tempStream.Length + postedFile.ChunkSize * postedFile.Chunk) *
                                                        100 / (postedFile.Length > 0 ? postedFile.Length : Int64.MaxValue);
                                                    uploadProgress.Push();
                                                    await context.Response.WriteAsync(uploadProgress.ToString(),context.RequestAborted);
                                                    return;
                                                }
                                                // The skipped bytes are read and thrown away.
                                                // Example: BlockSize 10 MiB and Offset 4 MiB give a
                                                // size of 10 MiB, 4 MiB are read past, the next read
                                                // returns the remaining 6 MiB, and only those 6 MiB
                                                // are written.
                                                while (postedFile.Offset > 0)
                                                {
                                                    var bufferOffset = new byte[postedFile.Offset];
                                                    iCurLen = await tempStream.ReadAsync(bufferOffset, 0,
                                                        postedFile.Offset);
                                                    postedFile.Offset = postedFile.Offset - iCurLen;
                                                }

                                                // Offset is cleared so that later slices of this
                                                // block are not skipped.
                                                postedFile.Offset = 0;

                                            }
                                            // iCurLen, not size, is written, because after
                                            // skipping the read can return fewer bytes than size.
                                            iCurLen = await tempStream.ReadAsync(buffer, 0, size);
                                            DateTime dt3 = DateTime.Now;
                                            await targetStream.WriteAsync(buffer, 0, iCurLen);
                                            LogManager.Info($"{postedFile?.FileName ?? ""} 单，targetStream.WriteAsync,落盘耗时:{(DateTime.Now - dt3).TotalMilliseconds}start:{dt3.ToString("yyyy-MM-dd HH:mm:ss.ffff")},end:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff")}");

                                            // Progress is pushed at most about every 200 ms, plus
                                            // once when the block ends. Earlier chunks count as
                                            // ChunkSize × Chunk: ChunkSize 5 MB, Chunk 2, Position
                                            // 5 MB and Length 20 MB give (5 + 10) × 100 / 20 = 75.
                                            // A Length of 0 divides by Int64.MaxValue, which gives
                                            // 0. Errors while updating progress are ignored so the
                                            // write continues.
                                            if (stopwatch.ElapsedMilliseconds >= 200 ||
                                                tempStream.Position == postedFile.BlockSize)
                                            {
                                                try
                                                {
                                                    stopwatch = Stopwatch.StartNew();
                                                    uploadProgress = uploadProgress.Fetch();
                                                    uploadProgress.Percent =
                                                        (tempStream.Position + postedFile.ChunkSize * postedFile.Chunk) *
                                                        100 / (postedFile.Length > 0 ? postedFile.Length : Int64.MaxValue);
                                                    uploadProgress.Push();
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                            }
                                        }

                                        stopwatch = null;
                                    }
                                    else
                                    {
                                        // Percent here is received bytes × 80 / Content-Length,
                                        // and is set only when that header is present.
                                        // Content-Length also counts boundaries and other fields,
                                        // so the value stays under 80 until it is set to 80 below.
                                        // Example: 50 MB of a 100 MB body gives 40.
                                        while ((read = await section.Body.ReadAsync(b, 0, iOneBufferSize)) > 0)
                                        {
                                            await tempStream.WriteAsync(b, 0, read);
                                            uploadProgress = uploadProgress.Fetch();
                                            if (context.Request.ContentLength.HasValue)
                                            {
                                                uploadProgress.Percent = tempStream.Length * 80 / context.Request.ContentLength.Value;
                                            }
                                            uploadProgress.Push();
                                        }

                                        uploadProgress = uploadProgress.Fetch();
                                        uploadProgress.Percent = 80;
                                        uploadProgress.Push();
                                        tempStream.Position = 0;
                                        Stopwatch stopwatch = Stopwatch.StartNew();
                                        if (postedFile.Length == 0)
                                        {
                                            postedFile.Length = tempStream.Length;
                                        }
                                        // Writes in slices of up to 10 MiB; a zero-byte read stops
                                        // the loop early.
                                        while (tempStream.Position < postedFile.BlockSize)
                                        {
                                            iOneBufferSize = (int)Math.Min(postedFile.BlockSize - tempStream.Position,
                                                10 * 1024 * 1024);
                                            b = new byte[iOneBufferSize];
                                            read = await tempStream.ReadAsync(b, 0, iOneBufferSize);
                                            if (read <= 0)
                                            {
                                                break;
                                            }
                                            await targetStream.WriteAsync(b, 0, read);

                                            if (stopwatch.ElapsedMilliseconds >= 200 ||
                                                tempStream.Position == postedFile.BlockSize)
                                            {
                                                try
                                                {
                                                    stopwatch = Stopwatch.StartNew();
                                                    uploadProgress = uploadProgress.Fetch();
                                                    // Writing maps onto 80 to 100 percent. Example:
                                                    // Length 100 MB, Position 50 MB and no earlier
                                                    // chunks give 50 × 20 / 100 + 80 = 90.
                                                    uploadProgress.Percent =
                                                        (tempStream.Position + postedFile.ChunkSize * postedFile.Chunk) *
                                                        20 / (postedFile.Length > 0 ? postedFile.Length : Int64.MaxValue);
                                                    uploadProgress.Percent += 80;
                                                    uploadProgress.Push();
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                            }
                                        }

                                        stopwatch = null;
                                    }

                                    // The target stream is handed to the PostedFile before the
                                    // local references are dropped.
                                    postedFile.SetUploadingCache(targetStream);
                                    b = null;
                                    targetStream = null;
                                }
                                uploadProgress = uploadProgress.Fetch();
                                var iLen = postedFile.Length;
                                // The upload counts as finished only when earlier chunks plus this
                                // block's bytes equal Length; Close is then called and progress
                                // becomes 100 and End. Example: Length 12 MB, ChunkSize 5 MB,
                                // Chunk 2 and a last block of 2 MB give 10 + 2 = 12.
                                if (postedFile.ChunkSize * postedFile.Chunk + tempStream.Position == iLen)
                                {
                                    postedFile.Close();
                                    uploadProgress.Percent = 100;
                                    uploadProgress.Status = UploadStatus.End;
                                }

                                uploadProgress.Push();
                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                        {
                            // Content-Disposition: form-data; name="key";
                            var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name);
                            // Do not limit the key name length here because the 
                            // multipart headers length limit is already in effect.

                            var encoding = MultipartRequestHelper.GetEncoding(section);
                            using (var streamReader = new StreamReader(
                                section.Body, encoding, true, 1024, true))

                            {
                                // The value length limit is enforced by MultipartBodyLengthLimit
                                var value = await streamReader.ReadToEndAsync();

                                // 将值为 undefined 转为空
                                if (String.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A script client may send the literal text undefined for an
                                    // unset value; it is stored as an empty string.
                                    value = string.Empty;
                                }

                                formAccumulator.Append(key.Value, value);

                                // Check and calculate each time,Due to unknown data content in simulation debug
                                // Fixed "FormValueCountLimit =1024" limit is exceeded when verId has a length of more than 5,000 bytes
                                if (formAccumulator.ValueCount > formOptions.ValueCountLimit)
                                {
                                    // Checked after each append, so the first value beyond
                                    // ValueCountLimit fails the request with this message under
                                    // the UploaderFailed code.
                                    throw new InvalidDataException(
                                        $"Form key count limit {formOptions.ValueCountLimit} exceeded.");
                                }
                            }
                        }
                    }

                    // Drains any remaining section body that has not been consumed and
                    // reads the headers for the next section.
                    section = await reader.ReadNextSectionAsync();
                }

                uploadProgress = uploadProgress.Fetch();
                // The reply is the stored progress after every section has been handled.
                await context.Response.WriteAsync(uploadProgress.ToString(), context.RequestAborted);
            }
            catch (Exception ex)
            {
                // Once a second-pass decision has been made, a failure is reported as a completed
                // upload, unless the record is already End, in which case nothing more is written.
                // If that completion throws in turn, the cache is removed and the error is logged.
                if (postedFile != null && postedFile.IsSecondPass)
                {
                    if (uploadProgress == null)
                    {
                        return;
                    }
                    uploadProgress = uploadProgress.Fetch();
                    if (uploadProgress.Status == UploadStatus.End)
                    {
                        return;
                    }
                    try
                    {
                        UpdateProgressBySecondPass(postedFile, uploadProgress);
                        await context.Response.WriteAsync(uploadProgress.ToString(), context.RequestAborted);
                    }
                    catch (Exception ex1)
                    {
                        postedFile?.RemoveCache();
                        LogManager.Error("Invoke", ex1.ToString(), null);
                    }

                    return;
                }
                LogManager.Error("UploadMiddleware-1", ex.Message, ex.ToString());
                string errMsg = ex.Message;
                // Disk-full messages in either language become the NoSpaceOnCacheDevice code as
                // digits, which is then parsed into ErrorCode with an empty Message.
                if (errMsg.Contains("No space left on device") || errMsg.Contains("磁盘空间不足")) //磁盘空间不足
                {
                    errMsg = ((int)MelvoZa.Common.Error.NoSpaceOnCacheDevice).ToString();
                }
                if (postedFile != null)
                {
                    // Rolls back the file creation before the error is reported. The logged ids
                    // and UndoOfError show what was targeted.
                    postedFile.UndoCreateFile();
                    if (postedFile.UploadData != null)
                    {
                        LogManager.Info("UploadMiddleware.UndoCreateFile",
                            $"IsUpdate:{postedFile.UploadData.IsUpdate.ToString()},UndoOfError:{postedFile.UndoOfError},storageId:{postedFile.UploadData.StorageId},fileVerId:{postedFile.UploadData.FileVerId},FileId:{postedFile.UploadData.FileId},FileEntityId:{postedFile.UploadData.FileEntityId},regionId:{postedFile.UploadData.RegionId}");
                    }
                }

                if (uploadProgress != null)
                {
                    uploadProgress = uploadProgress.Fetch();
                    uploadProgress.Status = UploadStatus.Error;

                    // Example: errMsg 3205 gives ErrorCode 3205 and an empty Message, while a
                    // plain text message gives UploaderFailed with that text.
                    var (errorCode, errorMessage) = TranslateCreateFileErrorCode(errMsg, postedFile);
                    uploadProgress.Message = errorMessage;
                    uploadProgress.ErrorCode = errorCode;
                    uploadProgress.Push();
                }

                if (uploadProgress != null)
                {
                    await context.Response.WriteAsync(uploadProgress.ToString(), System.Text.Encoding.UTF8, context.RequestAborted);
                }
                else
                {
                    LogManager.Error("UploadMiddleware-2", "uploadProgress=null", null);
                }

                // Cached data is removed only when UploadData exists and UndoOfError is true.
                if (postedFile != null && postedFile.UploadData != null && postedFile.UndoOfError)
                {
                    postedFile?.RemoveCache();
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, and logs the total time this
                // request took.
                DateTime dtMethodEnd = DateTime.Now;
                LogManager.Info($"{postedFile?.FileName ?? ""} 单，本快上传总耗时:{(dtMethodEnd - dtMethodAdd).TotalMilliseconds},start:{dtMethodAdd.ToString("yyyy-MM-dd HH:mm:ss.ffff")},end:{dtMethodEnd.ToString("yyyy-MM-dd HH:mm:ss.ffff")}");
                Console.WriteLine("");
            };

        }

        private (int, string) TranslateCreateFileErrorCode(string message, PostedFile postedFile)
        {
            // A message that parses as an int is used as the code with an empty message. Any other
            // text is returned under UploaderFailed.
            if (!int.TryParse(message, out int code))
            {
                return ((int)MelvoZa.Common.Error.UploaderFailed, message);
            }

            return (code, string.Empty);
        }

        /// <summary>
        /// Marks the PostedFile as second-pass before calling Close, then records 100 percent,
        /// status End and Tag true.
        /// </summary>
        private void UpdateProgressBySecondPass(PostedFile postedFile, UploadProgress uploadProgress)
        {
            uploadProgress = uploadProgress.Fetch();
            postedFile.IsSecondPass = true;
            postedFile.Close();
            uploadProgress.Percent = 100;
            uploadProgress.Status = UploadStatus.End;
            uploadProgress.Tag = "true";
            uploadProgress.Push();
        }
    }
}
