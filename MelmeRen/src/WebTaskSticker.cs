using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelmeRen
{
    /// <summary>
    /// A clickable area laid over the web task page: a picture, or a transparent panel when it
    /// has no image. A click marks the sticker as clicked, so the dialog lets the navigation
    /// through, and loads its href in the browser. Scrollable stickers follow the page when it
    /// scrolls.
    /// </summary>
    public class WebTaskSticker
    {
        private Control sticker;
        private Point position; // form coordinates on an unscrolled page
        private string href;
        private bool scrollable;
        private bool stickerClicked;
        private UniversalBrowser browser;

        public WebTaskSticker(Point position, int width, int height, Image image, string href, bool scrollable, UniversalBrowser browser)
        {
            if (image != null)
            {
                PictureBox pictureBox = new PictureBox();
                pictureBox.Image = image;
                pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
                sticker = pictureBox;
            }
            else
            {
                sticker = new TransparentPanel();
            }
            sticker.Size = new Size(width, height);
            sticker.Location = position;
            sticker.Cursor = Cursors.Hand;
            sticker.Click += new EventHandler(sticker_Click);

            this.position = position;
            this.href = href;
            this.scrollable = scrollable;
            this.browser = browser;
        }

        public bool StickerClicked
        {
            get { return stickerClicked; }
            set { stickerClicked = value; }
        }

        public bool Scrollable
        {
            get { return scrollable; }
        }

        /// <summary>
        /// Shows the sticker over the page at its place on the unscrolled page.
        /// </summary>
        public void addSticker(WebTaskMediaDialog form)
        {
            sticker.Location = position;
            form.Controls.Add(sticker);
            sticker.BringToFront();
        }

        public void removeSticker(WebTaskMediaDialog form)
        {
            form.Controls.Remove(sticker);
        }

        public void moveStickerFor(WebTaskMediaDialog form, int dx, int dy)
        {
            sticker.Location = new Point(sticker.Location.X + dx, sticker.Location.Y + dy);
        }

        private void sticker_Click(object sender, EventArgs e)
        {
            stickerClicked = true;
            browser.Load(href);
        }
    }
}
