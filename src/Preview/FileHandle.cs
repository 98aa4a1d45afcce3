/*
 * Builds a file-preview request context from the HTTP query, cookies and a comma-separated ParaX
 * string, and hands the result to subclasses that override ProcessFile. Ids and the token come
 * first from ParaX, as plain numbers or DES-encrypted with the DESKey setting, and otherwise from
 * query parameters. Most lookups are cached in backing fields on first read, so one instance
 * serves one request. FileVer depends on FileVerId, FileId, Token and EDoc2File. ProcessFilter
 * runs the output stream through the Filters list in order, and ToResult wraps the final stream
 * with the extension and MIME type of the chosen version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using SwiftClient;
using MelvoZa.Package.Log;
using Newtonsoft.Json;
using MelvoZa.Document;
using Microsoft.Extensions.Primitives;
using MelvoZa.Server.Core;

namespace MelvoZa.Transport.Preview
{
    public abstract class FileHandle
    {
        public virtual HttpRequest Request { get; set; }

        public HttpContext CurrentHttpContext { get; set; }

        public Dictionary<string, string> Queries { get; set; }

        /// <summary>
        /// Takes the MIME type from OutFileExtName, so reading it may trigger the FileVer lookup.
        /// </summary>
        public virtual ResultStream ToResult(Stream stream)
        {
            return new ResultStream()
            {
                StreamData = stream,
                FileExtName = OutFileExtName,
                ContentType = SwiftClient.MimeTypeMap.GetMimeType(OutFileExtName)
            };
        }
        /// <summary>
        /// 文件分享码
        /// </summary>
        public string ShareCode { get { return Request.Query["shareCode"]; } }
        /// <summary>
        /// 文件批量分享码
        /// </summary>
        public string PublishCode { get { return Request.Query["publishCode"]; } }
        /// <summary>
        /// 文件转换异常code
        /// </summary>
        public string ConvStorKey { get { return Request.Query["convStorKey"]; } }

        /// <summary>
        /// 值，为1表示强制请求历史文件之前版本缩略图或office文件转成pdf之前格式
        /// </summary>
        private string _notFile { get; set; }
        /// <summary>
        /// When Request is set, the "notfile" query value always wins and the value given to the
        /// setter is ignored; the setter only matters without a request.
        /// </summary>
        public string notFile
        {
            get
            {
                if (Request != null)
                    return Request.Query["notfile"];
                return _notFile;
            }
            set
            {
                _notFile = value;
            }
        }
        private string _notWatermark;
        public string notWatermark
        {
            get
            {
                // Reads the value through PageHelper rather than Request, and only while the
                // cached value is empty, so an empty query result is looked up again on every
                // read.
                if (string.IsNullOrEmpty(_notWatermark) && Request != null)
                {
                    _notWatermark = PageHelper.GetQueryStringValue("notWatermark", "");
                }
                return _notWatermark;
            }
            set
            {
                _notWatermark = value;
            }
        }

        /// <summary>
        /// 获取文件转换异常信息类型  ConvStorFileTypeCastException（文件转换异常        ）    ConvStorFileTypeRetryConvVer（历史版本文件转换      ）    
        /// ConvStorFileTypeRetryConvCurrentVer（当前版本文件重新转换）    ConvStorFileTypeOtherConv（其他非转换统一异常        ）
        /// </summary>
        private string _convStorType { get; set; }
        public string ConvStorType
        {
            get
            {
                // Same pattern as notFile: the "convStorFileType" query value takes priority over
                // the setter whenever Request is present.
                if (Request != null)
                    return Request.Query["convStorFileType"];
                return _convStorType;
            }
            set
            {
                _convStorType = value;
            }
        }
        /// <summary>
        /// 输出的文件扩展名，包含.
        /// </summary>
        public virtual string OutFileExtName
        {
            // Reading this loads FileVer, so it can cost a backend call; it is empty when no
            // version resolves.
            get { if (FileVer != null) return FileVer.File_VerExtName; return string.Empty; }
        }
        /// <summary>
        /// 页号
        /// </summary>
        private int _pageIndex;
        public int PageIndex
        {
            get
            {
                // A positive value from the setter overrides the query. A missing or non-numeric
                // "pageIndex" makes int.Parse throw, which is logged and gives -1.
                try
                {
                    if (_pageIndex > 0)
                        return _pageIndex;
                    return int.Parse(Request.Query["pageIndex"]);
                }
                catch (Exception ext)
                {
                    LogManager.Error("", ext.Message);
                }
                return -1;
            }
            set
            {
                _pageIndex = value;
            }
        }
        /// <summary>
        /// 编码
        /// </summary>
        public string Encode
        {
            get
            {
                try
                {
                    return Request.Query["encode"];
                }
                catch (Exception ext)
                {
                    LogManager.Error("", ext.Message);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Key of the DES strings that carry the token and the ids: the setting DESKey.
        /// </summary>
        private static string DesKey { get { return PageHelper.GetConfigurationSettingsValue("DESKey", string.Empty); } }
        /// <summary>
        /// 当前登录用户
        /// </summary>
        public string Token
        {
            get
            {
                string token = string.Empty;
                // ParaX is expected as "fileId,fileVerId,token[,atFileVerId]"; the token is used
                // only when at least three fields are present, otherwise the current user's token
                // is returned.
                string convPara = ParaX;
                if (!string.IsNullOrEmpty(convPara))
                {
                    string[] paras = convPara.Split(',');
                    if (paras.Length >= 3)
                    {
                        token = paras[2];
                        // Everything from the first dot onward is cut, e.g. "abc.123" becomes
                        // "abc".
                        if (token.IndexOf(".") >= 0) token = token.Remove(token.IndexOf("."));
                        if (token == "0")
                            return ExtUtils.CurrentUserToken;
                        // A 36-character token is returned as it stands; any other length is
                        // treated as DES ciphertext and decrypted with DesKey, which may throw on
                        // bad input.
                        if (token.Length == 36)
                        {
                            if (token == "0")
                                return ExtUtils.CurrentUserToken;
                            return token;
                        }
                        else
                            return ConvertUtils.DecryptDES(token, DesKey);
                    }
                }
                return ExtUtils.CurrentUserToken;
            }
        }
        private int fileId;
        /// <summary>
        /// 文件Id
        /// </summary>
        public int FileId
        {
            get
            {
                // The field caches the id once it is non-zero, so later reads skip parsing. A
                // value from the setter is kept unless it is 0.
                if (fileId == 0)
                {
                    string convPara = ParaX;
                    if (!string.IsNullOrEmpty(convPara))
                    {
                        string[] paras = convPara.Split(',');
                        // A numeric first field is used directly, e.g. ParaX "12,34,x" gives 12.
                        // Otherwise TryParse leaves 0 and the field is DES-decrypted before a
                        // second parse.
                        if (paras.Length >= 3 && !int.TryParse(paras[0], out fileId))
                            int.TryParse(ConvertUtils.DecryptDES(paras[0], DesKey), out fileId);
                    }
                }
                if (fileId == 0)
                {
                    string _fid = Request.Query["fileId"];
                    if (!string.IsNullOrWhiteSpace(_fid))
                    {
                        // Convert.ToInt32 throws on a non-numeric "fileId" value, unlike the
                        // TryParse steps above.
                        fileId = Convert.ToInt32(_fid);
                    }
                }
                return fileId;
            }
            set
            {
                fileId = value;
            }
        }
        private int fileVerId;
        /// <summary>
        /// 文件版本ID
        /// </summary>
        public int FileVerId
        {
            get
            {
                if (fileVerId == 0)
                {
                    string convPara = ParaX;
                    if (!string.IsNullOrEmpty(convPara))
                    {
                        string[] paras = convPara.Split(',');
                        // Mirrors FileId using the second ParaX field; "12,34,x" gives 34.
                        if (paras.Length >= 3 && !int.TryParse(paras[1], out fileVerId))
                            int.TryParse(ConvertUtils.DecryptDES(paras[1], DesKey), out fileVerId);
                    }
                }
                if (fileVerId == 0)
                {
                    // As in FileId, a non-numeric "fileVerId" query value makes Convert.ToInt32
                    // throw.
                    string _fid = Request.Query["fileVerId"];
                    if (!string.IsNullOrWhiteSpace(_fid))
                    {
                        fileVerId = Convert.ToInt32(_fid);
                    }
                }
                return fileVerId;
            }
            set
            {
                fileVerId = value;
            }
        }
        /// <summary>
        /// 高级查询@内文件版本ID
        /// </summary>
        public int AtFileVerId
        {
            get
            {
                // Not cached and needs a fourth ParaX field; with only three fields it stays 0.
                int fileVeID = 0;
                string convPara = ParaX;
                if (!string.IsNullOrEmpty(convPara))
                {
                    string[] paras = convPara.Split(',');
                    if (paras.Length >= 4 && !int.TryParse(paras[3], out fileVeID))
                        int.TryParse(ConvertUtils.DecryptDES(paras[3], DesKey), out fileVeID);
                }
                return fileVeID;
            }
        }
        /// <summary>
        /// 当前浏览器平台
        /// 1.MAC_OS
        /// 2.Windows_OS
        /// 3.Android_OS
        /// 4.Linux_OS
        /// 5..IOS_OS
        /// </summary>
        private int _browserPlatform = 0;
        public int BrowserPlatform
        {
            get
            {
                try
                {
                    // Query value takes priority over the cookie. When it is present, the cookie
                    // is deleted and re-appended so later requests without the parameter reuse it.
                    if (_browserPlatform > 0)
                        return _browserPlatform;
                    var _bPlatform = Request.Query["browserPlatform"];
                    if (string.IsNullOrEmpty((string)_bPlatform))
                    {
                        _bPlatform = Request.Cookies["browserPlatform"];
                    }
                    else
                    {
                        if (Request.Cookies["browserPlatform"] != null)
                            CurrentHttpContext.Response.Cookies.Delete("browserPlatform");
                        CurrentHttpContext.Response.Cookies.Append("browserPlatform", (string)_bPlatform);
                    }
                    // A missing cookie or non-numeric value makes int.Parse throw, which is logged
                    // and yields -1.
                    return int.Parse(_bPlatform);
                }
                catch (Exception ext)
                {
                    LogManager.Error("", ext.Message);
                }
                return -1;
            }
            set
            {
                _browserPlatform = value;
            }
        }
        private IEDoc2FileVer _fileVer;
        /// <summary>
        /// 文件版本对象
        /// </summary>
        public IEDoc2FileVer FileVer
        {
            get
            {
                // Cached after the first resolution; a null result is not cached, so the lookup
                // reruns on each read.
                if (_fileVer != null) return _fileVer;
                // An explicit version id wins. Otherwise the version is chosen among all versions
                // of FileId, which also requires EDoc2File to load.
                if (FileVerId > 0)
                {
                    //获取唯一的文件版本
                    ExtUtils.Instance.EDoc2Api.GetFileVerById(FileVerId, out _fileVer);
                }
                else if (FileId > 0 && EDoc2File != null)
                {
                    // isEnc is true when the permission result for Token and FileId has the bit
                    // masked by 262144 set.
                    bool isEnc = (ExtUtils.Instance.EDoc2Api.CalculatePermission(Token, FileId) & 262144) > 0;
                    var filevers = ExtUtils.Instance.EDoc2Api.GetAllFileVersion(Token, FileId);
                    if (filevers.Count == 1)
                    {
                        _fileVer = filevers[0];
                    }
                    else
                    {
                        IEDoc2FileVer firstIEDoc2FileVer = null;
                        IEDoc2FileVer nowIEDoc2FileVer;
                        ExtUtils.Instance.EDoc2Api.GetFileVerById(EDoc2File.FileCurVerId, out nowIEDoc2FileVer);
                        // Stops at the first version whose sub and main version numbers are both
                        // positive; if none qualifies, the last version in the list is kept.
                        for (int i = 0; i < filevers.Count; i++)
                        {
                            var s = filevers[i];
                            firstIEDoc2FileVer = s;
                            if (s.File_SubVerNum > 0 && s.File_VerNum > 0) break;
                        }
                        // With a current version id, the current version is used unless isEnc is
                        // set and the scanned version has a non-zero sub number, in which case
                        // that scanned version is used.
                        if (EDoc2File.FileCurVerId > 0)
                        {
                            if (isEnc)
                            {
                                if (firstIEDoc2FileVer.File_SubVerNum == 0)
                                {
                                    _fileVer = nowIEDoc2FileVer;
                                }
                                else
                                {
                                    _fileVer = firstIEDoc2FileVer;
                                }
                            }
                            else
                            {
                                _fileVer = nowIEDoc2FileVer;
                            }
                        }
                        else if (isEnc)
                        {
                            if (nowIEDoc2FileVer != null)
                            {
                                _fileVer = nowIEDoc2FileVer;
                            }
                            else
                            {
                                _fileVer = firstIEDoc2FileVer;
                            }
                        }
                    }
                }
                return _fileVer;
            }
        }
        private IEDoc2File _edoc2File;
        /// <summary>
        /// 文件对象
        /// </summary>
        public IEDoc2File EDoc2File
        {
            get
            {
                try
                {
                    // Token can throw when DES decryption fails; both that and a null token make
                    // this return null without any lookup.
                    if (Token == null)
                        return null;
                }
                catch (Exception)
                {
                    return null;
                }
                if (_edoc2File == null)
                {
                    // Looks up by version id when one is known, else by file id; the result is
                    // cached in _edoc2File.
                    if (FileVerId > 0)
                    {
                        _edoc2File = ExtUtils.Instance.EDoc2Api.GetDoc2File(Token, 0, fileVerId);
                    }
                    else if (FileId > 0)
                    {
                        _edoc2File = ExtUtils.Instance.EDoc2Api.GetDoc2File(Token, FileId, 0);
                    }
                }
                return _edoc2File;
            }
            private set
            {
                _edoc2File = value;
            }
        }
        /// <summary>
        /// 获取存储额外参数
        /// </summary>
        public string ParaX { get; set; }

        /// <summary>
        /// 处理流，给流加筛子（水印）。
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public virtual Stream ProcessFilter(Stream stream)
        {
            Stream resultStream = null;
            // Nothing is done when there are no filters or the stream is null, and the input
            // stream is returned unchanged.
            if (Filters != null && Filters.Count > 0 && stream != null)
            {
                foreach (var ifs in Filters)
                {
                    // Queries is built once from the request query, so filters can read parameters
                    // through FilterContext.
                    if (Queries == null)
                        Queries = Request.Query.ToDictionary(s => s.Key, s => s.Value.ToString());
                    ifs.FilterContext = this;
                    resultStream = ifs.filterStream(stream);
                    // When a filter returns a new stream, the previous one is closed and disposed,
                    // and the new one feeds the next filter. Filters that return the same or a
                    // null stream leave the chain unchanged.
                    if (resultStream != null && !stream.Equals(resultStream))
                    {
                        try
                        {
                            stream.Close();
                            stream.Dispose();
                        }
                        catch (Exception ext)
                        {
                            LogManager.Error(ext.Message, ext.ToString());
                        }
                        stream = resultStream;
                        resultStream = null;
                    }
                }
            }
            // resultStream is non-null here only when the last filter returned the input stream
            // itself, so both branches hand back the current end of the chain.
            if (resultStream != null)
                return resultStream;
            return stream;
        }
        /// <summary>
        /// 文件预览的筛子流(赋值)。
        /// </summary>
        public List<IfilterStream> Filters;
        /// <summary>
        /// The default produces no result; convKey and convType are not used here.
        /// </summary>
        public virtual ResultStream ProcessFile(string convKey = "", string convType = "")
        {
            return null;
        }
    }

    /// <summary>
    /// Carries the output stream together with the extension and MIME type set by ToResult.
    /// </summary>
    public class ResultStream
    {
        public Stream StreamData { get; set; }
        public string ContentType { get; set; }
        public string FileExtName { get; set; }
    }
}
