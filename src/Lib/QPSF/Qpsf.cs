/*
 * Unpacks QQ Player QPSF skins, whose header is read through the aliased RdbFileHeader. Extract
 * runs ExtractHeader, ExtractIndex, CalculateFileSize and ExtractFile in that order, and each step
 * relies on fields the one before it set: FileHeader, FileHeaderAddress, IndexList and FileLength.
 * Each entry's size is not read from the file. It is derived from the gap between consecutive data
 * offsets, and the last entry runs to the end of the file. Extraction also writes a "$REC$.SORT"
 * file listing entry names in index order. PackageFolder uses that file to rebuild the header, the
 * index and the data in the same order. Progress goes out through CurrentIndex, FileCount and the
 * base class's action and progress events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using QpsfFileHeader = UniversalPackageBuilder.Lib.RDB.RdbFileHeader;

namespace UniversalPackageBuilder.Lib.QPSF
{
    /// <summary>
    /// QPSF格式的皮肤文件，来自QQ影音
    /// </summary>
    class Qpsf:FileHandlerBase,IFileHandler
    {
        /// <summary>
        /// Absolute position of the index table, copied from the header's FileHeaderOffset.
        /// </summary>
        public int FileHeaderAddress { get; set; }


        /// <summary>
        /// Byte length of the index table, copied from the header's IndexHeaderSize.
        /// </summary>
        public int FileDataAddressOffset { get; set; }

        /// <summary>
        /// 索引列表
        /// </summary>
        public List<QpsfFileItemHeader> IndexList { get; private set; }


        public QpsfFileHeader FileHeader { get; set; }

        /// <summary>
        /// 自动取得的文件数据区的偏移量
        /// </summary>
        public int FileDataAddress
        {
            // Index start plus index length. For example, a 36-byte header followed by a 1000-byte
            // index puts the data at 36 + 1000 = 1036.
            get { return this.FileDataAddressOffset + this.FileHeaderAddress; }
        }

        /// <summary>
        /// IVerifiable members
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public HeaderVerifyResult VerifyFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Only the first 16 bytes are checked, against the fixed ASCII signature.
                    HeaderVerifyResult result= QpsfFileHeader.VerifyFileHeader(br);

                    br.Close();
                    fs.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// ICanUnPack members
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="saveTo"></param>
        public void Extract(string filePath, string saveTo)
        {
            OnActionChanged("正在读取文件头");

            // Counters and the index are reset so progress from an earlier run on this instance
            // does not carry over.
            FileCount = 0;
            CurrentIndex = 0;
            IndexList = null;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Kept because CalculateFileSize sizes the last entry from the total file length.
                this.FileLength = fs.Length;
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // A header that fails verification ends the run after an action message,
                    // without throwing.
                    if (!this.ExtractHeader(br))
                    {
                        OnActionChanged("文件头读取失败");                        
                        return;
                    }
                    OnActionChanged("读取文件索引");
                    this.ExtractIndex(br);

                    OnActionChanged("正在计算文件数据");
                    this.CalculateFileSize();

                    OnActionChanged("正在导出文件");
                    this.ExtractFile(br, saveTo);
                }
            }
        }

        /// <summary>
        /// 读取索引表的方法
        /// <para>QPSF包含2个分块。1个是文件头，1个是索引信息</para>
        /// <para>此方法会自动读取文件头及其之后的索引信息</para>
        /// </summary>
        /// <returns></returns>
        public bool ExtractIndex(BinaryReader reader)
        {
            // Requires ExtractHeader to have run: the start position and the stop position
            // (FileHeader.FileDataOffset) both come from the parsed header.
            reader.BaseStream.Seek(this.FileHeaderAddress, SeekOrigin.Begin);

            IndexList = new List<QpsfFileItemHeader>();

            // Reads entries back to back until the stream reaches the data area or the end of the
            // stream.
            while (reader.PeekChar() != -1 && reader.BaseStream.Position < this.FileHeader.FileDataOffset)
            {
                QpsfFileItemHeader qpsfIndex = new QpsfFileItemHeader();
                qpsfIndex.Read(reader);

                IndexList.Add(qpsfIndex);


                CurrentIndex++;
                OnProgressChanged(qpsfIndex.FileName);
            }

            // Replaces the count taken from the header with the number of entries actually read.
            FileCount = IndexList.Count;

            return true;
        }

        /// <summary>
        ///  计算所有文件的文件大小
        /// </summary>
        public bool CalculateFileSize()
        {
            //文件数如果大于1。说明如果文件是合并的文件，则需要单独计算文件大小信息。否则可能出现最后一个文件尾部数据丢失的危险
            if (IndexList.Count > 1)
            {
                //逐个文件计算文件头
                for (int i = 1; i < IndexList.Count; i++)
                {
                    // Each size is the next entry's offset minus this one's. Offsets 1036, 1500
                    // and 2000 give sizes 464 and 500, which assumes the index lists entries in
                    // ascending offset order.
                    IndexList[i - 1].FileSize = this.IndexList[i].FileDataOffset - this.IndexList[i - 1].FileDataOffset;
                }
                // The last entry takes the rest of the file. With a 2600-byte file, the entry at
                // 2000 gets 600 bytes.
                IndexList[IndexList.Count - 1].FileSize = (int)this.FileLength - IndexList[this.IndexList.Count - 1].FileDataOffset;
            }
            else
            {
                //文件数只有一个，直接赋值剩余的文件长度
                this.IndexList[0].FileSize = (int)this.FileLength - this.IndexList[0].FileDataOffset;
            }

            return true;
        }


        /// <summary>
        /// 读取数据数据
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="savePath"></param>
        public void ExtractFile(BinaryReader reader, string savePath)
        {
            //定位到文件数据区的开始
            reader.BaseStream.Seek(this.FileHeader.FileDataOffset, SeekOrigin.Begin);

            // Collects names in index order for the sort record file, which PackageFolder needs in
            // order to restore the same entry order.
            StringBuilder sb = new StringBuilder();
            //逐个文件读取数据区域，保存至文件
            for (int i = 0; i < IndexList.Count; i++)
            {
                sb.AppendLine(IndexList[i].FileName);

                this.CurrentIndex = i + 1;

                OnProgressChanged(IndexList[i].FileName);

                // Reads sequentially from the start of the data area with no seek per entry. This
                // matches the offsets only because the sizes were derived from consecutive
                // offsets.
                byte[] data = new byte[IndexList[i].FileSize];
                reader.Read(data, 0, data.Length);

                // The entry's relative name is resolved under savePath, and its directory is
                // created first so nested names work.
                string saveTo = IndexList[i].GetFileAbsolutePath(savePath);

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(saveTo));

                    File.WriteAllBytes(saveTo, data);
                }
                catch (Exception)
                {
                    // On the first write failure, a warning box is shown and extraction stops.
                    // Files already written stay on disk, and the sort record file is not written.
                    MessageBox.Show("文件保存失败,请确认你对目标文件夹具有访问权限!", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            //将Sort记录文件写入目录下（为了能正确打包）
            File.WriteAllText(GetSortRecordFilePath(savePath), sb.ToString(),Encoding.Unicode);
        }
        /// <summary>
        /// 读取文件头，并且自动计算表头和数据区的偏移量
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public bool ExtractHeader(BinaryReader reader)
        {
            // ReadFileHeader verifies the signature and then parses the count and offsets. On a
            // mismatch the instance keeps its previous header.
            QpsfFileHeader fhc = new QpsfFileHeader();
            if (fhc.ReadFileHeader(reader))
            {
                this.FileHeader = fhc;
                this.FileHeaderAddress = fhc.FileHeaderOffset;
                this.FileDataAddressOffset = fhc.IndexHeaderSize;
                // This is provisional, since ExtractIndex later sets FileCount to the number of
                // entries actually parsed.
                this.FileCount = fhc.FileCount;

                // An empty progress event lets listeners pick up the new FileCount before any
                // entry is reported.
                OnProgressChanged("");
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// ICanPack members
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="saveTo"></param>
        public void PackageFolder(string sourceFolder, string saveTo)
        {
            this.FileCount = 0;
            this.CurrentIndex = 0;
            this.IndexList = null;

            OnProgressChanged("");
            OnActionChanged("扫描文件列表");

            // Collects every file below sourceFolder, including the sort record file.
            List<string> files = SearchFileList(sourceFolder, null);

            this.FileCount = files.Count;


            OnActionChanged("正在扫描文件信息");

            // Builds IndexList from the scan with names relative to sourceFolder. The sort record
            // file itself is left out.
            SearchIndexInfo(files, sourceFolder);

            //检查记录文件
            string recordPath = GetSortRecordFilePath(sourceFolder);     
 
            // Without the sort record file written by ExtractFile, the original entry order cannot
            // be rebuilt, so packing stops.
            if (!File.Exists(recordPath))
            {
                FSLib.Windows.Forms.FunctionalForm.Infomation("警告：找不到记录文件顺序的记录文件，无法重新打包。");
                return;
            }

            string[] sortArray = File.ReadAllLines(recordPath,Encoding.Unicode);
            List<QpsfFileItemHeader> tempList = new List<QpsfFileItemHeader>();
            QpsfFileItemHeader tempObj;
            for (int i = 0; i < sortArray.Length; i++)
            {
                if (string.IsNullOrEmpty(sortArray[i]))
                {
                    continue;
                }

                // Names are matched case-insensitively, and each match is removed from IndexList.
                // A name listed twice in the sort file is therefore not found the second time, and
                // packing stops with the missing-file warning.
                tempObj = IndexList.Find(s => string.Compare(s.FileName, sortArray[i], true) == 0);
                //校验
                if (tempObj == null)
                {
                    FSLib.Windows.Forms.FunctionalForm.Infomation("警告：文件列表出现缺失，无法重新打包。");
                    return;
                }
                else
                {
                    IndexList.Remove(tempObj);
                    tempList.Add(tempObj);
                }
            }
            // Only files named in the sort record survive; any other scanned file is left out of
            // the package.
            this.IndexList = tempList;


            OnActionChanged("正在创建文件索引分布");

            // The index size is the sum of every entry's serialized header length.
            int qpsfFileHeaderIndexLength = IndexList.Sum(s => s.FileHeaderBytesCount);

            // A new header starts with FileHeaderOffset set to its own 36-byte length, so the
            // index follows it directly.
            this.FileHeader = new QpsfFileHeader();
            this.FileHeader.FileCount = this.FileCount;

            this.FileHeader.IndexHeaderSize = qpsfFileHeaderIndexLength;

            OnActionChanged("正在计算数据偏移");
            // The first entry's data begins right after the index (36 + index size).
            this.IndexList[0].FileDataOffset = FileHeader.FileDataOffset;
            for (int i = 1; i < IndexList.Count; i++)
            {
                // Offsets accumulate previous sizes. Sizes 464 and 500 starting at 1036 give
                // offsets 1036, 1500 and 2000.
                IndexList[i].FileDataOffset = IndexList[i - 1].FileDataOffset + this.IndexList[i - 1].FileSize;
            }

            OnActionChanged("创建皮肤文件");
            using (FileStream fs = new FileStream(saveTo, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    //写入文件头
                    byte[] headerBytes = FileHeader.HeaderBytes;
                    // Write order must be header, then index, then data. The offsets computed
                    // above assume exactly this layout.
                    bw.Write(headerBytes,0,headerBytes.Length);

                    OnActionChanged("写入索引表");
                    for (int i = 0; i < IndexList.Count; i++)
                    {
                        headerBytes = IndexList[i].FileHeaderBytes;
                        bw.Write(headerBytes, 0, headerBytes.Length);
                    }

                    OnActionChanged("写入文件内容");
                    //写入文件内容
                    for (int i = 0; i < IndexList.Count; i++)
                    {
                        CurrentIndex = i + 1;
                        OnProgressChanged(IndexList[i].FileName);

                        // Data is written in the same order as the index, so each file's bytes
                        // land at the offset recorded for it.
                        byte[] buffer = File.ReadAllBytes(IndexList[i].FullPath);
                        bw.Write(buffer, 0, buffer.Length);
                    }
                }
            }
        }

        private void SearchIndexInfo(List<string> filelist, string rootFolder)
        {
            IndexList = new List<QpsfFileItemHeader>();

            for (int i = 0; i < filelist.Count; i++)
            {
                FileInfo fi = new FileInfo(filelist[i]);
                
                QpsfFileItemHeader qpsfIndex = new QpsfFileItemHeader();
                // The relative name is the path with the root prefix and surrounding backslashes
                // removed. For example, "C:\skin\img\a.png" under "C:\skin" becomes "img\a.png".
                qpsfIndex.FileName = filelist[i].Remove(0,rootFolder.Length).Trim(new char[]{'\\'});
                qpsfIndex.FileSize = (int)fi.Length;

                qpsfIndex.FullPath = filelist[i];

                // The case-insensitive comparison excludes the sort record only where it sits
                // directly in the root folder.
                if (string.Compare("$REC$.SORT",qpsfIndex.FileName,true)!=0)
                {
                    IndexList.Add(qpsfIndex);
                }
            }
        }

        private static string GetSortRecordFilePath(string saveTo)
        {
            return Path.Combine(saveTo, "$REC$.SORT");
        }

        private List<string> SearchFileList(string folder, List<string> list)
        {
            if (list == null)
                list = new List<string>();

            // Depth-first walk that lists a folder's files before its subfolders, all gathered
            // into one shared list. The order has no effect on the output because the sort record
            // decides it.
            string[] files = Directory.GetFiles(folder);
            Array.ForEach(files, s => list.Add(s));

            string[] dirs = Directory.GetDirectories(folder);
            Array.ForEach(dirs, s => SearchFileList(s, list));

            return list;
        }
        #region IFileExtractPackage Members

        public string Name
        {
            get { return "QQ影音皮肤格式"; }
        }

        public string Description
        {
            get { return "提供对QQ影音皮肤的解包操作。但是由于其文件格式的特殊性，无法重新打包（打包后文件会提示错误）"; }
        }

        /// <summary>
        /// Packing is reported as unsupported even though PackageFolder is implemented; the
        /// Description text says repacked files produce an error.
        /// </summary>
        public bool SupportsPack
        {
            get { return false; }
        }

        public bool SupportsUnPack
        {
            get { return true; }
        }

        public string DefaultFileExt
        {
            get { return "qpsf"; }
        }

        #endregion

        public override string ToString()
        {
            return this.Name;
        }

        public System.Drawing.Image Icon
        {
            get { return Properties.Resources.qqplayer; }
        }
    }
}
