/*
 * Handles QQ Pinyin .skn skins. Such a file is a 276-byte header followed by an embedded
 * structured-storage document, with the document's length stored at offset 12. Extract copies the
 * trailing document to a temporary file and hands it to a shared StorageFileHandler. PackageFolder
 * does the reverse: the folder goes through StorageFileHandler into a temporary file, and the
 * header is then prepended. The inner handler's action and progress events are forwarded, so
 * listeners only see this handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace UniversalPackageBuilder.Lib.QPSkin
{
    /// <summary>
    /// Qpsd文件处理程序
    /// </summary>
    class QQPinYinSkinHandler : FileHandlerBase,IFileHandler
    {
        /// <summary>
        /// Compared with the first 8 bytes of a file read as a little-endian UInt64, and written
        /// the same way when packing.
        /// </summary>
        const ulong Qpsfc_File_Header = 0x0000000151505346;

        /// <summary>
        /// The single inner handler does the real structured-storage work for both directions.
        /// </summary>
        StorageFile.StorageFileHandler sfh;

        public QQPinYinSkinHandler()
        {
            sfh = new StorageFile.StorageFileHandler();
            
            sfh.ActionChanged += (s, e) =>
            {
                OnActionChanged(e.Param);
            };
            sfh.ProgressChanged += (s, e) =>
            {
                // CurrentIndex is copied from the inner handler before the event is raised, so
                // listeners read the inner count.
                this.CurrentIndex = sfh.CurrentIndex;
                OnProgressChanged(e.Param);
            };
        }

        /// <summary>
        /// IVerifiable members
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public HeaderVerifyResult VerifyFile(string path)
        {
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
            }
            catch (Exception)
            {
                // A file that cannot be opened is reported as Error, not as a header mismatch.
                return HeaderVerifyResult.Error;
            }

            using (BinaryReader br = reader)
            {
                // Files shorter than the 8-byte signature cannot be checked.
                if (br.BaseStream.Length < 8)
                    return HeaderVerifyResult.FileTooShort;

                ulong checkValue = br.ReadUInt64();
                br.Close();

                return checkValue == Qpsfc_File_Header ? HeaderVerifyResult.Verifyed : HeaderVerifyResult.HeaderMisMatch;
            }
        }

        /// <summary>
        /// ICanUnPack members
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="saveTo"></param>
        public void Extract(string filePath, string saveTo)
        {
            //处理文件偏移
            OnActionChanged("正在导出临时文件....");
            // A uniquely named file in the user's temp folder holds the extracted storage
            // document.
            string tempFile = System.Environment.ExpandEnvironmentVariables(@"%temp%\" + Guid.NewGuid().ToString() + ".tmp");


            //读取文件内容
            byte[] fileContent = File.ReadAllBytes(filePath);

            // The value at offset 12 is the length of the trailing storage document, not its
            // position. In a 10276-byte file with 10000 there, bytes 276 to 10275 are copied.
            int structStgOffset = BitConverter.ToInt32(fileContent, 12);
            byte[] stgContent = new byte[structStgOffset];

            Array.Copy(fileContent, fileContent.Length - structStgOffset, stgContent, 0, structStgOffset);

            File.WriteAllBytes(tempFile, stgContent);

            fileContent = null;
            stgContent = null;

            // The storage document is unpacked to saveTo, and the temp file is deleted afterwards.
            sfh.Extract(tempFile, saveTo);

            File.Delete(tempFile);
        }

        /// <summary>
        /// ICanPack members
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="saveTo"></param>
        public void PackageFolder(string sourceFolder, string saveTo)
        {
            #region 先将文件打包为临时结构化文档

            OnActionChanged("正在打包成临时文件....");

            string tempFile = System.Environment.ExpandEnvironmentVariables(@"%temp%\" + Guid.NewGuid().ToString() + ".tmp");

            // The inner handler writes the folder into the temp file as a storage document.
            sfh.PackageFolder(sourceFolder, tempFile);

            #endregion

            #region 采用自定义的文件格式，将临时的结构化文档打包到文件尾

            // The temp file's absence is the only failure signal checked here.
            if (!File.Exists(tempFile))
            {
                OnActionChanged("未能成功打包为临时文件，操作失败。");
                return;
            }
            else
            {
                OnActionChanged("正在进行二次打包....");                
            }

            byte[] stg_file_content = File.ReadAllBytes(tempFile);

            //计算skn文件头信息大小
            int headerLength = 276;

            byte[] fileContent = new byte[headerLength + stg_file_content.Length];
            //File Header I  (8) 文件头识别码1SIZE=8byte   0x0000000151505346
            BitConverter.GetBytes(Qpsfc_File_Header).CopyTo(fileContent, 0);
            //File Header II (4) 结构化文件的偏移数据
            Utility.WriteData(fileContent, stg_file_content.Length, 12);

            // The document is placed right after the header, so it occupies exactly the last N
            // bytes Extract expects. A 10000-byte document gives a 10276-byte file.
            Array.Copy(stg_file_content, 0, fileContent, headerLength, stg_file_content.Length);

            //写入文件
            File.WriteAllBytes(saveTo, fileContent);
            #endregion
        }

        /// <summary>
        /// IFileHandler members
        /// </summary>
        public string Name
        {
            get { return "QQ拼音皮肤（非结构化版）格式"; }
        }

        public string Description
        {
            get { return "用于处理QQ拼音皮肤（非结构化版）的文件生成和打包"; }
        }

        public bool SupportsPack
        {
            get { return true; }
        }

        public bool SupportsUnPack
        {
            get { return true; }
        }

        public string DefaultFileExt
        {
            get { return "skn"; }
        }

        public override string ToString()
        {
            return this.Name;
        }

        public System.Drawing.Image Icon
        {
            get { return Properties.Resources.qqpinyin; }
        }
    }
}
