/*
 * Receives multipart upload requests and hands each file part to an UploadThreadMonitor. Form
 * fields go into a shared KeyValueAccumulator as their sections arrive, so fields sent before the
 * file part decide which UploadProgress record the file is tracked under; uploadId is one such
 * field. Each file part is buffered whole in memory, rewound, and passed to the monitor together
 * with the accumulator and progress. The monitor's StartTransfer is awaited unless the monitor
 * reports CurrentHot. The progress record is then read back with Fetch and written as the reply.
 * On failure the catch reports either completion or a translated error code, and clears the
 * monitor's cached state.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.Server.Common;
using MelvoZa.Transport.UploadMiddleware;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace MelvoZa.Transport.UploadMiddleware
{
    public class MultiThreadMiddleware
    {
        // 下一个中间件
        private readonly RequestDelegate _next;

        // 构造方法
        public MultiThreadMiddleware(RequestDelegate next)
        {
            this._next = next;
        }

        // 调用中间件
        public async Task Invoke(HttpContext context)
        {
            // The CORS headers are added before the content-type check, so requests passed on to
            // the next middleware carry them too. Max-Age 30 lets a browser reuse a preflight
            // answer for 30 seconds.
            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            context.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            context.Response.Headers.Add("Access-Control-Allow-Headers", "content-type");
            context.Response.Headers.Add("Access-Control-Max-Age", "30");

            // Anything the helper does not classify as multipart goes down the pipeline untouched,
            // and this middleware writes no body for it.
            if (!MultipartRequestHelper.IsMultipartContentType(context.Request.ContentType))
            {
                await _next(context);
                return;
            }

            // Starts as an empty record, so the catch block has a progress object to report even
            // when parsing fails before any file part is seen.
            UploadProgress progress = new UploadProgress();
            // Stays null until a file part has been fully buffered. The catch block uses this to
            // tell a failure during parsing apart from a failure inside the monitor.
            UploadThreadMonitor monitor = null;
            
            try
            {
                KeyValueAccumulator formAccumulator = new KeyValueAccumulator();
                var defaultFormOptions = new Microsoft.AspNetCore.Http.Features.FormOptions();
                // The boundary is taken from the Content-Type header and checked against the
                // boundary length limit of a default FormOptions instance.
                string boundary = MultipartRequestHelper.GetBoundary(
                    MediaTypeHeaderValue.Parse(context.Request.ContentType),
                    defaultFormOptions.MultipartBoundaryLengthLimit);
                // 第一步：读取Request Stream
                //这里的10*1024*1024(10MB) 是控制进来multiReader有request.Body中读取的数据长度，
                //不知道为什么不是默认的4096，测试multiReader.ReadNextSectionAsync()所经历的总时长感觉和客户端上传时总时长基本一致，
                //为了缩短进来的速度所以增大其取值，
                //然后等数据全部进来后再进行下一步的处理（主要下一步是监控块，判断上传是否完毕等耗时）
                var reader = new MultipartReader(boundary, context.Request.Body, 10485760)
                {
                    BodyLengthLimit = defaultFormOptions.MultipartBodyLengthLimit
                };

                // ReadNextSectionAsync returns null after the closing boundary, which ends the
                // loop. Sections are handled strictly in body order.
                var section = await reader.ReadNextSectionAsync();
                while (section != null)
                {
                    // A section whose Content-Disposition cannot be parsed is treated as neither a
                    // field nor a file. Its body is drained by the next ReadNextSectionAsync call.
                    if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition,
                        out ContentDispositionHeaderValue contentDisposition))
                    {
                        if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                        {
                            string uploadId = string.Empty;

                            // uploadId is only known if its form field came before the file part
                            // in the body. Otherwise the progress record is keyed by an empty
                            // string.
                            if (formAccumulator.GetResults().ContainsKey("uploadId"))
                            {
                                //来自AsycUploader2的参数,uploadId与fileName一致        
                                uploadId = (string) formAccumulator.GetResults()["uploadId"];
                            }

                            progress = new UploadProgress(uploadId);
                            // The mere presence of an approved field rejects the upload. The
                            // reason field's text becomes the exception message, which the catch
                            // reports as UploaderFailed unless the text is a number.
                            if (formAccumulator.GetResults().ContainsKey("approved"))
                            {
                                throw new System.Exception((string) formAccumulator.GetResults()["reason"]);
                            }

                            progress = progress.Fetch();
                            // An upload already marked End is answered with its stored progress
                            // and the file part is not read. The early return also skips the final
                            // response write.
                            if (progress.Status == UploadStatus.End)
                            {
                                await context.Response.WriteAsync(progress.ToString());
                                return;
                            }

                            progress.Status = UploadStatus.Uploading;
                            progress = progress.Fetch();
                            // The whole file part is copied into memory in 5 MB reads before the
                            // monitor sees any of it, so memory use grows with the size of the
                            // part.
                            var inputStream = new MemoryStream();
                            var read = 0;
                            const int bufferSize = 5242880; //5MB
                            var buffer = new byte[bufferSize];
                            while ((read = await section.Body.ReadAsync(buffer, 0, bufferSize)) > 0)
                            {
                                await inputStream.WriteAsync(buffer, 0, read);
                            }
                               
                            // Rewinding is required: after the copy the position sits at the end,
                            // and the monitor would read zero bytes.
                            inputStream.Position = 0;
                            monitor = new UploadThreadMonitor(uploadId, ref formAccumulator, progress, inputStream);
                            // When the monitor reports CurrentHot, StartTransfer is not called and
                            // the loop moves on to the next section.
                            if (!monitor.CurrentHot)
                            {
                                // 第三步 启动监控线程，并等待线程中完成数据的写入
                                //更新客户端的上传进度
                                await monitor.StartTransfer();
                            }
                        }
                        else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                        {
                            var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name);
                            var encoding = MultipartRequestHelper.GetEncoding(section);
                            using (var streamReader = new System.IO.StreamReader(section.Body, encoding, true,
                                1024, leaveOpen: true))
                            {
                                string value=await streamReader.ReadToEndAsync();
                                // A script client may send the literal text undefined for an unset
                                // value. It is stored as an empty string, so the key still exists
                                // but carries no value.
                                if (string.Equals(value, "undefined", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    value = string.Empty;
                                }
                                formAccumulator.Append(key.Value, value);


                                // The count is checked after each append, so the request fails on
                                // the first value beyond ValueCountLimit. That
                                // InvalidDataException reaches the client through the catch as
                                // UploaderFailed with this message.
                                if (formAccumulator.ValueCount >
                                    defaultFormOptions.ValueCountLimit)
                                {
                                    throw new InvalidDataException(
                                        $"Form key count limit {defaultFormOptions.ValueCountLimit} exceeded.");
                                }
                            }
                        }
                    }

                    // Drains any remaining section body that has not been consumed and
                    // reads the headers for the next section.
                    section = await reader.ReadNextSectionAsync();
                }
               
                // The reply is whatever the progress store holds after all sections are read, not
                // a value computed in this method.
                progress = progress.Fetch();
                await context.Response.WriteAsync(progress.ToString());
                // 第四步，监控中上传完毕所有的数据后会在–>close.html中关闭客户端对象
                // 在这里不用等线程返回结果,仅仅检测块是文件块还是配置文件块即可
            }
            catch (System.Exception ex)
            {
                //清理本次sessionkey的临时信息
                LogManager.Error("UploadMiddleware-1", ex.StackTrace, ex.ToString());
                // A monitor that reports IsHot turns the failure into a finished upload: the
                // client receives Percent 100, Tag true and status End, and all five cache flags
                // are cleared.
                if (monitor != null && monitor.IsHot())
                {
                    if (progress != null)
                    {
                        progress = progress.Fetch();
                        progress.Percent = 100;
                        progress.Tag = "true";
                        progress.Status = UploadStatus.End;
                        progress.Push();
                        await context.Response.WriteAsync(progress.ToString());

                        monitor.RemoveCache(true, true, true, true, true);
                    }
                }
                else
                {
                    string message = ex.Message;
                    // Disk-full messages in either language are replaced by the
                    // NoSpaceOnCacheDevice code written as digits. TranslateCreateFileErrorCode
                    // then parses that into ErrorCode and leaves Message empty.
                    if (message.Contains("No space left on device") || message.Contains("磁盘空间不足"))
                        message = ((int)MelvoZa.Common.Error.NoSpaceOnCacheDevice).ToString();
                    if (monitor != null)
                    {
                        // Rolls back the file creation for this monitor before the error is
                        // reported. The logged ids show which stored record the upload was aimed
                        // at.
                        monitor.UndoCreateFile();
                        if (monitor.UploadData != null)
                        {
                            LogManager.Info("UploadMiddleware.UndoCreateFile",
                                $"IsUpdate:{monitor.UploadData.IsUpdate.ToString()},storageId:{monitor.UploadData.StorageId},fileVerId:{monitor.UploadData.FileVerId},FileId:{monitor.UploadData.FileId},FileEntityId:{monitor.UploadData.FileEntityId},regionId:{monitor.UploadData.RegionId}");
                        }
                    }

                    if (progress != null)
                    {
                        progress = progress.Fetch();
                        progress.Status = UploadStatus.Error;
                        // Example: a message of 3205 gives ErrorCode 3205 and an empty Message,
                        // while a message of timeout gives the UploaderFailed code with timeout as
                        // Message.
                        var _err = TranslateCreateFileErrorCode(message, monitor);
                        progress.Message = _err.errMessage;
                        progress.ErrorCode = _err.errCode;
                        progress.Push();

                        await context.Response.WriteAsync(progress.ToString(), Encoding.UTF8);
                    }
                    else
                    {
                        LogManager.Error("UploadMiddleware-2", "uploadProgress=null", null);
                    }

                    if (monitor != null)
                    {
                        // Cached data is cleared only when UploadData exists. The buffered request
                        // stream is disposed only while it can still be read.
                        if (monitor.UploadData != null)
                        {
                            monitor.RemoveCache(true, true, true, true, true);
                        }

                        if (monitor.RequestStream != null && monitor.RequestStream.CanRead)
                        {
                            monitor.RequestStream.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 翻译上传错误的错误码
        /// </summary>
        /// <param name="message">报错信息.</param>
        /// <param name="postedFile">上传实例范例</param>
        /// <returns>返回错误码和错误消息</returns>
        private (int errCode, string errMessage) TranslateCreateFileErrorCode(string message, UploadThreadMonitor postedFile)
        {
            // Any message that parses as an int is taken as an error code already. For example,
            // '3205' returns (3205, empty), while 'bad block' returns (UploaderFailed, 'bad
            // block').
            if (!int.TryParse(message, out int errCode))
            {
                return (errCode: (int)MelvoZa.Common.Error.UploaderFailed, errMessage: message);
            }
            return (errCode, errMessage: string.Empty);
        }
    }
}
