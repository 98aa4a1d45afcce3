// Stand-in for the maker's server core library (MelvoZa.Server.Core), which can't be had: the service's settings,
// the current request's values, and the client of the main server (one HTTP form POST a call to PrimaryUrl).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelvoZa.Common.HttpRequest;
using MelvoZa.Document;
using MelvoZa.FDFS;
using MelvoZa.FileAgent;
using MelvoZa.Package.Log;
using MelvoZa.Region;
using MelvoZa.Server.Core.Model;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using HttpContext = Code_Expand.HttpContext;

namespace MelvoZa.Server.Core.Model
{
    public enum CacheModule
    {
        MemoryCache = 0,
        OutofProc = 1
    }
}

namespace MelvoZa.Server.Core
{
    public class PrimaryServerConfig
    {
        /// <summary>
        /// Download chunk size in MB.
        /// </summary>
        public int CFGDownloadChunkSize { get; set; }
        public CacheModule CacheModule { get; set; }
        public bool CFSecondPass { get; set; }
        public int CFGUploadChunkThread { get; set; }
    }

    public class CurrentRegion
    {
        public int RegionId { get; set; }
        public RegionTypes RegionType { get; set; }
    }

    public class ExtUtils
    {
        public static ExtUtils Instance { get; } = new ExtUtils();

        public EDoc2Api EDoc2Api { get; } = new EDoc2Api();

        public static string PrimaryUrl
        {
            get { return PageHelper.GetConfigurationSettingsValue("PrimaryUrl", string.Empty); }
        }

        public static CurrentRegion CurrentRegion
        {
            get
            {
                return new CurrentRegion
                {
                    RegionId = PageHelper.GetConfigurationSettingsValue("RegionId", 1),
                    RegionType = PageHelper.GetConfigurationSettingsValue("RegionType", RegionTypes.Primary)
                };
            }
        }

        public static PrimaryServerConfig PrimaryServerConfig
        {
            get
            {
                return new PrimaryServerConfig
                {
                    CFGDownloadChunkSize = PageHelper.GetConfigurationSettingsValue("CFGDownloadChunkSize", 4),
                    CacheModule = PageHelper.GetConfigurationSettingsValue("CacheModule", CacheModule.MemoryCache),
                    CFSecondPass = PageHelper.GetConfigurationSettingsValue("CFSecondPass", false),
                    CFGUploadChunkThread = PageHelper.GetConfigurationSettingsValue("CFGUploadChunkThread", 0)
                };
            }
        }

        public static bool IsAttachment
        {
            get { return PageHelper.GetQueryStringValue("isAttachment", false); }
        }

        public static string CurrentUserToken
        {
            get
            {
                var request = HttpContext.Current?.Request;
                if (request == null) return string.Empty;
                string token = request.Query["token"];
                return string.IsNullOrEmpty(token) ? request.Cookies["token"] ?? string.Empty : token;
            }
        }

        public static IFileAgent CreateFileAgent()
        {
            return new LocalFileAgent();
        }

        public static bool IsSafari()
        {
            string agent = HttpContext.Current?.Request.Headers["User-Agent"].ToString() ?? string.Empty;
            return agent.Contains("Safari") && !agent.Contains("Chrome");
        }

