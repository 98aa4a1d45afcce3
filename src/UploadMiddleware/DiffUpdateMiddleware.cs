/*
 * An ASP.NET Core middleware that handles multipart diff-update requests and reports progress
 * through UploadProgress. It reads form fields into a KeyValueAccumulator until a file section
 * arrives, then builds a DiffUpdateHandler from those fields and runs the merge. Progress moves
 * from 80 percent to 100 percent and End around that merge. On any exception it calls the
 * handler's undo, converts the message into an error code and message, and stores and returns
 * them. Temp files are always cleaned up in finally.
 */
using MelvoZa.Common;
using MelvoZa.Document;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Cache;
using MelvoZa.Package.Log;
using MelvoZa.RuleStorageService;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MelvoZa.Transport.UploadMiddleware
{
    public class DiffUpdateMiddleware
    {
        private readonly RequestDelegate _next;
        public DiffUpdateMiddleware(RequestDelegate next)
        {
            this._next = next;
        }
        public async Task Invoke(HttpContext context)
        {
            // The CORS headers are added before the content-type check, so requests passed to the
            // next middleware get them too.
            context.Response.Headers.Add("Access-Control-Allow-Origin", new StringValues("*"));
            context.Response.Headers.Add("Access-Control-Allow-Methods", new StringValues("POST, GET, OPTIONS"));
            context.Response.Headers.Add("Access-Control-Allow-Headers", new StringValues("content-type"));
            context.Response.Headers.Add("Access-Control-Max-Age", new StringValues("30"));

            if (!MultipartRequestHelper.IsMultipartContentType(context.Request.ContentType))
            {
                await _next(context);
                return;
            }
            UploadProgress uploadProgress = new UploadProgress();
            DiffUpdateHandler postedFile = null;
            try
            {
                var formAccumulator = new KeyValueAccumulator();
                var defaultFormOptions = new Microsoft.AspNetCore.Http.Features.FormOptions();
                var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(context.Request.ContentType), defaultFormOptions.MultipartBoundaryLengthLimit);
                // The third argument sets the reader's buffer size to 10 * 1024 * 1024 =
                // 10,485,760 bytes.
                var reader = new MultipartReader(boundary, context.Request.Body, 10 * 1024 * 1024);
                var section = await reader.ReadNextSectionAsync();
                while (section != null)
                {
                    ContentDispositionHeaderValue contentDisposition;
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            // Only fields that came before the file section are in the
                            // accumulator, so uploadId and the handler's other fields must be sent
                            // first.
                            var uploadId = string.Empty;
                            if (formAccumulator.GetResults().ContainsKey("uploadId"))
                            {
                                uploadId = (string)formAccumulator.GetResults()["uploadId"];
                            }
                            uploadProgress = new UploadProgress(uploadId);
                            // Fetch reloads the stored progress for this upload id.
                            uploadProgress = uploadProgress.Fetch();

                            // A request repeated after the upload has finished gets the stored
                            // result back without a second merge.
                            if (uploadProgress.Status == UploadStatus.End)
                            {
                                await context.Response.WriteAsync(uploadProgress.ToString());
                                return;
                            }
                            uploadProgress.Status = UploadStatus.Uploading;
                            // Clears an error left by an earlier attempt, so a retry starts clean.
                            if (uploadProgress.ErrorCode != 0)
                            {
                                uploadProgress.ErrorCode = 0;
                                uploadProgress.Message = string.Empty;
                                uploadProgress.Push();
                            }
                            postedFile = new DiffUpdateHandler(ref formAccumulator, uploadProgress);
                            // Re-fetched because the handler constructor pushed its own update,
                            // and writing back the older copy would overwrite it.
                            uploadProgress = uploadProgress.Fetch();

                            // The whole section is buffered in memory because ExecDiffUpdate seeks
                            // back to position 0 twice.
                            using (var inputStream = new MemoryStream())
                            {
                                await section.Body.CopyToAsync(inputStream);
                                uploadProgress = uploadProgress.Fetch();
                                uploadProgress.Percent = 80;
                                uploadProgress.Push();
                                await postedFile.ExecDiffUpdate(inputStream);                              
                                uploadProgress = uploadProgress.Fetch();
                                uploadProgress.Percent = 100;
                                uploadProgress.Status = UploadStatus.End;
                                uploadProgress.Push();
                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                        {
                            var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name);
                            var encoding = MultipartRequestHelper.GetEncoding(section);
                            using (var streamReader = new StreamReader(section.Body, encoding, true, 1024, true))
                            {
                                var value = await streamReader.ReadToEndAsync();
                                // A literal "undefined" from the client, compared
                                // case-insensitively, is stored as an empty value.
                                if (string.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase))
                                {
                                    value = string.Empty;
                                }
                                formAccumulator.Append(key.Value, value);
                                // Counts values against the default FormOptions limit and throws
                                // once it is exceeded.
                                if (formAccumulator.ValueCount > defaultFormOptions.ValueCountLimit)
                                {
                                    throw new InvalidDataException(
                                        $"Form key count limit {defaultFormOptions.ValueCountLimit} exceeded.");
                                }
                            }
                        }
                    }
                    section = await reader.ReadNextSectionAsync();
                }
                // Reached after every section has been read, returning the last progress state as
                // text.
                await context.Response.WriteAsync(uploadProgress.ToString());
            }
            catch (Exception e)
            {
                var message = e.Message;
                // Disk-full messages, in either of the two checked wordings, are mapped to the
                // FileStorageFull code.
                if (message.Contains("No space left on device") || message.Contains("磁盘空间不足"))
                {
                    message = ((int)DocumentReturnValue.FileStorageFull).ToString();
                }
                // postedFile is null when the constructor threw, so no undo runs for validation
                // failures.
                if (postedFile!=null)
                {
                    postedFile.UndoCreateFile();
                    if (postedFile.UploadData != null)
                    {
                        LogManager.Info("DiffUpdateMiddleware.UndoCreateFile", $"IsUpdate:{postedFile.UploadData.IsUpdate.ToString()},UndoOfError:{postedFile.UndoOfError},storageId:{postedFile.UploadData.StorageId},fileVerId:{postedFile.UploadData.FileVerId},FileId:{postedFile.UploadData.FileId},FileEntityId:{postedFile.UploadData.FileEntityId},regionId:{postedFile.UploadData.RegionId}");
                    }
                }
                if (uploadProgress != null)
                {
                    // Fetched again so the error is written onto the latest stored state.
                    uploadProgress = uploadProgress.Fetch();
                    uploadProgress.Status = UploadStatus.Error;
                    (int errorCode, string errorMessage) = TranslateCreateFileErrorCode(message);
                    uploadProgress.Message = errorMessage;
                    uploadProgress.ErrorCode = errorCode;
                    uploadProgress.Push();
                }
                await context.Response.WriteAsync(uploadProgress.ToString(), Encoding.UTF8);
                LogManager.Error("DiffUpdateMiddleware", e.Message, e.ToString());
            }
            finally
            {
                // Runs on success, failure and the early return, but only once a handler exists.
                postedFile?.DeleteTempFiles();
            }
        }
        private (int errorCode,string errorMessage) TranslateCreateFileErrorCode(string message)
        {
            int errorCode;
            // Exceptions thrown with numeric text become that code with an empty message, so "719"
            // gives (719, ""). Any other text, such as "boom", becomes CreateFileError with the
            // text as the message.
            if (!int.TryParse(message,out errorCode))
            {
                return ((int)DocumentReturnValue.CreateFileError, message);
            }
            return (errorCode, string.Empty);
        }
    }
}
