/*
 * A details-view list that fills its parent and shows one row per file handler, with columns for
 * name, pack and unpack support, author, version and description. InitList builds the rows, and
 * Convert16pxTo20Px pads each handler's icon onto a 20x20 canvas before storing it in the small
 * image list under the handler's full type name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace UniversalPackageBuilder.Controls
{
    public class ProcessorList:ListView
    {
        public ProcessorList()
        {
            // Every row image must be 20x20, so icons are padded by Convert16pxTo20Px rather than
            // stretched.
            SmallImageList = new ImageList() { ImageSize = new Size(20, 20) };
            
            this.View = View.Details;
            this.FullRowSelect = true;

            this.Columns.AddRange(new ColumnHeader[]{                 
                new ColumnHeader(){ Text="名称", Width=200},
                new ColumnHeader(){Text="支持打包", Width=60}, 
                new ColumnHeader(){Text="支持解包", Width=60}, 
                new ColumnHeader(){Text="工具作者", Width=150},
                new ColumnHeader(){ Text="工具版本", Width =100},
                new ColumnHeader(){ Text="说明", Width=500} 
            });

            this.Dock = DockStyle.Fill;
        }

        public void InitList(List<Lib.IFileHandler> list)
        {
            // Rows are appended without clearing the existing items, so each call adds to what is
            // already listed.
            foreach (var i in list)
            {
                ListViewItem lvi = new ListViewItem(i.Name);
                lvi.SubItems.Add(i.SupportsPack ? "√ 是" : "× 否");
                lvi.SubItems.Add(i.SupportsUnPack ? "√ 是" : "× 否");
                lvi.SubItems.Add(i.Author);
                lvi.SubItems.Add(i.Version);
                lvi.SubItems.Add(i.Description);

                Image img = i.Icon;
                if (img != null)
                {
                    //转换图片为20像素大小
                    this.SmallImageList.Images.Add(i.GetType().FullName,Convert16pxTo20Px(img));
                    // The row finds its icon by the same key it was stored under, the handler's
                    // full type name. Handlers without an icon get no image.
                    lvi.ImageKey = i.GetType().FullName;
                }

                this.Items.Add(lvi);
            }
        }

        /// <summary>
        /// Draws the source at its own size at offset (2,2) on a blank 20x20 bitmap. A 16x16 icon
        /// gets a 2-pixel margin on every side (2 + 16 + 2 = 20), and anything wider or taller than
        /// 18 pixels is cut off at the right and bottom.
        /// </summary>
        private static Image Convert16pxTo20Px(Image img)
        {
            Bitmap grap20 = new Bitmap(20, 20);
            using (Graphics g = Graphics.FromImage(grap20))
            {
                g.DrawImage(img, new Point(2, 2));
            }
            return grap20;
        }
    }
}
