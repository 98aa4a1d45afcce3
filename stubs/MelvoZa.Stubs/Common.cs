// Stand-in for the maker's common libraries (MelvoZa.Common, MelvoZa.Common.HttpRequest, MelvoZa.Server.Common),
// which can't be had: MD5 and base64 helpers, error codes, and the form POST client of the main server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace MelvoZa.Server.Common
{
    public enum Result
    {
        Success = 0,
        DownloadRegionHashNull = 1301,
        DownloadInnerError = 1302,
        DownloadUnKnownError = 1303,
        DownloadApiExceptionError = 1304
    }
}

namespace MelvoZa.Common
{
    public enum Error
    {
        NoSpaceOnCacheDevice = 923,
        UploaderFailed = 4302,
        UploadFilePackageIsNotMatch = 4305
    }

    public static class CrypFile
    {
        /// <summary>
        /// MD5 of the stream from its current position, as lower-case hex.
        /// </summary>
        public static string GetFileMD5(Stream stream)
        {
            return Convert.ToHexString(MD5.HashData(stream)).ToLower();
        }

        public static string GetFileMD5(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return GetFileMD5(stream);
            }
        }
    }

    public static class Cryptography
    {
        public static string DecodingFromBase64(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}

namespace MelvoZa.Common.HttpRequest
{
    public class ApiResult
    {
        /// <summary>
        /// The JSON reply's values; null when the server can't be reached or the reply isn't JSON.
        /// </summary>
        public IDictionary<string, object> Dict { get; set; }
        public string RawData { get; set; }
    }

    public static class ApiRequest
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// Posts the arguments as a form to {url}/{controller}. The last argument is not used by this stand-in.
        /// </summary>
        public static ApiResult Post(string url, string controller, IDictionary<string, string> args, bool wait = false)
        {
            var result = new ApiResult();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + "/" + controller)
                {
                    Content = new FormUrlEncodedContent(args)
                };
                using (var response = Client.Send(request))
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    result.RawData = reader.ReadToEnd();
                }
                result.Dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(result.RawData);
            }
            catch (Exception ex)
            {
                result.Dict = null;
                result.RawData = ex.Message;
            }
            return result;
        }
    }
}
