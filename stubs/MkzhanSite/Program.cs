// Stand-in for the comic site www.mkzhan.com, which no machine here reaches: serves each chapter
// page built from the image files of its folder, and those images.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MkzhanSite
{
    static class Program
    {
        /// <summary>
        /// MkzhanSite.exe 站点目录 地址前缀
        /// </summary>
        static void Main(string[] args)
        {
            string root = args[0], prefix = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath.Trim('/');
                string chapter = Path.ChangeExtension(path, null), file = Path.Combine(root, path);
                string chapterDir = Path.Combine(root, chapter);
                byte[] body = null;
                if (path.EndsWith(".html") && Directory.Exists(chapterDir))
                {
                    string html = string.Concat(Directory.GetFiles(chapterDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal)
                        .Select(f => string.Format("<div class=\"rd-article__pic\"><img data-src=\"{0}{1}/{2}\"></div>\n", prefix, chapter, f)));
                    body = Encoding.UTF8.GetBytes("<html><body>\n" + html + "</body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                }
                else if (File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                    context.Response.ContentType = "image/jpeg";
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
