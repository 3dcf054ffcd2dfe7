// FSLib 库的替身（stand-in）：以无边框窗体显示图片（Mono 下没有分层窗口）。
using System.Drawing;
using System.Windows.Forms;

namespace FSLib.Windows.Forms
{
    /// <summary>
    /// 以图片为外形的窗体
    /// </summary>
    public class PerPixelAlphaForm : Form
    {
        private Bitmap formBitmap;

        public PerPixelAlphaForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
        }

        /// <summary>
        /// 是否允许拖动窗体
        /// </summary>
        public bool EnableDrag { get; set; }

        /// <summary>
        /// 窗体显示的图片，设置后窗体大小与图片相同
        /// </summary>
        public Bitmap FormBitmap
        {
            get { return this.formBitmap; }
            set
            {
                this.formBitmap = value;
                this.BackgroundImage = value;
                this.ClientSize = value.Size;
            }
        }
    }
}
