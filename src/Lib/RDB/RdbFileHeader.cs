/*
 * Reads and writes the 36-byte RDB header. The header holds a 16-character ASCII signature, the
 * file count at byte 16, the index table offset at byte 20, and the index table size at byte 28;
 * bytes 24 to 27 are skipped on reading and left zero on writing. VerifyFileHeader checks only the
 * signature, and ReadFileHeader verifies it and then parses the numbers. HeaderBytes serializes
 * the current values, and FileDataOffset derives where file data begins.
 */
using System;
using System.Text;
using System.IO;

namespace UniversalPackageBuilder.Lib.RDB
{
    /// <summary>
    /// RDB文件头操作实现对象
    /// <para>QQ拼音的词库以及皮肤文件都是采用的一种开放式的RDB格式。</para>
    /// <para>正确识别RDB格式，需要同时检查“文件标识FileHeader”和“索引表标识”</para>
    /// </summary>
    public class RdbFileHeader
    {
        /// <summary>
        /// RDB文件的固定识别标识
        /// </summary>
        private string Header = "531E98204F8542F0";

        /// <summary>
        /// A new header places the index right after itself, at offset 36.
        /// </summary>
        public RdbFileHeader()
        {
            FileHeaderOffset = HeaderLength;
        }

        #region public property
        /// <summary>
        /// 当前文件表对象在整个RDB文件中的位置
        /// </summary>
        public int FileHeaderOffset{get;set;}

        /// <summary>
        /// 索引表的字节数组长度
        /// </summary>
        public int IndexHeaderSize{get;set;}
        
        /// <summary>
        /// 表内的文件数量
        /// </summary>
        public int FileCount { get; set; }

        /// <summary>
        /// 文件记录表后文件数据的偏移量
        /// </summary>
        public int FileDataOffset
        {
            // The index start plus its length. For example, 36 + 1000 = 1036.
            get { return this.IndexHeaderSize + this.FileHeaderOffset; }
        }

        public int HeaderLength
        {
            get
            {
                // 16 signature characters plus 20 bytes of numeric fields gives 36.
                return Header.Length +20; 
            }
        }

        public byte[] HeaderBytes
        {
            get
            {
                // Unwritten bytes, including 24 to 27 and 32 to 35, stay zero.
                byte[] bytes = new byte[HeaderLength];
                byte[] headerBytes = Encoding.ASCII.GetBytes(Header);
                Array.Copy(headerBytes,bytes,headerBytes.Length);

                Utility.WriteData(bytes,	FileCount		,  16 ) ;				//文件数量											( 4 Bytes)
                Utility.WriteData(bytes,	this.FileHeaderOffset   ,  20 ) ;				//第一个索引数据块的偏移( 4 Bytes)
                Utility.WriteData(bytes, IndexHeaderSize, 28);

                return bytes;
            }
        }
        #endregion


        #region static method
        /// <summary>
        /// 操作描述:检查文件是否符合RDB文件格式特点。
        /// <para>必须先使用Open方法将文件打开并加载。</para>
        /// <para>File size is less than required 16 Bytes size at least.</para>
        /// </summary>
        /// <returns></returns>
        public static HeaderVerifyResult VerifyFileHeader(BinaryReader reader)
        {
            // Reads from the reader's current position, so the check only means something when the
            // stream is at offset 0.
            byte[] readbuffer = new byte[16];
            int len = reader.Read(readbuffer, 0, readbuffer.Length);
            if (len != 16)
            {
                return HeaderVerifyResult.FileTooShort;
            }
            string s = Encoding.ASCII.GetString(readbuffer);
            // Compares with the literal rather than the Header field, which ReadFileHeader
            // overwrites.
            if (s != ("531E98204F8542F0"))
            {
                return HeaderVerifyResult.HeaderMisMatch;
            }

            return HeaderVerifyResult.Verifyed;
        }
        #endregion

        #region Readonly member
        /// <summary>
        /// 读取文件头对象
        /// </summary>
        public bool ReadFileHeader(BinaryReader reader)
        {
            //文件头校验
            if (VerifyFileHeader(reader) == HeaderVerifyResult.Verifyed)
            {
                // Rewinds after verification so the fields are parsed from the fixed offsets at
                // the start of the file.
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                byte[] readbuffer = new byte[16];
                reader.Read(readbuffer, 0, readbuffer.Length);
                this.Header = Encoding.ASCII.GetString(readbuffer);
                //返回索引数量                
                this.FileCount = reader.ReadInt32();
                this.FileHeaderOffset = reader.ReadInt32();

                // Skips bytes 24 to 27, so IndexHeaderSize comes from byte 28. The stream is left
                // at offset 32.
                reader.BaseStream.Seek(4, SeekOrigin.Current);
                this.IndexHeaderSize = reader.ReadInt32();

                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
