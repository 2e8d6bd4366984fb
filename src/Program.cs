/*
 * Starts the viewer from the command line: the first argument names the viewing mode, the second
 * is the chapter link and the third its title.
 */
using System;
using System.Windows.Forms;
using mkzhan.Forms;
using mkzhan.Model;

namespace mkzhan
{
    static class Program
    {
        /// <summary>
        /// mkzhan.exe TurnPage|RollPage 章节链接 章节名
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Enum.Parse matches the name case-sensitively and throws on an unknown mode; fewer
            // than three arguments throw before any window opens.
            ChapterShowForm.TypeEnum type = (ChapterShowForm.TypeEnum)Enum.Parse(typeof(ChapterShowForm.TypeEnum), args[0]);
            Application.Run(new ChapterShowForm(new ComicInfoModel.Chapter { HrefLink = args[1], Name = args[2] }, type));
        }
    }
}
