using System;
using System.Windows.Forms;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// 定义当前插件的接口
    /// </summary>
    public interface IAddin
    {
        /// <summary>
        /// 拆包源
        /// </summary>
        String Source { get; set; }
        /// <summary>
        /// 打包目标
        /// </summary>
        String Destination { get; set; }
        /// <summary>
        /// 操作类型
        /// </summary>
        Boolean IsPack { get; set; }
        /// <summary>
        /// 当前插件名称\Addin's name
        /// </summary>
        String Name { get; }
        /// <summary>
        /// 当前插件描述\Addin's Description
        /// </summary>
        String Description { get; }

        /// <summary>
        /// Must be set before use. The handler processes files, not folders, so its FilePath should
        /// point at a single file.
        /// </summary>
        IFileHandler Handler { get; set; }
    }
}
