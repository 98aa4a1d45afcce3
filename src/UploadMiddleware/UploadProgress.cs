/*
 * Tracks the progress of one upload in a shared cache keyed by upload id, so separate requests can
 * write and read the same status. Push stores the instance under its UploadId. Fetch returns the
 * cached copy, falling back to the current instance when the id is empty or nothing is cached, and
 * RemoveFromCache drops the entry.
 */
using System;
using System.Net.Http;
using MelvoZa.Package.Cache;
using MelvoZa.Server.Core;
using Newtonsoft.Json;

namespace MelvoZa.Transport.UploadMiddleware
{
    [Serializable()]
    public sealed class UploadProgress
    {
        public UploadProgress(string uploadId = "")
        {
            // With no id given, the id comes from the "upload" query value of the current request
            // through PageHelper.
            if (string.IsNullOrEmpty(uploadId))
            {
                UploadId = PageHelper.GetQueryStringValue("upload", "");
            }
            else
            {
                this.UploadId = uploadId;
            }
        }
        public string FileName { get; set; }
        public string Message { get; set; }
        public UploadStatus Status { get; set; }
        public string Tag { get; set; }
        public long Position { get; set; }
        public long Percent { get; set; }
        public string UploadId { get; set; }
        public int ErrorCode { get; set; }

        public override string ToString()
        {
            // Position is left out of the JSON, and Status is written as its enum name.
            return JsonConvert.SerializeObject(new
            {
                UploadId,
                FileName,
                Status = Status.ToString(),
                Message,
                Percent,
                ErrorCode,
                Tag
            });
        }

        /// <summary>
        /// Static, so every instance and request shares one cache named "uploadCache".
        /// </summary>
        static EDoc2CacheManager uploadCache = new EDoc2CacheManager(new CacheConfig() { CacheName = "uploadCache", Appendonly = true });
        public UploadProgress Fetch()
        {
            // Falling back to this, not null, lets callers always read a progress object, even
            // before anything was pushed.
            if (string.IsNullOrEmpty(UploadId)) return this;
            var up = (UploadProgress)uploadCache.Get(UploadId);
            if (up == null) return this;
            return up;
        }
        public UploadProgress Fetch(string uploadId)
        {
            if (string.IsNullOrEmpty(uploadId)) return this;
            var up = (UploadProgress)uploadCache.Get(uploadId);
            if (up == null) return this;
            return up;
        }

        public void Push()
        {
            // Nothing is stored without an id. Pushing again under the same id replaces the
            // earlier entry.
            if (string.IsNullOrEmpty(UploadId)) return;
            uploadCache[UploadId] = this;
        }
        public void RemoveFromCache()
        {
            if (string.IsNullOrEmpty(UploadId)) return;
            uploadCache.Remove(UploadId);
        }
        public void RemoveFromCache(string uploadId)
        {
            if (string.IsNullOrEmpty(uploadId)) return;
            uploadCache.Remove(uploadId);
        }
    }
}
