/*
 * Shows one comic chapter in a window, in one of two modes picked at construction. In turn-page
 * mode a single picture box shows one page at a time and the arrow keys move between pages. In
 * roll-page mode every page is stacked in a scrolling panel whose context menu saves the pages. In
 * both modes the Load handler starts a worker thread that fetches the chapter's page list through
 * mkzHelper.GetChapterInfos and fills the shared images list with placeholders. A second thread
 * then downloads the real pages in order and swaps each one in by index, with every change to
 * images made on the UI thread through Invoke. The save handlers write whatever images holds at
 * that moment, so pages still loading are saved as placeholders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using mkzhan.Model;
using mkzhan.Properties;

namespace mkzhan.Forms
{
    public class ChapterShowForm : Form
    {
        /// <summary>
        /// Chooses which controls the constructor builds and which Load handler runs; only TurnPage
        /// also turns on arrow-key paging in ProcessDialogKey.
        /// </summary>
        public enum TypeEnum
        {
            TurnPage,
            RollPage
        }
        private TypeEnum PageType;

        /// <summary>
        /// Created only in turn-page mode; in roll-page mode it stays null.
        /// </summary>
        private System.Windows.Forms.PictureBox picChapterShow;
        /// <summary>
        /// Created only in roll-page mode, together with the context menu and its two save items
        /// below; in turn-page mode these stay null.
        /// </summary>
        private System.Windows.Forms.Panel pnlChapterShow;
        private System.Windows.Forms.ContextMenuStrip cmsDownLoad;
        private System.Windows.Forms.ToolStripMenuItem dtmsiSingle;
        private System.Windows.Forms.ToolStripMenuItem dtmsiBatch;

        //图片容器
        List<Image> images = new List<Image>();
        /// <summary>
        /// 选中的章节
        /// </summary>
        ComicInfoModel.Chapter chapter = null;
        /// <summary>
        /// The chapter's page list, set by the loader thread before the download thread starts,
        /// which is what lets the download thread read it.
        /// </summary>
        ChapterInfoModel result = null;
        /// <summary>
        /// Zero-based index of the page on screen in turn-page mode; the paging methods keep it
        /// between 0 and images.Count - 1, and the title shows it plus one.
        /// </summary>
        int indexPage = 0;
        /// <summary>
        /// Only roll-page mode creates this container, so Dispose has nothing extra to free in
        /// turn-page mode.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// For the two named values exactly one initializer runs, so only that mode's controls and
        /// Load handler exist on the form.
        /// </summary>
        public ChapterShowForm(ComicInfoModel.Chapter _chapter, TypeEnum _type)
        {
            this.chapter = _chapter;
            this.PageType = _type;

            if (_type.Equals(TypeEnum.TurnPage))
            {
                MyTurnPageInitializeComponent();
            }
            if (_type.Equals(TypeEnum.RollPage))
            {
                MyRollPageInitializeComponent();
            }
        }

        /// <summary>
        /// 翻页
        /// </summary>
        private void TurnPageChapterShowForm_Load(object sender, EventArgs e)
        {
            // Load runs while images is still empty, so the title first reads as the name followed
            // by [0/0].
            this.Text = string.Format("{0}-[{1}/{2}]", chapter.Name, 0, images.Count);
            Thread th = new Thread(() =>
            {
                try
                {
                    // The chapter request runs on the worker thread, so a slow response does not
                    // freeze the window.
                    result = mkzHelper.GetChapterInfos(chapter.HrefLink);
                    // Invoke waits until the delegate has run, so images holds one placeholder per
                    // page before the download thread starts writing to images[i].
                    this.Invoke((MethodInvoker)delegate
                    {
                        //设置预加载图片
                        foreach (var item in result.GetChapterInfos)
                        {
                            images.Add(Resources.lazyload_img);
                        }
                    });
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            for (int i = 0; i < result.GetChapterInfos.Count; i++)
                            {
                                //加载真实图片
                                Image image = Image.FromStream(new System.IO.MemoryStream(new WebClient().DownloadData(result.GetChapterInfos[i].DataSrc)));
                                // The delegate captures the loop variable i, but because Invoke
                                // blocks until the delegate finishes, i still holds this page's
                                // index when it is read. Only the page on screen is redrawn here;
                                // other pages show their downloaded image when the paging methods
                                // read images[indexPage].
                                this.Invoke((MethodInvoker)delegate
                                {
                                    images[i] = image;
                                    if (i.Equals(this.indexPage))
                                    {
                                        //加载完当前看的图片之后直接显示
                                        this.picChapterShow.Image = images[indexPage];
                                    }
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // A failed request, a bad image or a closed form ends the loop, and the
                            // pages not loaded keep their placeholders.
                        }
                    });
                    // As a background thread it does not keep the process running after the window
                    // closes.
                    t.IsBackground = true;
                    t.Start();
                    // This runs after the download thread has started, so the first page shown may
                    // be either the placeholder or the real image; with no pages the title stays
                    // at [0/0].
                    this.Invoke((MethodInvoker)delegate
                    {
                        if (this.images.Count > 0)
                        {
                            this.picChapterShow.Image = images[indexPage];
                            this.Text = string.Format("{0}-[{1}/{2}]", chapter.Name, indexPage + 1, this.images.Count);
                        }
                    });
                }
                catch (Exception)
                {
                    // A failed chapter request or a closed form leaves the chapter empty.
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// 上一页
        /// </summary>
        private void TurnPageUpPage()
        {
            if (images.Count <= 0)
            {
                MessageBox.Show("没有上一页哦~", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Index 0 is the first page, so there is nothing before it.
            if (indexPage <= 0)
            {
                MessageBox.Show("没有上一页哦~", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            indexPage--;
            this.picChapterShow.Image = images[indexPage];
            this.Text = string.Format("{0}-[{1}/{2}]", chapter.Name, indexPage + 1, this.images.Count);
        }

        /// <summary>
        /// 下一页
        /// </summary>
        private void TurnPageDownPage()
        {
            if (images.Count <= 0)
            {
                MessageBox.Show("没有下一页哦~", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // With 10 pages the last index is 9, so paging stops once indexPage reaches
            // images.Count - 1.
            if (indexPage >= images.Count - 1)
            {
                MessageBox.Show("没有下一页哦~", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            indexPage++;
            this.picChapterShow.Image = images[indexPage];
            this.Text = string.Format("{0}-[{1}/{2}]", chapter.Name, indexPage + 1, this.images.Count);
        }

        /// <summary>
        /// Left and Up go back a page and Right and Down go forward. Returning true for every key,
        /// in both modes, marks the key as handled, so the base dialog handling such as Tab focus
        /// movement never runs.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (PageType.Equals(TypeEnum.TurnPage))
            {
                switch (keyData)
                {
                    case Keys.Left:
                        TurnPageUpPage();
                        break;
                    case Keys.Right:
                        TurnPageDownPage();
                        break;
                    case Keys.Up:
                        TurnPageUpPage();
                        break;
                    case Keys.Down:
                        TurnPageDownPage();
                        break;
                    default:
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// 卷轴
        /// </summary>
        private void RollPageChapterShowForm_Load(object sender, EventArgs e)
        {
            // Roll-page mode shows only the page count, which is 0 until the placeholders are
            // added.
            this.Text = string.Format("{0}-[共{1}页]", chapter.Name, this.images.Count);
            Thread th = new Thread(() =>
            {
                try
                {
                    result = mkzHelper.GetChapterInfos(chapter.HrefLink);
                    // Running total of the heights of the boxes placed so far, in panel content
                    // coordinates.
                    int offsetY = 0;
                    //设置预加载图片
                    foreach (var item in result.GetChapterInfos)
                    {
                        Image img = Resources.lazyload_img;
                        //加载图片
                        int dashIndex = item.DataSrc.IndexOf('-');
                        // Each box's size comes from the page URL: the text between the first '-'
                        // and the last 'x' is read as the width, and the text between that 'x' and
                        // the last '.' as the height. For a URL ending in -800x1200.jpg, x1 = 800
                        // and y1 = 1200, so the box is 560 wide and 560 * 1200 / 800 = 840 high,
                        // with integer division rounding down. A URL that does not parse makes
                        // Substring or Convert throw, and the outer catch stops adding pages.
                        int xIndex = item.DataSrc.LastIndexOf('x');
                        int dotIndex = item.DataSrc.LastIndexOf('.');
                        int x1 = Convert.ToInt32(item.DataSrc.Substring(dashIndex + 1, xIndex - dashIndex - 1));
                        int y1 = Convert.ToInt32(item.DataSrc.Substring(xIndex + 1, dotIndex - xIndex - 1));
                        int x = 560;
                        int y = x * y1 / x1;
                        PictureBox pic = new PictureBox();
                        pic.Image = img;
                        // Pages are stacked top to bottom at the running height offsetY, so each one
                        // starts where the one above it ends.
                        pic.Location = new Point(0, offsetY);
                        pic.Size = new Size(x, y);
                        pic.SizeMode = PictureBoxSizeMode.Zoom;
                        offsetY += y;
                        // The placeholder boxes are built on the worker thread but added to the panel
                        // on the UI thread through Invoke, moved by the panel's scroll position.
                        MethodInvoker addPage = delegate
                        {
                            images.Add(img);
                            // AutoScrollPosition.Y is zero or negative, so adding it turns the
                            // content offset into a client position when the panel is already
                            // scrolled. Scrolled down by 300, a box meant for offset 1000 is
                            // placed at Top 700.
                            pic.Top += pnlChapterShow.AutoScrollPosition.Y;
                            pnlChapterShow.Controls.Add(pic);
                        };
                        // On this worker thread InvokeRequired is true; the direct call only runs
                        // if this code is reached on the UI thread.
                        if (this.InvokeRequired)
                        {
                            this.Invoke(addPage);
                        }
                        else
                        {
                            addPage();
                        }
                    }
                    this.Invoke((MethodInvoker)delegate
                    {
                        this.Text = string.Format("{0}-[共{1}页]", chapter.Name, this.images.Count);
                    });
                    // This thread starts only after every placeholder box has been added, so the
                    // panel control at index i is already there when page i arrives.
                    Thread t = new Thread(() =>
                    {
                        // The download loop assumes that panel control i is the box for page i. This
                        // holds only while nothing else is added to the panel.
                        //加载真实图片
                        try
                        {
                            for (int i = 0; i < result.GetChapterInfos.Count; i++)
                            {
                                // Pages download one after another, in order.
                                Image image = Image.FromStream(new System.IO.MemoryStream(new WebClient().DownloadData(result.GetChapterInfos[i].DataSrc)));
                                this.Invoke((MethodInvoker)delegate
                                {
                                    images[i] = image;
                                    // images[i] is replaced even when the control at index i is
                                    // not a PictureBox; in that case only the on-screen box keeps
                                    // its placeholder.
                                    if (pnlChapterShow.Controls[i] is PictureBox)
                                    {
                                        PictureBox pictureBox = pnlChapterShow.Controls[i] as PictureBox;
                                        pictureBox.Image = images[i];
                                    }
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // A failed request, a bad image or a closed form stops the loop, so the rest
                            // of the pages keep their placeholders.
                        }
                    });
                    t.IsBackground = true;
                    t.Start();
                }
                catch (Exception)
                {
                    // A failed chapter request or a closed form stops adding placeholders.
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// 保存单页
        /// </summary>
        private void dtmsiSingle_Click(object sender, EventArgs e)
        {
            // Saves every entry of images, not only the visible page, into a folder named from the
            // current time in yyyyMMddHHmmss form, relative to the working directory. Each file is
            // named after the chapter plus a page number starting at 1. With no pages the folder
            // is still created and the message reports 0 images.
            Bitmap bitmap = null;
            try
            {
                string time = DateTime.Now.ToString("yyyyMMddHHmmss");
                string filePath = "{0}/{1}-{2}.jpg";
                // Each character that Windows rejects in file names becomes a space, so the
                // chapter name can be used as a file name.
                string currentChapterName = chapter.Name.Replace(':',' ').Replace('*', ' ').Replace('?', ' ').Replace('<', ' ').Replace('>', ' ').Replace('"', ' ').Replace('|', ' ').Replace('/', ' ').Replace('\\', ' ');
                System.IO.Directory.CreateDirectory(time);
                for (int i = 0; i < images.Count; i++)
                {
                    // Each page is copied into a new Bitmap and saved as JPEG, and the copy is
                    // disposed before the next page.
                    bitmap = new Bitmap(images[i]);
                    bitmap.Save(string.Format(filePath, time, currentChapterName, i + 1), System.Drawing.Imaging.ImageFormat.Jpeg);
                    bitmap.Dispose();
                }
                MessageBox.Show(string.Format("成功！在目录【{0}】下共保存【{1}】张图片", time, images.Count),
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception)
            {
                // Any failure shows one generic warning, and files already written stay on disk.
                MessageBox.Show("出现未知错误！保存失败...", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Disposes the bitmap of a page whose save failed.
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// 保存拼图
        /// </summary>
        private void dtmsiBatch_Click(object sender, EventArgs e)
        {
            Bitmap bitmap = null;
            try
            {
                string filePath = "{0}/{1}.jpg";
                string currentChapterName = chapter.Name.Replace(':', ' ').Replace('*', ' ').Replace('?', ' ').Replace('<', ' ').Replace('>', ' ').Replace('"', ' ').Replace('|', ' ').Replace('/', ' ').Replace('\\', ' ');

                //计算最宽的width值
                int maxWidth = 0, maxHeight = 0;
                // The canvas is as wide as the widest page and as tall as all pages together:
                // pages of 800x1200 and 760x1000 give an 800x2200 canvas. With no pages both
                // values stay 0, and creating a 0x0 Bitmap throws, which leads to the warning.
                foreach (Image item in images)
                {
                    maxWidth = item.Width > maxWidth ? item.Width : maxWidth;
                    maxHeight += item.Height;
                }
                // The long image is built before the folder is created, so a failure while
                // composing leaves no empty folder behind.
                bitmap = GetBitmap(images, maxWidth, maxHeight);
                string time = DateTime.Now.ToString("yyyyMMddHHmmss");
                System.IO.Directory.CreateDirectory(time);
                bitmap.Save(string.Format(filePath, time, currentChapterName), System.Drawing.Imaging.ImageFormat.Jpeg);
                MessageBox.Show(string.Format("成功！在目录【{0}】下保存一张长图【{1}.jpg】", time, currentChapterName),
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception)
            {
                MessageBox.Show("出现未知错误！保存失败...\n可能原因：合成的图片高度超过界限...", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// 翻页组件初始化
        /// </summary>
        private void MyTurnPageInitializeComponent()
        {
            this.picChapterShow = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.picChapterShow)).BeginInit();
            this.SuspendLayout();
            // 
            // picChapterShow
            // 
            this.picChapterShow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.picChapterShow.Location = new System.Drawing.Point(0, 0);
            this.picChapterShow.Name = "picChapterShow";
            this.picChapterShow.Size = new System.Drawing.Size(574, 691);
            this.picChapterShow.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picChapterShow.TabIndex = 1;
            this.picChapterShow.TabStop = false;
            // 
            // TurnPageChapterShowForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(574, 691);
            this.Controls.Add(this.picChapterShow);
            this.KeyPreview = true;
            this.Name = "ChapterShowForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ChapterShowForm";
            ((System.ComponentModel.ISupportInitialize)(this.picChapterShow)).EndInit();
            this.ResumeLayout(false);
            //事件
            this.Load += new System.EventHandler(TurnPageChapterShowForm_Load);
        }

        /// <summary>
        /// 卷轴初始化组件
        /// </summary>
        private void MyRollPageInitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pnlChapterShow = new System.Windows.Forms.Panel();
            this.cmsDownLoad = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.dtmsiSingle = new System.Windows.Forms.ToolStripMenuItem();
            this.dtmsiBatch = new System.Windows.Forms.ToolStripMenuItem();
            this.cmsDownLoad.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlChapterShow
            // 
            this.pnlChapterShow.AutoScroll = true;
            this.pnlChapterShow.ContextMenuStrip = this.cmsDownLoad;
            this.pnlChapterShow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlChapterShow.Location = new System.Drawing.Point(0, 0);
            this.pnlChapterShow.Name = "pnlChapterShow";
            this.pnlChapterShow.Size = new System.Drawing.Size(580, 800);
            this.pnlChapterShow.TabIndex = 0;
            // 
            // cmsDownLoad
            // 
            this.cmsDownLoad.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.dtmsiSingle,
            this.dtmsiBatch});
            this.cmsDownLoad.Name = "cmsDownLoad";
            this.cmsDownLoad.Size = new System.Drawing.Size(142, 48);
            // 
            // dtmsiSingle
            // 
            this.dtmsiSingle.Name = "dtmsiSingle";
            this.dtmsiSingle.Size = new System.Drawing.Size(180, 22);
            this.dtmsiSingle.Text = "单页保存(&D)";
            this.dtmsiSingle.Click += new System.EventHandler(this.dtmsiSingle_Click);
            // 
            // dtmsiBatch
            // 
            this.dtmsiBatch.Name = "dtmsiBatch";
            this.dtmsiBatch.Size = new System.Drawing.Size(141, 22);
            this.dtmsiBatch.Text = "合并保存(&H)";
            this.dtmsiBatch.Click += new System.EventHandler(this.dtmsiBatch_Click);
            // 
            // RollPageChapterShowForm
            // 
            this.ClientSize = new System.Drawing.Size(580, 800);
            this.Controls.Add(this.pnlChapterShow);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Name = "ChapterShowForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.cmsDownLoad.ResumeLayout(false);
            this.ResumeLayout(false);

            //事件
            this.Load += new System.EventHandler(this.RollPageChapterShowForm_Load);
        }



        /// <summary>
        /// 将图片纵向拼接成一张长图
        /// </summary>
        private Bitmap GetBitmap(List<Image> images, int width = 0, int height = 0)
        {
            // Running y position where the next image starts, so each image is drawn directly
            // below the one before it.
            int surplusH = 0;
            Bitmap bitmap = new Bitmap(width, height);

            Graphics graphics = Graphics.FromImage(bitmap);
            // The white fill is what shows at the sides of images narrower than the canvas.
            graphics.Clear(Color.White);

            foreach (Image temp in images)
            {
                // Centres each image horizontally: on an 800-wide canvas a 760-wide image is drawn
                // at x = 20.
                graphics.DrawImage(temp, (width - temp.Width) / 2, surplusH, temp.Width, temp.Height);
                surplusH += temp.Height;
            }
            graphics.Dispose();
            // The caller owns the returned bitmap and must dispose it, as dtmsiBatch_Click does in
            // its finally block.
            return bitmap;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
    }
    public static class DoubleBufferPanel
    {
        /// <summary>
        /// Panel.DoubleBuffered is protected, so this extension sets it through reflection, looking
        /// it up with NonPublic and Instance flags on the panel's runtime type.
        /// </summary>
        public static void DoubleBufferedPanel(this Panel pnl, bool flag)
        {
            Type type = pnl.GetType();
            System.Reflection.PropertyInfo propertyInfo = type.GetProperty("DoubleBuffered",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance);
            propertyInfo.SetValue(pnl, flag, null);
        }
    }
}
