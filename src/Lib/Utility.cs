/*
 * Copies an Int32's four bytes into an existing buffer; CopyTo throws unless offset plus four fits
 * within it.
 */
using System;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 字节操作的辅助方法
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// 在缓冲区的指定偏移处写入 Int32（低位在前）
        /// </summary>
        public static void WriteData(byte[] buffer, int value, int offset)
        {
            BitConverter.GetBytes(value).CopyTo(buffer, offset);
        }
    }
}
