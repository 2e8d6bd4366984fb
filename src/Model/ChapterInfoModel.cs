/*
 * Holds the image addresses of one chapter's pages, one entry per img found, in page order.
 */
using System.Collections.Generic;

namespace mkzhan.Model
{
    public class ChapterInfoModel
    {
        /// <summary>
        /// 章节的每一页
        /// </summary>
        public List<ChapterInfo> GetChapterInfos { get; set; } = new List<ChapterInfo>();

        public class ChapterInfo
        {
            public string DataSrc { get; set; }
        }
    }
}
