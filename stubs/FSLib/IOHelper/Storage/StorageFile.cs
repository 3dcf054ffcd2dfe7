// FSLib 库的替身（stand-in）：结构化存储文件的打开与创建，交由 OpenMcdf 完成。
using System;
using System.IO;

namespace FSLib.IOHelper.Storage
{
    /// <summary>
    /// 结构化存储文件的操作入口
    /// </summary>
    public static class StorageFile
    {
        /// <summary>
        /// 结构化存储文件的文件头标识
        /// </summary>
        private static readonly byte[] Signature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>
        /// 检查文件是否以结构化存储文件的文件头开始
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns></returns>
        public static bool IsStorageFile(string path)
        {
            byte[] buffer = new byte[Signature.Length];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                if (fs.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    return false;
                }
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != Signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 打开结构化存储文件，无法打开时返回 null
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>根存储</returns>
        public static Storage OpenStorageFile(string path)
        {
            try
            {
                return new Storage(OpenMcdf.RootStorage.OpenRead(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 创建结构化存储文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>根存储</returns>
        public static Storage CreateStorageFile(string path)
        {
            return new Storage(OpenMcdf.RootStorage.Create(path));
        }
    }
}
