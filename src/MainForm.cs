/*
 * Builds the main window, which lists the file handlers and lets the user unpack a file into a
 * folder or pack a folder into a file with the selected one. The constructor routes each handler's
 * action and progress events to the status bar and enables the buttons according to what the
 * selected handler supports. Each button runs a dialog sequence and passes the chosen paths to the
 * handler; a cancelled dialog ends the operation silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using FSLib.Windows.Forms;
using UniversalPackageBuilder.Controls;
using UniversalPackageBuilder.Lib;

namespace UniversalPackageBuilder
{
    /// <summary>
    /// 主窗口
    /// </summary>
    internal class MainForm : Form
    {
        #region Fields

        /// <summary>
        /// Order matters: SelectedHandler indexes this list by the list view's selected row, which
        /// relies on InitList producing rows in this same order.
        /// </summary>
        private List<IFileHandler> handlers = new List<IFileHandler>();
        private ProcessorList processorList = new ProcessorList();
        private Button btnUnPack = new Button() { Text = "解包", Enabled = false };
        private Button btnPack = new Button() { Text = "打包", Enabled = false };
        private ToolStripStatusLabel lblStatus = new ToolStripStatusLabel() { Text = "就绪" };
        private StatusStrip statusBar = new StatusStrip();

        #endregion Fields

        #region Constructor

        public MainForm()
        {
            this.Text = "通用打包工具";
            this.Size = new System.Drawing.Size(900, 400);
            this.StartPosition = FormStartPosition.CenterScreen;

            this.handlers.Add(new Lib.QPSF.Qpsf());
            this.handlers.Add(new Lib.QPSkin.QQPinYinSkinHandler());
            this.handlers.Add(new Lib.StorageFile.StorageFileHandler());
            foreach (IFileHandler handler in this.handlers)
            {
                handler.ActionChanged += (s, e) => this.ShowStatus(e.Param);
                // Shows the position before the text, e.g. CurrentIndex 3, FileCount 10 and text
                // "a.bin" give "3/10 a.bin".
                handler.ProgressChanged += (s, e) =>
                {
                    IFileHandler h = (IFileHandler)s;
                    this.ShowStatus(string.Format("{0}/{1} {2}", h.CurrentIndex, h.FileCount, e.Param));
                };
            }

            this.processorList.InitList(this.handlers);
            // Single selection keeps SelectedIndices to at most one entry, which is the one
            // SelectedHandler reads.
            this.processorList.MultiSelect = false;
            this.processorList.SelectedIndexChanged += (s, e) =>
            {
                IFileHandler handler = this.SelectedHandler;
                // With no selection both buttons are disabled, so the click handlers never receive
                // a null handler.
                this.btnUnPack.Enabled = handler != null && handler.SupportsUnPack;
                this.btnPack.Enabled = handler != null && handler.SupportsPack;
            };

            this.btnUnPack.Click += (s, e) => this.UnPack(this.SelectedHandler);
            this.btnPack.Click += (s, e) => this.Pack(this.SelectedHandler);

            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 32, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { this.btnPack, this.btnUnPack });
            this.statusBar.Items.Add(this.lblStatus);

            this.Controls.Add(this.processorList);
            this.Controls.Add(buttons);
            this.Controls.Add(this.statusBar);
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// 当前选中的处理程序
        /// </summary>
        private IFileHandler SelectedHandler
        {
            get { return this.processorList.SelectedIndices.Count == 0 ? null : this.handlers[this.processorList.SelectedIndices[0]]; }
        }

        private void ShowStatus(string text)
        {
            this.lblStatus.Text = text;
            // Refresh repaints immediately, so status text stays visible while a long extract or
            // pack runs synchronously on the UI thread.
            this.statusBar.Refresh();
        }

        private static string GetFilter(IFileHandler handler)
        {
            // Puts the handler's own extension first when it has one, e.g. Name "Foo" and
            // extension "bar" give "Foo|*.bar|" followed by the all-files entry; otherwise only
            // the all-files entry remains.
            return (string.IsNullOrEmpty(handler.DefaultFileExt) ? "" : string.Format("{0}|*.{1}|", handler.Name, handler.DefaultFileExt)) + "所有文件|*.*";
        }

        /// <summary>
        /// 解包：选择文件，校验文件头，选择目标文件夹后解包
        /// </summary>
        private void UnPack(IFileHandler handler)
        {
            using (OpenFileDialog ofd = new OpenFileDialog() { Filter = GetFilter(handler) })
            using (FolderBrowserDialog fbd = new FolderBrowserDialog() { Description = "请选择解包到的文件夹" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK)
                    return;

                // The header is checked before the destination folder is requested, so an invalid
                // file is reported without asking for a folder.
                HeaderVerifyResult result = handler.VerifyFile(ofd.FileName);
                if (result != HeaderVerifyResult.Verifyed)
                {
                    FunctionalForm.Infomation("文件格式不正确，无法解包：" + result);
                    return;
                }

                if (fbd.ShowDialog(this) != DialogResult.OK)
                    return;

                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(fbd.SelectedPath);
                handler.FilePath = ofd.FileName;
                handler.Extract(ofd.FileName, fbd.SelectedPath);
            }
            // Reached only when every dialog was confirmed and extraction returned without
            // throwing.
            FunctionalForm.Infomation("解包完成。");
        }

        /// <summary>
        /// 打包：选择源文件夹和目标文件后打包
        /// </summary>
        private void Pack(IFileHandler handler)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog() { Description = "请选择要打包的文件夹" })
            using (SaveFileDialog sfd = new SaveFileDialog() { Filter = GetFilter(handler), DefaultExt = handler.DefaultFileExt })
            {
                // Short-circuit: the save dialog appears only after a source folder was chosen.
                if (fbd.ShowDialog(this) != DialogResult.OK || sfd.ShowDialog(this) != DialogResult.OK)
                    return;

                handler.PackageFolder(fbd.SelectedPath, sfd.FileName);
            }
            FunctionalForm.Infomation("打包完成。");
        }

        #endregion Methods
    }
}
