// FSLib 库的替身（stand-in）：结构化存储中的存储、流及元素信息，交由 OpenMcdf 完成。
using System;
using System.Collections.Generic;
using System.IO;

namespace FSLib.IOHelper.Storage
{
    /// <summary>
    /// 存储元素的类型
    /// </summary>
    public enum StgElementType
    {
        Stroage,
        Stream
    }

    /// <summary>
    /// 存储元素的信息
    /// </summary>
    public class StgElementInfo
    {
        public StgElementInfo(string name, StgElementType stgType, long size)
        {
            this.Name = name;
            this.StgType = stgType;
            this.Size = size;
        }

        public string Name { get; private set; }
        public StgElementType StgType { get; private set; }
        public long Size { get; private set; }
    }

    /// <summary>
    /// 读取自存储的流
    /// </summary>
    public class StorageStream : MemoryStream
    {
        internal StorageStream(Stream source)
        {
            source.CopyTo(this);
            this.Position = 0;
        }
    }

    /// <summary>
    /// 结构化存储中的存储
    /// </summary>
    public class Storage : IDisposable
    {
        private OpenMcdf.Storage storage;
        private OpenMcdf.RootStorage root;

        internal Storage(OpenMcdf.Storage storage)
        {
            this.storage = storage;
            this.root = storage as OpenMcdf.RootStorage;
        }

        /// <summary>
        /// 获取所有子元素的信息
        /// </summary>
        /// <returns></returns>
        public IList<StgElementInfo> GetChildElementsInfo()
        {
            List<StgElementInfo> list = new List<StgElementInfo>();
            foreach (OpenMcdf.EntryInfo entry in this.storage.EnumerateEntries())
            {
                list.Add(new StgElementInfo(entry.Name, entry.Type == OpenMcdf.EntryType.Storage ? StgElementType.Stroage : StgElementType.Stream, entry.Length));
            }
            return list;
        }

        public Storage OpenStorage(string name)
        {
            return new Storage(this.storage.OpenStorage(name));
        }

        public Storage CreateStorage(string name)
        {
            return new Storage(this.storage.CreateStorage(name));
        }

        public StorageStream OpenStream(string name)
        {
            using (Stream stream = this.storage.OpenStream(name))
            {
                return new StorageStream(stream);
            }
        }

        public Stream CreateStream(string name)
        {
            return this.storage.CreateStream(name);
        }

        /// <summary>
        /// 提交更改（写入文件）
        /// </summary>
        public void Commit()
        {
            if (this.root != null)
            {
                this.root.Flush();
            }
        }

        public void Dispose()
        {
            if (this.root != null)
            {
                this.root.Dispose();
            }
        }
    }
}
