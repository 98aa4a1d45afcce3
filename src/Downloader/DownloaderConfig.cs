/*
 * Static download settings and helpers: the file cache time read from configuration, a download
 * file name encoded for the requesting browser's User-Agent, and the size of each block pushed to
 * the client, bounded by the configured chunk size and an optional byte range.
 */
using Code_Expand;
using MelvoZa.Package.Log;
using MelvoZa.Server.Core;
using System;
using System.Text;
using System.Web;

namespace MelvoZa.Transport.Downloader
{
    public class DownloaderConfig
    {
        private static int downLoadFileCacheTime = 0;
        /// <summary>
        /// 缓存时间,单位小时
        /// </summary>
        public static int DownLoadFileCacheTime
        {
            get
            {
                // Zero means not yet read, so the setting (default 24) is loaded once; a
                // configured value of 0 is read again on every access.
                if (downLoadFileCacheTime == 0)
                {
                    downLoadFileCacheTime = PageHelper.GetConfigurationSettingsValue("DownLoadFileCacheTime", 24);
                }
                return downLoadFileCacheTime;
            }
        }
        /// <summary>
        /// 为附件组件下载专门写的一个处理附件名为汉字的处理方法
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetDownloadFileName(string fileName)
        {
            string get_user_agent = HttpContext.Current.Request.Headers["User-Agent"].ToString();
            string downName = string.Empty;
            // A user agent containing both FIREFOX and GECKO gets the name as a UTF-8 Base64
            // encoded word, =?UTF-8?B?...?=; every other branch, and any unmatched agent, gets the
            // URL-encoded name.
            if (get_user_agent != null)
            {
                get_user_agent = get_user_agent.ToUpper();

                if (get_user_agent.Contains("Trident"))//ie
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
                else if (get_user_agent.IndexOf("FIREFOX") != -1 && get_user_agent.IndexOf("GECKO") != -1)//fireFox
                {
                    downName = "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)) + "?=";
                }
                else if (get_user_agent.IndexOf("APPLEWEBKIT") != -1 && get_user_agent.IndexOf("CHROME") != -1 && get_user_agent.IndexOf("SAFARI") != -1)//chrome
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
                else if (get_user_agent.IndexOf("APPLEWEBKIT") != -1 && get_user_agent.IndexOf("SAFARI") != -1)//safari
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
                else if (get_user_agent.IndexOf("OPR") != -1 && get_user_agent.IndexOf("APPLEWEBKIT") != -1 && get_user_agent.IndexOf("CHROME") != -1 && get_user_agent.IndexOf("SAFARI") != -1)//opera
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
                else if (get_user_agent.IndexOf("APPLEWEBKIT") != -1 && get_user_agent.IndexOf("CHROME") != -1 && get_user_agent.IndexOf("SAFARI") != -1 && get_user_agent.IndexOf("EDGE") != -1)//edge
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
                else
                {
                    downName = GetUrlEncodeFileName(fileName);
                }
            }
            return downName;
        }
        public static string GetUrlEncodeFileName(string fileName)
        {
            // UrlEncode turns spaces into "+", which is changed back to a space; a literal "+" in
            // the name is encoded as %2b and kept, so "a b+c.txt" becomes "a b%2bc.txt".
            return HttpUtility.UrlEncode(fileName, Encoding.UTF8).Replace("+", " ");
        }

        /// <summary>
        /// 获取下载块大小
        /// </summary>
        /// <param name="fileLength">文件长度</param>
        /// <param name="start">开始位置</param>
        /// <param name="end">结束位置</param>
        /// <returns>块大小</returns>
        public static int GetPushBlockLength(long fileLength, long start = 0, long end = 0)
        {
            // CFGDownloadChunkSize is in MiB; for example, 4 gives 4194304 bytes.
            int chunkSize = ExtUtils.PrimaryServerConfig.CFGDownloadChunkSize * 1024 * 1024;

            long blockLength = 0;
            if (fileLength < chunkSize)
            {
                blockLength = fileLength;
            }
            else
            {
                blockLength = chunkSize;
            }
            // An end of 0 means no range. With a range the block shrinks to the range size: start
            // 100 and end 199 give 100 bytes, so a 10 MiB file with a 4 MiB chunk yields 100
            // instead of 4194304.
            if (end > 0)
            {
                long thisSize = (end - start + 1);
                if (thisSize < blockLength)
                {
                    blockLength = thisSize;
                }
            }
            return (int)blockLength;
        }
    }
}
