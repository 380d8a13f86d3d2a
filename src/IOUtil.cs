using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace WindowsFormsApp1
{
    static class IOUtil
    {
        /// <summary>
        /// 解压zip文件到目标目录（覆盖已有文件），返回解压出的文件的完整路径。
        /// Entry names are read with ZipConstants.DefaultCodePage, which the callers set to GBK.
        /// With throwOnError false an error is swallowed and the files extracted so far are returned.
        /// </summary>
        public static List<string> UnZip(string zipPath, string destPath, bool throwOnError)
        {
            List<string> paths = new List<string>();
            try
            {
                using (ZipFile zip = new ZipFile(zipPath))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        if (!entry.IsFile)
                        {
                            continue;
                        }
                        string path = Path.GetFullPath(Path.Combine(destPath, entry.Name));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (Stream input = zip.GetInputStream(entry))
                        using (FileStream output = File.Create(path))
                        {
                            input.CopyTo(output);
                        }
                        paths.Add(path);
                    }
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
            }
            return paths;
        }
    }
}
