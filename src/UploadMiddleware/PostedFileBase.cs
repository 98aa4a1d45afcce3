/*
 * Base class for one uploaded file; it reads its settings from the request's form fields and calls
 * the primary server on the file's behalf. Most properties look up a key in the shared
 * KeyValueAccumulator each time they are read, while Hash and FileName keep the first value they
 * find. Close, CheckSecondPass, UndoCreateFile and GetFileById each post a module/fun parameter
 * set with ApiRequest.Post to ExtUtils.PrimaryUrl under the WebCore controller. Close first runs
 * the subclass's CheckFileSize, and throws when the server reply carries a message or a non-zero
 * result. IsInStorageRoot is a static check that a relative path stays under the configured
 * StorageRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using MelvoZa.Common.HttpRequest;
using MelvoZa.Document;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.Server.Common;
using MelvoZa.Server.Core;
using ICSharpCode.SharpZipLib;

using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace MelvoZa.Transport.UploadMiddleware
{
    /// <summary>
    /// 上传的文件基类
    /// </summary>
    public abstract class PostedFileBase
    {
        /// <summary>
        /// Filled by the middleware from the form sections; every form-backed property below reads
        /// from it.
        /// </summary>
        protected KeyValueAccumulator _formAccumulator;
        /// <summary>
        /// Holds the file's storage ids and its IsUpdate flag. UndoCreateFile reads IsUpdate from
        /// it, so it must be set before that call.
        /// </summary>
        internal RegionHashInfo UploadData;

        /// <summary>
        /// Controller name sent with every request this class makes to the primary server.
        /// </summary>
        private static readonly string ControllerName = "WebCore";
        /// <summary>
        /// Runs first in Close, so a size mismatch stops the upload before the server is asked to
        /// close the file.
        /// </summary>
        internal abstract void CheckFileSize();

        /// <summary>
        /// 客户端upload模块完成上传后或是出错后自动生成的一个32位唯一字符串
        /// 主要在HTML5 FormData上传时用于断点上传
        /// </summary>
        internal string RegionHashKey { get; set; }

        /// <summary>
        /// 获取来自客户端自动上传时携带的token字符串
        /// </summary>
        public string UploadToken
        {
            get
            {
                // The query string wins over the cookie. If neither holds a non-empty token, the
                // result is an empty string.
                var token = string.Empty;
                var fromUrlToken = (string) Code_Expand.HttpContext.Current.Request.Query["token"];
                if (!string.IsNullOrEmpty(fromUrlToken))
                {
                    token = fromUrlToken;
                }
                else
                {
                    var fromCookieToken = (string) Code_Expand.HttpContext.Current.Request.Cookies["token"];
                    if (!string.IsNullOrEmpty(fromCookieToken))
                    {
                        token = fromCookieToken;
                    }
                }

                return token;
            }
        }

        /// <summary>
        /// 获取上传时传递的哈希值，用于系统安全
        /// </summary>
        private string _hash;

        public string Hash
        {
            get
            {
                // Only null triggers a lookup, so an empty string found on the first read is also
                // cached. A regionHash added to the form after that first read is not seen.
                if (_hash == null)
                {
                    if (_formAccumulator.GetResults().ContainsKey("regionHash"))
                    {
                        _hash = _formAccumulator.GetResults()["regionHash"].ToString();
                    }
                    else
                    {
                        _hash = string.Empty;
                    }
                }

                return _hash;
            }
        }

        /// <summary>
        /// web传递过来文件MD5值，用户文件秒传
        /// </summary>
        internal string FileMd5
        {
            get
            {
                // Read fresh on each access. A missing fileMd5 gives an empty string, which the
                // middleware treats as no second-pass check.
                if (_formAccumulator.GetResults().ContainsKey("fileMd5"))
                {
                    return _formAccumulator.GetResults()["fileMd5"].ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// 是否进行错误撤销。（v8.3 临时性质代码）
        /// </summary>
        internal bool UndoOfError
        {
            get
            {
                // Defaults to true: a missing key, or a value bool.TryParse rejects such as yes,
                // still means errors are undone.
                if (_formAccumulator.GetResults().ContainsKey("undoOfError") &&
                    bool.TryParse((string) _formAccumulator.GetResults()["undoOfError"], out var undo))
                {
                    return undo;
                }

                return true;
            }
        }

        private string _fileName;

        /// <summary>
        /// 获取文件的原始文件名
        /// </summary>
        /// <value>文件名</value>
        internal string FileName
        {
            get
            {
                // Unlike Hash, an empty or missing name is looked up again on each read, so a
                // fileName field that arrives later is still picked up.
                if (string.IsNullOrEmpty(_fileName))
                {
                    if (_formAccumulator.GetResults().ContainsKey("fileName"))
                    {
                        _fileName = _formAccumulator.GetResults()["fileName"].ToString();
                    }
                }

                return _fileName;
            }
        }

        internal long BlockSize
        {
            get
            {
                // Without chunks the whole file is one block, so BlockSize equals Length. With
                // chunks it is the blockSize field, or 0 when that field is missing. Example:
                // chunks present and blockSize 5242880 gives 5242880.
                if (!_formAccumulator.GetResults().ContainsKey("chunks"))
                {
                    return Length;
                }

                if (_formAccumulator.GetResults().ContainsKey("blockSize"))
                {
                    // long.Parse throws on a non-numeric blockSize, and that exception becomes an
                    // upload error for the caller.
                    return long.Parse((string) _formAccumulator.GetResults()["blockSize"]);
                }

                return 0;
            }
        }


        /// <summary>
        /// web传递过来块md5值，用于分块上传验证
        /// </summary>
        internal string ChunkMd5
        {
            get
            {
                if (_formAccumulator.GetResults().ContainsKey("chunkMd5"))
                {
                    return _formAccumulator.GetResults()["chunkMd5"].ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// ContentLength 长度的属性，用于读取客户端上传的文件长度
        /// </summary>
        public long Length
        {
            // Reads the size field directly, so that key must already exist when the getter runs.
            get => PageHelper.GetStringValue(_formAccumulator.GetResults()["size"].ToString(), 0L);
            // Stores the value as text under size, adding the key when it is absent and
            // overwriting it otherwise.
            set
            {
                if (!_formAccumulator.GetResults().ContainsKey("size"))
                {
                    _formAccumulator.GetResults().Add("size", value.ToString());
                }
                else
                {
                    _formAccumulator.GetResults()["size"] = value.ToString();
                }
            }
        }

        /// <summary>
        /// 关闭编辑服务，相当于释放资源了
        /// </summary>
        /// <returns>无返回</returns>
        internal void Close()
        {
            DateTime closeStart = DateTime.Now;
            #region 传输正常完成后进行大小校验，主要用于分块传输

            CheckFileSize();

            #endregion

            // The token is read from the current request at this point, so Close has to run while
            // that request is still being handled.
            var token = this.UploadToken;
            (int result, string msg)? ret = null;

            var param = new Dictionary<string, string>();
            param.Add("module", "RegionDocOperationApi");
            param.Add("fun", "Close");
            param.Add("regionHash", Hash);
            param.Add("token", token);


            // The call is timed, and the elapsed milliseconds are logged with the file name
            // straight after.
            var result = ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, param, true);
            LogManager.Info((FileName ?? "") + " 单，Close耗时:" + (DateTime.Now-closeStart).TotalMilliseconds, null);
            int close_result = 0;
            string msg = string.Empty;
            // No parsed dictionary means the reply could not be read as a result. The raw reply
            // text, or an empty string, becomes the exception message.
            if (result.Dict == null)
            {
                 var res = result.RawData ?? "";
                    LogManager.Error("PostedFileMethod.Close", "primaryRegionUrl:"+ExtUtils.PrimaryUrl+" -- result.RawData: " + res, null);
                throw new Exception(res);
            }
            if (result.Dict.TryGetValue("result", out var js_result))
            {
                // int.Parse throws if the result entry is not integer text.
                close_result = int.Parse(js_result.ToString());
            }

            if (result.Dict.TryGetValue("msg", out var js_msg))
            {
                msg = js_msg.ToString();
            }

            ret = (close_result, msg);

            // A non-empty msg takes priority over the result code. A bare code is thrown as its
            // digits, so result 3205 becomes the message 3205, which the middlewares'
            // TranslateCreateFileErrorCode turns back into error code 3205.
            if (!string.IsNullOrEmpty(ret.Value.msg))
            {
                throw new Exception(ret.Value.msg);
            }
            else if (ret.Value.result != 0)
            {
                //注意这里的处理要和ExtUtils.PostedFileErrorCode的定义匹配，主要用于区分3205该错误是由本地存储路径报出还是由http协议响应报出，如果
                //所有的Close产生的错误都是3205来相应，这样非常不利于快速定位错误
                throw new Exception(ret.Value.result.ToString());
            }
        }

        /// <summary>
        /// 秒传验证
        /// </summary>
        internal bool CheckSecondPass()
        {
            // Returns true only when the reply contains isSecondPass and Convert.ToBoolean reads
            // it as true. Any other reply, including a missing dictionary, means a normal upload.
            var md5 = this.FileMd5;
            var flag = false;

            var hash = this.Hash;
            var param = new Dictionary<string, string>();
            param.Add("module", "RegionDocOperationApi");
            param.Add("fun", "CheckSecondPass");
            param.Add("regionHash", hash);
            param.Add("fileMd5", md5);
            var result =
                ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, param, true);
            if (result.Dict != null && result.Dict.TryGetValue("isSecondPass", out var isPass))
            {
                flag = Convert.ToBoolean(isPass);
            }
            return flag;
        }

        internal void UndoCreateFile()
        {
            //如果是新建文件那么必然会生成一个新的FileId
            if (!UploadData.IsUpdate && UndoOfError)
            {
                // Only a newly created file (IsUpdate false) with UndoOfError set is rolled back.
                // Any failure of the undo call is swallowed, so the caller's error handling
                // carries on.
                var hash = this.Hash;
                var param = new Dictionary<string, string>();
                param.Add("module", "RegionDocOperationApi");
                param.Add("fun", "UndoCreateFile");
                param.Add("regionHash", hash);
                try
                {
                    ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, param, true);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 存储路径须在存储目录（设置 StorageRoot）之内
        /// </summary>
        internal static bool IsInStorageRoot(string storagePath)
        {
            // The root is made absolute and given a trailing separator, so a sibling folder such
            // as store2 does not count as inside store. Example: with root /srv/store/, path a/b
            // gives /srv/store/a/b (true), and path ../x gives /srv/x (false). A null path is
            // treated as empty.
            string root = Path.GetFullPath(PageHelper.GetConfigurationSettingsValue("StorageRoot", "store")) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Path.Combine(root, storagePath ?? string.Empty)).StartsWith(root);
        }

        internal IEDoc2File GetFileById(int fileId)
        {
            IEDoc2File file = null;

            var param = new Dictionary<string, string>();
            param.Add("module", "FileManager");
            param.Add("fun", "GetFileById");
            param.Add("fileId", fileId.ToString());
            var result = ApiRequest.Post(ExtUtils.PrimaryUrl, ControllerName, param, true);
            // Returns null when the reply has no file entry. Otherwise the entry's text is
            // deserialized from JSON into IEDoc2File.
            if (result.Dict != null && result.Dict.TryGetValue("file", out var ret_result))
            {
                file = JsonConvert.DeserializeObject<IEDoc2File>(ret_result.ToString());
            }

            return file;
        }
    }

    /// <summary>
    /// 上传的剩余块信息
    /// </summary>
    [Serializable]
    public class LaveChunkInfo
    {
        /// <summary>
        /// 获取或设置当前剩余块的长度
        /// </summary>
        /// <value>The size of the chunk.</value>
        public long ChunkSize { get; set; }

        /// <summary>
        /// 获取或设置当前块是否已经上传完毕
        /// </summary>
        /// <value><c>true</c> if status; otherwise, <c>false</c>.</value>
        public bool Status { get; set; } = true;
    }
}
