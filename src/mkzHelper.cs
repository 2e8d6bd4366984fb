/*
 * Downloads one chapter page as UTF-8 text from the configured site address joined with the
 * chapter link, parses it with HtmlAgilityPack, and collects each page image's data-src into a
 * ChapterInfoModel. A failed download throws from DownloadString.
 */
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using HtmlAgilityPack;
using mkzhan.Model;

namespace mkzhan
{
    public static class mkzHelper
    {
        /// <summary>
        /// 获取章节的所有图片
        /// </summary>
        public static ChapterInfoModel GetChapterInfos(string hrefLink)
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(client.DownloadString(ConfigurationManager.AppSettings["mkzhanUrl"] + hrefLink));
            ChapterInfoModel model = new ChapterInfoModel();
            // SelectNodes gives null when nothing matches, so a page without images yields an
            // empty model; contains() also matches longer class names holding that text.
            foreach (HtmlNode img in doc.DocumentNode.SelectNodes("//div[contains(@class,'rd-article__pic')]//img") ?? Enumerable.Empty<HtmlNode>())
            {
                // An img without data-src still adds an entry, with an empty address.
                model.GetChapterInfos.Add(new ChapterInfoModel.ChapterInfo { DataSrc = img.GetAttributeValue("data-src", "") });
            }
            return model;
        }
    }
}
