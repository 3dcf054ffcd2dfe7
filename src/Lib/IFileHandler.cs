using System;
using System.Drawing;

namespace UniversalPackageBuilder.Lib
{
    /// <summary>
    /// Result of IFileHandler.VerifyFile. A file's format is judged by its leading bytes, not its
    /// extension, so this value decides whether a handler takes a file.
    /// </summary>
    public enum HeaderVerifyResult
    {
        FileTooShort,
        /// <summary>
        /// Handlers should return this when enough bytes are present but they do not match this
        /// format.
        /// </summary>
        HeaderMisMatch,
        /// <summary>
        /// The spelling is part of the contract. Renaming this member breaks every implementation
        /// and caller that compares against it.
        /// </summary>
        Verifyed,
        /// <summary>
        /// Kept apart from HeaderMisMatch so callers can tell a failed check from a definite
        /// rejection. Extract's contract says implementations must expect errors even on existing
        /// paths.
        /// </summary>
        Error
    }

    /// <summary>
    /// 有关文件操作的动态库的定义
    /// </summary>
    /// <remarks>
    /// 注：注意，处理的对象是文件，而非文件夹
    /// 即传入的值应该由调用前过滤掉文件夹，仅传递文件来调用此接口中的方法
    /// 基于此，打包时不能使用目标文件夹作为参数传参，要使用目标文件夹中的文件作为参数列表传参
    /// </remarks>
    public interface IFileHandler
    {
        // --属性: 无论是拆包还是压缩，都会有个源，这个属性特指的是源的路径(文件路径，不是文件夹路径)
        // 对于源特征的判断是从文件头部判断的，后缀可错
        // 注意：原文件就指拆包时的源文件，但如果是打包的话，则指的是非压缩包
        String FilePath { get; set; }
        /// <summary>
        /// 文件的长度(需要拆包的包文件的字节长度)
        /// </summary>
        Int64 FileLength { get; set; }

        /// <summary>
        /// 文件的名称(需要拆包的包文件)
        /// </summary>
        String FileName { get; }
        /// <summary>
        /// 获取当前拆包的文件流中文件的总数
        /// </summary> 
        Int32 FileCount { get; }
        /// <summary>
        /// 当前处理索引
        /// </summary>
        Int32 CurrentIndex { get; }

        /// <summary>
        /// 验证文件头部
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        HeaderVerifyResult VerifyFile(String path);

        /// <summary>
        /// 处于一些目的需要转换，因为处理文件需要耗费很长时间，所以可以将处理文件划分为字节，逐字节处理文件
        /// 触发ActionChanged时传入此参数为"Initializeing" "Processing..." "Disposeing"中的任意一个
        /// </summary>
        event EventHandler<StringParaEventArgs> ActionChanged;
        /// <summary>
        /// 因为很多文件在处理的时候都会耗费大量的时间，所以添加一个进度显示属性
        /// 触发ProcessChanged事件传入此参数是特定格式的字符串，例如"2/324"
        /// </summary>
        event EventHandler<StringParaEventArgs> ProgressChanged;

        /// <summary>
        /// 将文件解压到指定的磁盘目录
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="saveTo">保存到的路径</param>
        /// <remarks>
        /// 注意：1.saveTo是不存在的文件夹->调用者进行文件夹创建操作 
        /// 2.传入的文件路径是存在的，=>实现中要考虑错误的发生
        /// </remarks>
        void Extract(String filePath, String saveTo);

        /// <summary>
        /// 打包指定目录
        /// </summary>
        /// <param name="sourceFolder">源目录</param>
        /// <param name="saveTo">保存到的文件位置</param>
        /// <remarks>注意：saveTo是可以不存在的文件</remarks>
        void PackageFolder(String sourceFolder, String saveTo);

        #region 信息属性

        /// <summary>
        /// 插件の名称
        /// </summary>
        String Name { get; }
        /// <summary>
        /// 描述
        /// </summary>
        String Description { get; }
        /// <summary>
        /// 是否支持压缩
        /// </summary>
        Boolean SupportsPack { get; }
        /// <summary>
        /// 是否支持解压
        /// </summary>
        Boolean SupportsUnPack { get; }

        /// <summary>
        /// 默认打包后的文件扩展名
        /// </summary>
        String DefaultFileExt { get; }
        /// <summary>
        /// 版本
        /// </summary>
        String Version { get; }
        /// <summary>
        /// 作者
        /// </summary>
        String Author { get; }

        #endregion 信息属性

        #region 处理事件

        /// <summary>
        /// 写入文件前触发(写入新创建的文件)
        /// </summary>
        event EventHandler<ByteOperationEventArgs> BeforeBufferWriteToFile;
        /// <summary>
        /// 当操作缓冲区加载自文件时触发这个事件：此时操作的是拆源文件
        /// </summary>
        /// <remarks>
        /// 如果发生可能的错误的话：目前此事件中只考虑文件的稳定性，
        /// 需要将文件的检验留给载入方完成
        /// 打包的时候如何判断文件是否正确？
        /// 注意：写入完成后将判断写入的文件总字节数是否等于整个文件的总字节数
        /// 读取文件时一定要首先检测头部
        /// </remarks>
        event EventHandler<ByteOperationEventArgs> BufferLoadedFromFile;
        /// <summary>
        /// 已经写入了一个文件
        /// </summary>
        event EventHandler<FileOperationEventArgs> FileWrited;
        /// <summary>
        /// 读取文件时触发
        /// </summary>
        event EventHandler<FileOperationEventArgs> FileReaded;

        #endregion 处理事件

        #region Icon

        /// <summary>
        /// 图标
        /// </summary>
        Image Icon { get; }

        #endregion Icon
    }
}
