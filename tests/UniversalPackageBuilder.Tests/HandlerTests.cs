/*
 * Tests the three package handlers against real files in a temporary folder. Packing and then
 * extracting a small tree must give the same files back. Hand-built .qpsf bytes check the index
 * and data layout, the sort record and names that point outside the target. Plain or short files
 * must be refused. A structured file with a name table and a dots-only storage checks that real
 * names are restored on extract and stored names come back on repack. xUnit creates a new instance
 * for each test, so each test has its own GUID-named root, which the constructor creates and
 * Dispose deletes with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UniversalPackageBuilder.Lib;
using UniversalPackageBuilder.Lib.QPSF;
using UniversalPackageBuilder.Lib.QPSkin;
using UniversalPackageBuilder.Lib.StorageFile;
using Xunit;

namespace UniversalPackageBuilder.Tests
{
    /// <summary>
    /// 三种处理程序的解包、打包测试（文件都在临时文件夹中生成）
    /// </summary>
    public class HandlerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public HandlerTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        #region Helpers

        private string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        /// <summary>
        /// Each file becomes its path relative to the folder (the leading separator is kept, on
        /// both sides alike) plus ":" and the Base64 of its bytes. The entries are sorted
        /// ordinally, so two trees compare equal exactly when they hold the same relative paths
        /// with identical content, whatever the enumeration order. Directories appear only through
        /// the files inside them.
        /// </summary>
        private static string[] Tree(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(f)))
                .OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// 打包一个含有文件和子文件夹的目录，校验后解包，比较目录树
        /// </summary>
        private void AssertRoundTrip(IFileHandler handler, string packed)
        {
            string source = NewFolder("source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllBytes(Path.Combine(source, "a.txt"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(source, "sub", "b.xml"), "<skin />");

            // The handler must accept its own output: the header check has to report Verifyed
            // before extraction is tried.
            handler.PackageFolder(source, packed);
            Assert.Equal(HeaderVerifyResult.Verifyed, handler.VerifyFile(packed));

            string target = NewFolder("target");
            handler.FilePath = packed;
            handler.Extract(packed, target);
            Assert.Equal(Tree(source), Tree(target));
        }

        private string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(root, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// The content is ASCII "data of " plus the name, so its length is 8 plus the name length,
        /// e.g. 16 bytes for "skin.xml".
        /// </summary>
        private static byte[] Content(string name)
        {
            return Encoding.ASCII.GetBytes("data of " + name);
        }

        /// <summary>
        /// 生成 .qpsf：文件头、索引（文件名 + \0 + 数据偏移）、数据
        /// </summary>
        private string WriteQpsf(params string[] names)
        {
            // Each index entry takes the ASCII name (one byte per char), one zero byte and a
            // 4-byte int offset, hence Length + 5. The header is 16 signature bytes plus five
            // 4-byte ints, 36 bytes. For "skin.xml", "img/bg.png" and "main.ini" this gives
            // indexSize 13 + 15 + 13 = 41, so the first data offset is 77.
            int indexSize = names.Sum(n => n.Length + 5);
            int offset = 36 + indexSize;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(Encoding.ASCII.GetBytes("531E98204F8542F0"));
                bw.Write(names.Length);
                // The value 36 equals the header length, the position right after the header where
                // the index is written.
                bw.Write(36);
                bw.Write(0);
                bw.Write(indexSize);
                bw.Write(0);
                foreach (string name in names)
                {
                    bw.Write(Encoding.ASCII.GetBytes(name));
                    bw.Write((byte)0);
                    // The offset is written before it is advanced, so each entry points at its own
                    // content. In the example above the offsets are 77, 77 + 16 = 93 and 93 + 18 =
                    // 111.
                    bw.Write(offset);
                    offset += Content(name).Length;
                }
                // The data is written in index order with no sizes or separators, so a reader can
                // only derive each size from the next offset, or from the end of the file for the
                // last one.
                foreach (string name in names)
                {
                    bw.Write(Content(name));
                }
                // A random name lets one test write several .qpsf files without overwriting any of
                // them.
                return WriteFile(Guid.NewGuid() + ".qpsf", ms.ToArray());
            }
        }

        #endregion Helpers

        [Fact]
        public void StorageFile_PackThenExtract_GivesSameTree()
        {
            AssertRoundTrip(new StorageFileHandler(), Path.Combine(root, "packed.stg"));
        }

        [Fact]
        public void QQPinYinSkin_PackThenExtract_GivesSameTree()
        {
            AssertRoundTrip(new QQPinYinSkinHandler(), Path.Combine(root, "packed.skn"));
        }

        [Fact]
        public void Qpsf_Extract_WritesFilesAndSortRecord()
        {
            string target = NewFolder("target");
            new Qpsf().Extract(WriteQpsf("skin.xml", "img/bg.png", "main.ini"), target);

            foreach (string name in new[] { "skin.xml", "img/bg.png", "main.ini" })
            {
                Assert.Equal(Content(name), File.ReadAllBytes(Path.Combine(target, name)));
            }
            // The sort record is read as UTF-16 lines and must list the names in index order, not
            // sorted.
            Assert.Equal(new[] { "skin.xml", "img/bg.png", "main.ini" }, File.ReadAllLines(Path.Combine(target, "$REC$.SORT"), Encoding.Unicode));

            // 只有一个文件时，文件大小取到文件末尾
            string single = NewFolder("single");
            // With a single entry there is no next offset, so the whole rest of the file, 16 bytes
            // here, must become the content.
            new Qpsf().Extract(WriteQpsf("only.xml"), single);
            Assert.Equal(Content("only.xml"), File.ReadAllBytes(Path.Combine(single, "only.xml")));
        }

        [Fact]
        public void Qpsf_Extract_RefusesNamesOutsideTarget()
        {
            string target = NewFolder("target");
            // Combined with the target, "../evil.txt" would land in the test root. Extraction must
            // throw, and the check below confirms that nothing was written there first.
            Assert.Throws<InvalidDataException>(() => new Qpsf().Extract(WriteQpsf("../evil.txt"), target));
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }

        [Fact]
        public void WrongFormat_IsRefused()
        {
            string text = WriteFile("plain.txt", Encoding.ASCII.GetBytes("just a plain text file"));
            string shortFile = WriteFile("short.skn", new byte[] { 1, 2, 3 });

            Assert.Equal(HeaderVerifyResult.HeaderMisMatch, new StorageFileHandler().VerifyFile(text));
            Assert.Equal(HeaderVerifyResult.HeaderMisMatch, new Qpsf().VerifyFile(text));
            // Three bytes are fewer than the header needs, which gives FileTooShort rather than
            // HeaderMisMatch.
            Assert.Equal(HeaderVerifyResult.FileTooShort, new QQPinYinSkinHandler().VerifyFile(shortFile));

            // 无法打开的结构化文档：报告错误，不写出文件
            StorageFileHandler handler = new StorageFileHandler();
            List<string> actions = new List<string>();
            // Both handlers add their messages to the same list, so each check looks only at the
            // last message added.
            handler.ActionChanged += (s, e) => actions.Add(e.Param);
            string target = NewFolder("target");
            handler.Extract(text, target);
            Assert.Equal("错误：无法打开文件！", actions.Last());
            Assert.Empty(Directory.GetFileSystemEntries(target));

            // 文件头不符的 .qpsf：报告文件头读取失败，不写出文件
            Qpsf qpsf = new Qpsf();
            qpsf.ActionChanged += (s, e) => actions.Add(e.Param);
            // The same target folder is reused, which works only because the failed extraction
            // above left it empty.
            qpsf.Extract(text, target);
            Assert.Equal("文件头读取失败", actions.Last());
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }

        [Fact]
        public void StorageFile_NameTable_RestoresRealNamesAndPacksBack()
        {
            string packed = Path.Combine(root, "named.stg");
            // The names are stored as UTF-16 bytes: 26 bytes for the 13-char real name and 12
            // bytes for "STORED". Each is preceded by its byte length as a 4-byte int.
            byte[] real = Encoding.Unicode.GetBytes("Real Name.txt");
            byte[] stored = Encoding.Unicode.GetBytes("STORED");
            using (FSLib.IOHelper.Storage.Storage stg = FSLib.IOHelper.Storage.StorageFile.CreateStorageFile(packed))
            {
                // 名称表：长度 + 真实名称，长度 + 存储名称
                using (BinaryWriter bw = new BinaryWriter(stg.CreateStorage("NameTableStorage|||").CreateStream("table")))
                {
                    bw.Write(real.Length);
                    bw.Write(real);
                    bw.Write(stored.Length);
                    bw.Write(stored);
                }
                using (Stream stream = stg.CreateStream("STORED"))
                {
                    stream.Write(Content("STORED"), 0, Content("STORED").Length);
                }
                // 只有点号的名称
                using (Stream stream = stg.CreateStorage("..").CreateStream("dots.txt"))
                {
                    stream.Write(Content("dots.txt"), 0, Content("dots.txt").Length);
                }
                // The streams are disposed before this call, and Commit flushes the root before
                // the using block disposes it.
                stg.Commit();
            }

            StorageFileHandler handler = new StorageFileHandler();
            string target = NewFolder("target");
            handler.Extract(packed, target);
            Assert.Equal(Content("STORED"), File.ReadAllBytes(Path.Combine(target, "Real Name.txt")));
            // The storage named ".." must come out as folder "__". Kept as "..", it would put
            // dots.txt in the test root, which the next line checks.
            Assert.Equal(Content("dots.txt"), File.ReadAllBytes(Path.Combine(target, "__", "dots.txt")));
            Assert.False(File.Exists(Path.Combine(root, "dots.txt")));

            // 无法写入目标位置时，错误不被吞掉
            Assert.ThrowsAny<IOException>(() => handler.Extract(packed, WriteFile("file.txt", new byte[0])));

            // 重新打包时按重命名记录恢复存储名称
            string repacked = Path.Combine(root, "repacked.stg");
            // This packs the extracted folder again. "Real Name.txt" must go back to "STORED" and
            // "__" back to "..", checked among the top-level entry names.
            handler.PackageFolder(target, repacked);
            using (FSLib.IOHelper.Storage.Storage stg = FSLib.IOHelper.Storage.StorageFile.OpenStorageFile(repacked))
            {
                Assert.Contains("STORED", stg.GetChildElementsInfo().Select(e => e.Name));
                Assert.Contains("..", stg.GetChildElementsInfo().Select(e => e.Name));
            }
        }
    }
}
