/*
 * Describes one entry in a QPSF package index: its name, data offset, size and owning handler. It
 * converts between that entry and its on-disk header, which is the name in Encoding.Default, a
 * zero byte, then a 4-byte offset. Read parses a header from a stream, FileHeaderBytes and
 * FileHeaderBytesCount rebuild one, and GetFileAbsolutePath maps the name into an extraction
 * folder.
 */
using System;
using System.IO;
using System.Text;

namespace UniversalPackageBuilder.Lib.QPSF
{
    /// <summary>
    /// 文件项头部信息
    /// </summary>
    /// <remarks>
    /// 将指向当前类的引用添加到属性中的这个主要原因是为了试图简化小包文件添加和删除操作——直接在类里修改，再调用<see cref="QpsfFile.BuildFileIndexInformation"/>方法
    /// 不过在计算时需要特别注意相对路径和绝对路径
    /// </remarks>
    internal class QpsfFileItemHeader
    {
        public String FileName { get; set; }
        public Int32 FileSize { get; set; }
        public IFileHandler Parent { get; set; }
        public Int32 FileDataOffset { get; set; }
        public String FullPath { get; set; }

        /// <summary>
        /// 获取当前文件的绝对路径
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        /// <remarks>用于保存文件时的路径计算</remarks>
        public String GetFileAbsolutePath(String folder)
        {
            // A null or empty folder means the current directory; resolving both paths removes any
            // .. segments before the containment check.
            String baseFolder = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            String fullPath = Path.GetFullPath(Path.Combine(baseFolder, FileName));
            // The prefix ends with a separator so that a sibling folder such as out2 does not
            // count as being inside out.
            String prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseFolder
                : baseFolder + Path.DirectorySeparatorChar;
            // Case is ignored. Example: folder out with FileName ..\a.txt resolves outside out\
            // and throws.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("文件路径不在目标文件夹内：" + FileName);
            }
            // The result is built from the folder as passed, not the resolved one, so it stays
            // relative when the folder was relative.
            return Path.Combine(folder, FileName);
        }
        public Byte[] FileHeaderBytes
        {
            get
            {
                // 根据文件名字数确定头部大小
                Byte[] headerBytes = new Byte[FileHeaderBytesCount];
                // 计算文件名字节
                Byte[] fileNameBytes = Encoding.Default.GetBytes(this.FileName);
                // The byte after the name stays zero from array creation and acts as the
                // terminator.
                System.Array.Copy(fileNameBytes, headerBytes, fileNameBytes.Length);
                // 在头部末尾的4个字节写入文件数据偏移
                Utility.WriteData(headerBytes, FileDataOffset, headerBytes.Length - 4);
                return headerBytes;
            }
        }
        /// <summary>
        /// 当前文件头的长度
        /// 文件头格式：文件名字节 + \0 + 文件数据偏移(Int32)
        /// </summary>
        public Int32 FileHeaderBytesCount
        {
            get
            {
                // 文件头的大小是 文件名字节数 + sizeof(int) + sizeof(byte) 4(sizeof int)+1(结尾的\0)
                return Encoding.Default.GetByteCount(this.FileName) + 4 + 1;
            }
        }

        /// <summary>
        /// 读取文件名，并留下当前指针到读取的文件的偏移数据中
        /// </summary>
        /// <param name="reader"></param>
        public void Read(BinaryReader reader)
        {
            // 计算文件长度
            Int32 nameLength = 0;
            // 格式：文件名字节 + \0 + 偏移(Int32)
            while (reader.BaseStream.Position < reader.BaseStream.Length -1 && reader.ReadByte() != 0 /* 获取文件名长度直到\0 */)
            {
                // Example: for the name ab the loop reads a, b and the zero byte, so nameLength is
                // 2 and seeking back 3 bytes lands on the first name byte.
                nameLength++;
            }
            // 以当前长度退回
            reader.BaseStream.Seek(-nameLength - 1 /* \0 */, SeekOrigin.Current);

            // 读取文件名
            Byte[] name = new Byte[nameLength];
            reader.Read(name, 0, name.Length);
            // Uses the same encoding as FileHeaderBytes so that names round-trip.
            this.FileName = Encoding.Default.GetString(name);

            reader.ReadByte() /* 略过\0 */;

            // Leaves the stream just past this header, where the next entry starts.
            this.FileDataOffset = reader.ReadInt32();
        }
    }
}
