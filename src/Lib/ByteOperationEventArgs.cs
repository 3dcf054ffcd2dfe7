/*
 * Carries a byte buffer and its file path in a cancellable event, so subscribers can replace the
 * buffer or set Cancel to stop the operation.
 */
using System.ComponentModel;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 缓冲区操作的事件数据，可被取消
    /// </summary>
    public class ByteOperationEventArgs : CancelEventArgs
    {
        public ByteOperationEventArgs(byte[] buffer, string path)
        {
            this.Buffer = buffer;
            this.Path = path;
        }

        /// <summary>
        /// 缓冲区（订阅者可替换）
        /// </summary>
        public byte[] Buffer { get; set; }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; private set; }
    }
}
