/*
 * Drives real ChapterShowForm windows against the chapter site on the test's own thread, which has
 * no message loop, so every wait pumps messages through Until. Show creates a form and records
 * whether its title ever changes off the UI thread. Key, CloseMessageBoxes and context-menu clicks
 * act on the form, and LoadedRollPage waits until all three sample pages are in. Chapter 1001 has
 * pages 800 wide and 1100, 1200 and 1300 high, and the size, position and saved-file checks build
 * on these.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using mkzhan.Forms;
using mkzhan.Model;
using Xunit;

namespace mkzhan.Tests
{
    /// <summary>
    /// 在桩站点的示例章节 211879/1001 上运行真实窗体
    /// </summary>
    public class ChapterShowFormTests
    {
        /// <summary>
        /// Becomes true once TextChanged fires while InvokeRequired holds, that is from a worker
        /// thread; |= keeps it true after later UI-thread changes.
        /// </summary>
        bool titleSetOffUiThread;

        ChapterShowForm Show(string name, ChapterShowForm.TypeEnum type, string hrefLink = "/211879/1001.html")
        {
            ChapterShowForm form = new ChapterShowForm(new ComicInfoModel.Chapter { Name = name, HrefLink = hrefLink }, type);
            form.TextChanged += (s, e) => titleSetOffUiThread |= form.InvokeRequired;
            form.Show();
            return form;
        }

        /// <summary>
        /// Polls every 20 ms and runs Application.DoEvents between polls so that work posted to the
        /// UI thread can run; fails after 30 seconds.
        /// </summary>
        static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static void Key(Form form, Keys key)
        {
            // ProcessDialogKey is protected, so it is called by reflection; arrow keys reach the
            // form without focus or real input.
            typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { key });
        }

        /// <summary>
        /// Runs the action and closes each message box that it shows; returns how many were closed.
        /// </summary>
        static int CloseMessageBoxes(Action action)
        {
            int closed = 0;
            // A Windows Forms timer ticks on the UI thread even while action sits in a modal loop.
            // Each tick closes and counts every open form that is not a ChapterShowForm. ToList
            // copies the list first because Close removes forms from OpenForms.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is ChapterShowForm)).ToList())
                    {
                        box.Close();
                        closed++;
                    }
                };
                timer.Start();
                action();
            }
            return closed;
        }

        static Panel LoadedRollPage(ChapterShowForm form)
        {
            Panel panel = form.Controls.OfType<Panel>().Single();
            // The failed-download test finds placeholders at 100 by 100, so width 800 on all three
            // boxes means every page has arrived.
            Until(() => panel.Controls.Count == 3 && panel.Controls.Cast<PictureBox>().All(p => p.Image.Width == 800));
            return panel;
        }

        static void AssertJpeg(string path, int width, int height)
        {
            byte[] data = File.ReadAllBytes(path);
            // Every JPEG file starts with FF D8 FF, so a page saved in another format fails here
            // even if it decodes.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, data.Take(3));
            using (Image image = Image.FromStream(new MemoryStream(data)))
            {
                Assert.Equal(new Size(width, height), image.Size);
            }
        }

        static void Wait(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Until(() => watch.ElapsedMilliseconds > milliseconds);
        }

        string[] SaveInTempFolder(string name, int item)
        {
            // A fresh temp folder becomes the current directory, so the one folder that the save
            // creates is the only subfolder found afterwards. The finally block restores the old
            // directory even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                using (ChapterShowForm form = Show(name, ChapterShowForm.TypeEnum.RollPage))
                {
                    Panel panel = LoadedRollPage(form);
                    // Item 0 saves each page and item 1 saves the merged image; each is expected
                    // to show exactly one box.
                    Assert.Equal(1, CloseMessageBoxes(() => panel.ContextMenuStrip.Items[item].PerformClick()));
                }
            }
            finally
            {
                Environment.CurrentDirectory = old;
            }
            return Directory.GetFiles(Directory.GetDirectories(dir).Single()).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void TurnPageShowsFirstPageAndArrowsTurn()
        {
            using (ChapterShowForm form = Show("第1话", ChapterShowForm.TypeEnum.TurnPage))
            {
                PictureBox pic = form.Controls.OfType<PictureBox>().Single();
                // The title reads name-[current/total]. The image size shows which page is on
                // screen; page 1 is 800 by 1100.
                Until(() => form.Text == "第1话-[1/3]" && pic.Image.Size == new Size(800, 1100));
                Key(form, Keys.Right);
                Assert.Equal("第1话-[2/3]", form.Text);
                Until(() => pic.Image.Size == new Size(800, 1200));
                Key(form, Keys.Left);
                Assert.Equal("第1话-[1/3]", form.Text);
                Assert.Equal(new Size(800, 1100), pic.Image.Size);
                Assert.False(titleSetOffUiThread);
            }
        }

        [Fact]
        public void TurnPageKeepsPageBeforeFirstAndAfterLast()
        {
            using (ChapterShowForm form = Show("第1话", ChapterShowForm.TypeEnum.TurnPage))
            {
                Until(() => form.Text == "第1话-[1/3]");
                // Left on the first page is expected to show one box and keep the page; Down turns
                // forward like Right.
                Assert.Equal(1, CloseMessageBoxes(() => Key(form, Keys.Left)));
                Assert.Equal("第1话-[1/3]", form.Text);
                Key(form, Keys.Down);
                Key(form, Keys.Down);
                Assert.Equal("第1话-[3/3]", form.Text);
                Assert.Equal(1, CloseMessageBoxes(() => Key(form, Keys.Right)));
                Assert.Equal("第1话-[3/3]", form.Text);
            }
        }

        [Fact]
        public void RollPageStacksScaledPages()
        {
            using (ChapterShowForm form = Show("第1话", ChapterShowForm.TypeEnum.RollPage))
            {
                PictureBox[] pics = LoadedRollPage(form).Controls.Cast<PictureBox>().ToArray();
                Assert.Equal("第1话-[共3页]", form.Text);
                // Pages are shown at 0.7 scale: width 800 becomes 560, and heights 1100, 1200 and
                // 1300 become 770, 840 and 910.
                Assert.Equal(new[] { 560, 560, 560 }, pics.Select(p => p.Width));
                Assert.Equal(new[] { 770, 840, 910 }, pics.Select(p => p.Height));
                // Tops accumulate without gaps: 0, then 770, then 770 + 840 = 1610.
                Assert.Equal(new[] { 0, 770, 1610 }, pics.Select(p => p.Top));
                // The boxes are scaled, but the images in them keep their full size.
                Assert.Equal(new[] { 1100, 1200, 1300 }, pics.Select(p => p.Image.Height));
                Assert.False(titleSetOffUiThread);
            }
        }

        /// <summary>
        /// A page that is no image stops the downloads on the worker thread, and a missing
        /// chapter stops the load; the program goes on.
        /// </summary>
        [Fact]
        public void FailedDownloadsKeepPlaceholders()
        {
            // Chapter 1002 has one page that is no image, and the site has no chapter 9999, so its
            // page download fails.
            using (ChapterShowForm form = Show("第2话", ChapterShowForm.TypeEnum.RollPage, "/211879/1002.html"))
            using (ChapterShowForm missing = Show("第9话", ChapterShowForm.TypeEnum.TurnPage, "/211879/9999.html"))
            {
                Until(() => form.Text == "第2话-[共1页]");
                // A second of pumping gives the failed download time to act; the 100 by 100
                // placeholder must still be there afterwards.
                Wait(1000);
                Assert.Equal(new Size(100, 100), form.Controls.OfType<Panel>().Single().Controls.Cast<PictureBox>().Single().Image.Size);
                Assert.Equal("第9话-[0/0]", missing.Text);
            }
        }

        /// <summary>
        /// A form closed before its pages arrive ends its worker threads, not the test process.
        /// </summary>
        [Fact]
        public void ClosingWhileLoadingKeepsTheProgramRunning()
        {
            // Disposing right after Show leaves the downloads running against a closed form; an
            // unhandled exception on a worker thread during the wait would end the test process.
            Show("第1话", ChapterShowForm.TypeEnum.RollPage).Dispose();
            Show("第1话", ChapterShowForm.TypeEnum.TurnPage).Dispose();
            Wait(1000);
        }

        [Fact]
        public void SaveEveryPageWritesJpegPages()
        {
            // The colon in the title becomes a space in the file names, and pages are numbered
            // from 1.
            string[] files = SaveInTempFolder("第1:话", 0);
            Assert.Equal(new[] { "第1 话-1.jpg", "第1 话-2.jpg", "第1 话-3.jpg" }, files.Select(Path.GetFileName));
            for (int i = 0; i < 3; i++)
            {
                AssertJpeg(files[i], 800, 1100 + 100 * i);
            }
        }

        [Fact]
        public void SaveMergedWritesOneLongJpeg()
        {
            string[] files = SaveInTempFolder("第1话", 1);
            Assert.Equal("第1话.jpg", Path.GetFileName(files.Single()));
            // The merged image stacks the full-size pages: 800 wide and 1100 + 1200 + 1300 = 3600
            // high.
            AssertJpeg(files[0], 800, 3600);
        }

        [Fact]
        public void DoubleBufferedPanelTurnsDoubleBufferingOn()
        {
            Panel panel = new Panel();
            panel.DoubleBufferedPanel(true);
            // DoubleBuffered is protected on Control, so the check reads it by reflection.
            Assert.True((bool)typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel));
        }
    }
}