        /// <summary>
        /// Runs the program with the arguments and waits for it; returns its exit code.
        /// </summary>
        public static int ExecCmdForLinux(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    public static class PageHelper
    {
        /// <summary>
        /// Set by the start from the host's configuration.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        public static T GetFormValue<T>(string name, T defaultValue)
        {
            var request = HttpContext.Current?.Request;
            if (request == null || !request.HasFormContentType) return defaultValue;
            return GetStringValue(request.Form[name].ToString(), defaultValue);
        }

        public static T GetQueryStringValue<T>(string name, T defaultValue)
        {
            var request = HttpContext.Current?.Request;
            if (request == null) return defaultValue;
            return GetStringValue(request.Query[name].ToString(), defaultValue);
        }

        /// <summary>
        /// The query value, else the form value, else an empty string.
        /// </summary>
        public static string GetRequestValue(string name)
        {
            return GetQueryStringValue(name, GetFormValue(name, string.Empty));
        }

        public static T GetConfigurationSettingsValue<T>(string name, T defaultValue)
        {
            return GetStringValue(Configuration?[name], defaultValue);
        }

        public static T GetStringValue<T>(string value, T defaultValue)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue;
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public static class ConvertUtils
    {
        /// <summary>
        /// DES (CBC) decryption of base64 text; the key's first 8 bytes are both key and IV.
        /// </summary>
        public static string DecryptDES(string text, string key)
        {
            try
            {
                using (var des = DES.Create())
                {
                    des.Key = des.IV = Encoding.UTF8.GetBytes(key).Take(8).ToArray();
                    return Encoding.UTF8.GetString(des.DecryptCbc(Convert.FromBase64String(text), des.IV));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// The main server's client: each call is one form POST to PrimaryUrl, answered as flat JSON.
    /// </summary>
    public class EDoc2Api
    {
        private const string ControllerName = "WebCore";

        public ApiResult Post(IDictionary<string, string> args, string token = "", string controller = "")
        {
            if (!string.IsNullOrEmpty(token) && !args.ContainsKey("token")) args.Add("token", token);
            return ApiRequest.Post(ExtUtils.PrimaryUrl, string.IsNullOrEmpty(controller) ? ControllerName : controller, args);
        }

        private int Call<T>(string fun, string name, out T value, params (string, object)[] args)
        {
            value = default;
            var dict = new Dictionary<string, string> { { "module", "FileManager" }, { "fun", fun } };
            foreach (var (key, arg) in args) dict[key] = Convert.ToString(arg);
            var reply = Post(dict);
            if (reply.Dict == null) return (int)Common.Result.DownloadApiExceptionError;
            int result = reply.Dict.TryGetValue("result", out object r) ? Convert.ToInt32(r) : 0;
            if (result == 0 && name != null && reply.Dict.TryGetValue(name, out object data) && data != null)
            {
                value = JsonConvert.DeserializeObject<T>(data.ToString());
            }
            return result;
        }

        public int GetFileStorageInfo(string token, int fileVerId, int regionId, out EDoc2FileStorageInfo storageInfo)
        {
            return Call("GetFileStorageInfo", "storage", out storageInfo, ("token", token), ("fileVerId", fileVerId), ("regionId", regionId));
        }

        public int GetFileVerById(int fileVerId, out IEDoc2FileVer fileVer)
        {
            return Call("GetFileVerById", "fileVer", out fileVer, ("fileVerId", fileVerId));
        }

        public IEDoc2File GetDoc2File(string token, int fileId, int fileVerId)
        {
            Call("GetDoc2File", "file", out IEDoc2File file, ("token", token), ("fileId", fileId), ("fileVerId", fileVerId));
            return file;
        }

        public List<IEDoc2FileVer> GetAllFileVersion(string token, int fileId)
        {
            Call("GetAllFileVersion", "fileVers", out List<IEDoc2FileVer> fileVers, ("token", token), ("fileId", fileId));
            return fileVers ?? new List<IEDoc2FileVer>();
        }

        public int CalculatePermission(string token, int fileId)
        {
            Call("CalculatePermission", "permission", out int permission, ("token", token), ("fileId", fileId));
            return permission;
        }

        public int SendDownloadMessage(string token, int fileId, bool isBatch, string userHostAddress, string code)
        {
            int result = Call("SendDownloadMessage", null, out object _, ("token", token), ("fileId", fileId), ("isBatch", isBatch), ("address", userHostAddress), ("code", code));
            if (result != 0) LogManager.Error("SendDownloadMessage", "result:" + result, "fileId:" + fileId);
            return result;
        }
    }
}
