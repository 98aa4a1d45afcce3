/*
 * Serializable progress record of a zip task, stored in zipCache and returned by GetZipStatus.
 * Writers update the current file and byte counts, and the remaining time is estimated from the
 * bytes zipped since the estimate was last read.
 */
using System;
using System.Collections.Generic;

namespace MelvoZa.Transport.Downloader
{
    [Serializable]
    public class ZipStatus
    {
        public string ZipName { get; set; } = string.Empty;


        public string CurrentFileName { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string Ex { get; set; } = string.Empty;

        public List<int> FileIds { get; set; }

        public string RemainTime
        {
            // Each read measures progress since the previous read and then resets that baseline,
            // so two reads with no new bytes between them give "-1". Example: TotalSize 1000,
            // ZipedSize 600, previous 400 and 10 s elapsed give 400 / 200 = 2 (integer division)
            // times 10 s, which is "00:00:20". A negative estimate becomes one tick, which is
            // "00:00:00".
            get
            {
                TimeSpan ts = DateTime.Now - prezipTime;
                long spendTime = ts.Ticks;
                long estimateTime = 1;
                if (ZipedSize - prevzipedSize > 0)
                {
                    estimateTime = (((TotalSize - ZipedSize) / (ZipedSize - prevzipedSize)) * spendTime);
                    prevzipedSize = ZipedSize;
                    prezipTime = DateTime.Now;
                    if (estimateTime < 0)
                    {
                        estimateTime = 1;
                    }
                }
                else
                {
                    return "-1";
                }
                DateTime dt = new DateTime(estimateTime);
                return dt.ToString("HH:mm:ss");
            }
        }
        public long pastTime
        {
            get
            {
                // Milliseconds since this object was created.
                return (long)(DateTime.Now - startTime).TotalMilliseconds;
            }
        }
        public long CurrentPosition { get; set; }

        public long CurrentFileSize { get; set; }
        public long TotalSize { get; set; }

        public long ZipedSize { get; set; }

        private DateTime prezipTime = DateTime.Now;

        private DateTime startTime = DateTime.Now;
        private long prevzipedSize;
    }

}
