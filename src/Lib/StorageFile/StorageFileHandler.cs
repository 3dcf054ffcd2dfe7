/*
 * Unpacks structured-storage (compound) documents into folders and packs folders back, through
 * FSLib's Storage wrapper. On extraction, sub-storages become directories and streams become
 * files. Element names first go through an optional name table read from a "NameTableStorage|||"
 * sub-storage, and are then cleaned for the file system. Every changed name is recorded per folder
 * in "_file_rename_map_", which packing reads to restore the original names. Base-class hooks run
 * around each write and read, and each one's return value decides whether the default write or
 * stream creation still happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using FSLib.IOHelper.Storage;

namespace UniversalPackageBuilder.Lib.StorageFile
{
    /// <summary>
    /// 微软结构化文档操作类
    /// </summary>
    class StorageFileHandler:FileHandlerBase,IFileHandler
    {
        #region execute
        /// <summary>
        /// Characters Windows rejects in file names, used both to detect and to strip bad element
        /// names.
        /// </summary>
        private char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
        /// <summary>
        /// Maps a lowercased stored name to its replacement name. It is cleared only when Extract
        /// starts, so entries loaded at one storage level also apply to deeper levels.
        /// </summary>
        private Dictionary<string, string> nameTableStorage = new Dictionary<string, string>();

        /// <summary>
        /// IVerify members
        /// </summary>
        public HeaderVerifyResult VerifyFile(string path)
        {
            try
            {
                // Any exception while probing is reported as Error.
                return FSLib.IOHelper.Storage.StorageFile.IsStorageFile(path) ? HeaderVerifyResult.Verifyed : HeaderVerifyResult.HeaderMisMatch;
            }
            catch(Exception)
            {
                return HeaderVerifyResult.Error;
            }
        }


        /// <summary>
        /// Extract
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="saveTo"></param>
        public void Extract(string filePath, string saveTo)
        {
            OnActionChanged("正在提取文件");
            InitNameTableStorage();

            //开始解包
            using (FSLib.IOHelper.Storage.Storage stg = FSLib.IOHelper.Storage.StorageFile.OpenStorageFile(filePath))
            {
                if (stg == null)
                {
                    OnActionChanged("错误：无法打开文件！");                    
                }
                else
                {
                    try
                    {
                        ExtractStorage(saveTo, stg);
                    }
                    catch (Exception ee)
                    {
                        OnActionChanged("错误：" + ee.Message);
                        // The error is shown as an action message and then rethrown to the caller.
                        throw;
                    }
                }
            }
        }

        private void ExtractStorage(string path, Storage stg)
        {
            if (stg == null)
                return;

            IList<FSLib.IOHelper.Storage.StgElementInfo> list = stg.GetChildElementsInfo();

            // Every storage becomes a directory, even an empty one.
            Directory.CreateDirectory(path);
            // Rename records are kept per level and written into that level's directory.
            Dictionary<string, string> renameMap = new Dictionary<string, string>();

            // The name table must be loaded before any child is named so the mapping applies to
            // siblings. The name-table storage itself is in the list and is extracted like any
            // other storage, with its '|' characters stripped.
            LoadNameTableStorage(stg, list);

            string correctedName;
            foreach (FSLib.IOHelper.Storage.StgElementInfo item in list)
            {
                correctedName = CorrectFileSystemName(renameMap, item.Name);

                if (item.StgType == FSLib.IOHelper.Storage.StgElementType.Stroage)
                {
                    using (FSLib.IOHelper.Storage.Storage childStg = stg.OpenStorage(item.Name))
                    {
                        ExtractStorage(Path.Combine(path,correctedName), childStg);

                        childStg.Dispose();
                    }                    
                }
                else if (item.StgType == FSLib.IOHelper.Storage.StgElementType.Stream)
                {
                    CurrentIndex++;
                    OnProgressChanged(item.Name);

                    // Buffer size comes from the element's reported size, and the stream is read
                    // with a single Read call.
                    var buffer = new byte[(int)item.Size];

                    //真正单线读取数据
                    var stream = stg.OpenStream(item.Name);
                    stream.Read(buffer, 0, buffer.Length);
                    stream.Close();
                    
                    #region 通知外部进行读取操作的过程
                    ByteOperationEventArgs argsLoadBuffer = new ByteOperationEventArgs(buffer,Path.Combine(path, correctedName));
                    // When the hook returns false, the default write goes to argsLoadBuffer.Path.
                    // That path and buffer may have been replaced by a subscriber.
                    if (!OnBeforeBufferWriteToFile(argsLoadBuffer))
                    {
                        File.WriteAllBytes(argsLoadBuffer.Path, argsLoadBuffer.Buffer);
                        
                        OnFileWrited(new FileOperationEventArgs(argsLoadBuffer.Path));
                    }                    
                    #endregion
                }
            }

            //输出重命名记录
            if (renameMap.Count > 0)
            {
                // Each line is "newName<TAB>originalName" in UTF-16, the layout LoadRenameMap
                // expects.
                using (StreamWriter sw = new StreamWriter(Path.Combine(path, "_file_rename_map_"), false,Encoding.Unicode))
                {
                    foreach (string k in renameMap.Keys)
                    {
                        sw.WriteLine(string.Format("{0}\t{1}", renameMap[k], k));
                    }
                    sw.Close();
                }
            }
            
            renameMap.Clear();
            GC.Collect(2);
        }

        private bool ValidatePath(string path)
        {
            foreach (char c in invalidChars)
            {
                if(path.IndexOf(c)!=-1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies three steps in order: name-table lookup, removal of invalid characters, then
        /// replacement of dots when the name has nothing but dots. For example, "a|b" becomes "ab"
        /// and ".." becomes "__". A changed name is recorded once per level, and a repeat of the
        /// same original name gets the recorded value back.
        /// </summary>
        private string CorrectFileSystemName(Dictionary<string, string> renameMap, string name)
        {
            string newName = name;

            //检查该名称是否在名称表中
            MapInNameTable(ref newName);

            if (!ValidatePath(newName))
            {
                //名称存在无法保存到文件系统的字符，修正
                newName = string.Join("", newName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            }
            // Names made only of dots would resolve to the current or parent directory.
            if (newName.Trim('.').Length == 0)
            {
                //名称只有点号，会指向当前或上级目录，修正
                newName = newName.Replace('.', '_');
            }
            if (name != newName)
            {
                if (!renameMap.ContainsKey(name))
                {
                    renameMap.Add(name, newName);
                    return newName;
                }
                else
                {
                    return renameMap[name];
                }
            }
            return name;
        }

        /// <summary>
        /// IPacker members
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="saveTo"></param>
        public void PackageFolder(string sourceFolder, string saveTo)
		{
            OnActionChanged("正在创建文档");
            

            // The storage must be committed before it is disposed, or the streams written are not
            // kept.
            using (FSLib.IOHelper.Storage.Storage stg=FSLib.IOHelper.Storage.StorageFile.CreateStorageFile(saveTo))
            {
                PackFolder(sourceFolder, stg);
                stg.Commit();
                stg.Dispose();
            }
		}

        private void PackFolder(string sourceFolder, Storage stg)
        {
            //加载重命名表
            Dictionary<string, string> renameMap = LoadRenameMap(sourceFolder);

            string[] directories = Directory.GetDirectories(sourceFolder);
            string path;
            string lowerCase;
            foreach (string directory in directories)
            {
                path = Path.GetFileName(directory);
                if (renameMap != null)
                {
                    // Map keys are lowercased, so the lookup ignores case and restores the
                    // original element name.
                    lowerCase = path.ToLower();
                    if (renameMap.ContainsKey(lowerCase))
                    {
                        path = renameMap[lowerCase];
                    }
                }

                // Subdirectories become sub-storages and are packed depth-first before this
                // folder's files.
                using (FSLib.IOHelper.Storage.Storage childStg = stg.CreateStorage(path))
                {
                    PackFolder(directory, childStg);
                    childStg.Dispose();
                }
            }

            string[] files = Directory.GetFiles(sourceFolder);
            byte[] buffer;
            foreach (string file in files)
            {
                // The counter also advances for the rename-map file, which is skipped below.
                CurrentIndex++;
                OnProgressChanged(file);

                FileInfo fi = new FileInfo(file);
                path = fi.Name;
                // The rename-map file is metadata and never becomes a stream.
                if (string.Compare(path, "_file_rename_map_", true) != 0)
                {
                    if (renameMap != null)
                    {
                        lowerCase = path.ToLower();
                        if (renameMap.ContainsKey(lowerCase))
                        {
                            path = renameMap[lowerCase];
                        }
                    }

                    buffer = File.ReadAllBytes(file);

                    // Each hook returning false lets processing continue. The buffer from the
                    // second hook is what gets stored.
                    if (!OnFileReaded(new FileOperationEventArgs(file)))
                    {
                        ByteOperationEventArgs argLoaded = new ByteOperationEventArgs(buffer, file);
                        if (!OnBufferLoadedFromFile(argLoaded))
                        {
                            buffer=argLoaded.Buffer;
                            Stream stream = stg.CreateStream(path);
                            stream.Write(buffer, 0, buffer.Length);
                            stream.Close();
                        }
                    }
                }
            }
        }

        private Dictionary<string, string> LoadRenameMap(string path)
        {
            string filePath=Path.Combine(path, "_file_rename_map_");
            char[] splitChar=new char[]{'\t'};
            if (File.Exists(filePath))
            {
                Dictionary<string,string> renameMap=new Dictionary<string,string>();

                string[] keys = File.ReadAllLines(filePath, Encoding.Unicode);
                string[] elements;
                foreach (string item in keys)
                {
                    // Lines that do not split into exactly two tab-separated parts are ignored. A
                    // repeated first part makes Dictionary.Add throw.
                    elements = item.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
                    if(elements.Length==2)
                    {
                        renameMap.Add(elements[0].ToLower(), elements[1]);
                    }
                }

                return renameMap;
            }
            else
            {
                return null;
            }
        }
        #endregion
        #region 属性和方法

        public string Name
        {
            get { return "结构化文档格式"; }
        }

        public string Description
        {
            get { return "提供对结构化存储文档的处理"; }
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
            get { return ""; }
        }

        public override string ToString()
        {
            return "结构化存储文档";
        }
        #endregion

        #region 微软结构化存储文件的文件名表处理
        /// <summary>
        /// 微软构造存储物文件名表存储器
        /// </summary>
        private void InitNameTableStorage()
        {
            nameTableStorage.Clear();
        }

        /// <summary>
        /// 加载名称表数据
        /// </summary>
        /// <param name="stg"></param>
        /// <param name="list"></param>
        private void LoadNameTableStorage(Storage stg, IList<FSLib.IOHelper.Storage.StgElementInfo> list)
        {
            // SingleOrDefault returns null when there is no name table and throws when more than
            // one storage has that name.
            FSLib.IOHelper.Storage.StgElementInfo ntElement = list.Where(s => s.Name == @"NameTableStorage|||" && s.StgType == FSLib.IOHelper.Storage.StgElementType.Stroage).SingleOrDefault();

            if (ntElement == null)
                return;

            using (FSLib.IOHelper.Storage.Storage ntsg = stg.OpenStorage(ntElement.Name))
            {
                //获取所有子文件
                IList<FSLib.IOHelper.Storage.StgElementInfo> ntElementList = ntsg.GetChildElementsInfo();
                // Only stream children are read, and every one of them feeds the same name table.
                ntElementList.ToList().ForEach(s =>
                {
                    if (s.StgType != StgElementType.Stream)
                    {
                        return;
                    }
                    else
                    {
                        #region 读取数据
                        byte[] buffer = new byte[s.Size];
                        using (FSLib.IOHelper.Storage.StorageStream ntss = ntsg.OpenStream(s.Name))
                        {
                            ntss.Read(buffer, 0, buffer.Length);
                            ntss.Close();
                        }

                        LoadNameTableInfo(buffer);
                        #endregion
                    }
                });
            }
        }

        /// <summary>
        /// 加载名称表数据
        /// </summary>
        /// <param name="buffer"></param>
        private void LoadNameTableInfo(byte[] buffer)
        {
            // The buffer holds repeated records of an int32 byte length with UTF-16 key bytes,
            // then an int32 byte length with UTF-16 value bytes. A length of 8 means 4 characters.
            // Trailing NULs are trimmed, and BitConverter throws if fewer than 4 bytes remain
            // where a length is expected.
            int c = 0;
            string key;
            string value;

            while (c < buffer.Length)
            {
                int len = BitConverter.ToInt32(buffer, c);
                c += 4;
                key = Encoding.Unicode.GetString(buffer.Skip(c).Take(len).ToArray()).Trim(new char[] { '\0' });
                c += len;

                len = BitConverter.ToInt32(buffer, c);
                c += 4;
                value = Encoding.Unicode.GetString(buffer.Skip(c).Take(len).ToArray()).Trim(new char[] { '\0' }).ToLower();
                c += len;

                // The lowercased value is the lookup key and the first occurrence wins. An element
                // named like the value is renamed to the key.
                if (!nameTableStorage.ContainsKey(value))
                {
                    nameTableStorage.Add(value, key);
                }
            }
        }

        /// <summary>
        /// 查找文件名映射表
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool MapInNameTable(ref string name)
        {
            // The lookup ignores case. The return value is not used by CorrectFileSystemName,
            // which only relies on name being replaced.
            string find_name = name.ToLower();

            if (nameTableStorage.ContainsKey(find_name))
            {
                name = nameTableStorage[find_name];

                return true;
            }

            return false;
        }
       
        #endregion

        public System.Drawing.Image Icon
        {
            get { return Properties.Resources.zip; }
        }
    }
}
