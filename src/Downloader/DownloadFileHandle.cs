/*
 * Builds a FileHandle for one file version, either from a live HttpContext, keeping its request
 * and context, or from a dictionary of query values with no request or context attached; both
 * constructors store the same file ids and the watermark, file and storage-type options.
 */
using MelvoZa.Downloader.Model;
using MelvoZa.Transport.Downloader;
using MelvoZa.Transport.Preview;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace MelvoZa.Transport.Downloader
{
    public class DownloadFileHandle : FileHandle
    {
        public DownloadFileHandle(int fileid, int fileverid, HttpContext context, string convStorType = "", string notWatermark = "", string notfile = "")
        {
            FileId = fileid;
            FileVerId = fileverid;
            this.notWatermark = notWatermark;
            this.notFile = notfile;
            ConvStorType = convStorType;
            Request = context.Request;
            CurrentHttpContext = context;
        }
        public DownloadFileHandle(int fileid, int fileverid, Dictionary<string, string> queries, string convStorType = "", string notWatermark = "", string notfile = "")
        {
            FileId = fileid;
            FileVerId = fileverid;
            this.notWatermark = notWatermark;
            this.notFile = notfile;
            ConvStorType = convStorType;
            Queries = queries;
        }
    }
}
