/*
 * Holds the shared state and events of a file handler: file path, length, count and current index,
 * plus author and version read from the assembly metadata of the concrete subclass. Derived
 * handlers report action and progress text through the On methods. They raise the cancellable
 * buffer and file events through Raise, which returns whether any subscriber set Cancel so the
 * caller can skip the step.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 文件处理程序的基类，提供 <see cref="IFileHandler"/> 中通用的属性和事件
    /// </summary>
    public abstract class FileHandlerBase
    {
        #region 属性

        /// <summary>
        /// 源文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 文件的长度
        /// </summary>
        public long FileLength { get; set; }

        /// <summary>
        /// 文件的名称
        /// </summary>
        public string FileName
        {
            // Derived from FilePath on every read, so it follows any later change to that
            // property.
            get { return Path.GetFileName(this.FilePath); }
        }

        /// <summary>
        /// 文件的总数
        /// </summary>
        public int FileCount { get; protected set; }

        /// <summary>
        /// 当前处理索引
        /// </summary>
        public int CurrentIndex { get; protected set; }

        /// <summary>
        /// 作者
        /// </summary>
        public string Author
        {
            get
            {
                // GetType() resolves to the concrete handler, so the company attribute comes from
                // the subclass's assembly whenever that differs from this library's.
                return ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(this.GetType().Assembly, typeof(AssemblyCompanyAttribute))).Company;
            }
        }

        /// <summary>
        /// 版本
        /// </summary>
        public string Version
        {
            get { return this.GetType().Assembly.GetName().Version.ToString(); }
        }

        #endregion 属性

        #region 事件

        public event EventHandler<StringParaEventArgs> ActionChanged;
        public event EventHandler<StringParaEventArgs> ProgressChanged;
        public event EventHandler<ByteOperationEventArgs> BeforeBufferWriteToFile;
        public event EventHandler<ByteOperationEventArgs> BufferLoadedFromFile;
        public event EventHandler<FileOperationEventArgs> FileWrited;
        public event EventHandler<FileOperationEventArgs> FileReaded;

        protected void OnActionChanged(string action)
        {
            if (ActionChanged != null)
                ActionChanged(this, new StringParaEventArgs(action));
        }

        protected void OnProgressChanged(string progress)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new StringParaEventArgs(progress));
        }

        /// <summary>
        /// 触发 BeforeBufferWriteToFile 事件
        /// </summary>
        /// <returns>是否被取消</returns>
        protected bool OnBeforeBufferWriteToFile(ByteOperationEventArgs e)
        {
            return Raise(BeforeBufferWriteToFile, e);
        }

        /// <summary>
        /// 触发 BufferLoadedFromFile 事件
        /// </summary>
        /// <returns>是否被取消</returns>
        protected bool OnBufferLoadedFromFile(ByteOperationEventArgs e)
        {
            return Raise(BufferLoadedFromFile, e);
        }

        /// <summary>
        /// 触发 FileReaded 事件
        /// </summary>
        /// <returns>是否被取消</returns>
        protected bool OnFileReaded(FileOperationEventArgs e)
        {
            return Raise(FileReaded, e);
        }

        /// <summary>
        /// Unlike the other cancellable raisers, the Cancel result is ignored here, so subscribers
        /// cannot stop anything through this event.
        /// </summary>
        protected void OnFileWrited(FileOperationEventArgs e)
        {
            Raise(FileWrited, e);
        }

        /// <summary>
        /// Invokes every subscriber with the same args object, so a later subscriber sees Cancel or
        /// Buffer changes made by an earlier one; returns e.Cancel, which stays false when nobody
        /// subscribed.
        /// </summary>
        private bool Raise<T>(EventHandler<T> handler, T e) where T : CancelEventArgs
        {
            if (handler != null)
                handler(this, e);
            return e.Cancel;
        }

        #endregion 事件
    }
}
