/*
 * Cancellable event data carrying only a file path, raised around file reads and writes so
 * subscribers can veto the step.
 */
using System.ComponentModel;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 文件操作的事件数据，可被取消
    /// </summary>
    public class FileOperationEventArgs : CancelEventArgs
    {
        public FileOperationEventArgs(string path)
        {
            this.Path = path;
        }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; private set; }
    }
}
