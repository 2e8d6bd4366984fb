/*
 * Carries a chapter's title and the link that mkzHelper appends to the configured site address.
 */
namespace mkzhan.Model
{
    public class ComicInfoModel
    {
        /// <summary>
        /// 章节
        /// </summary>
        public class Chapter
        {
            public string Name { get; set; }
            public string HrefLink { get; set; }
        }
    }
}
