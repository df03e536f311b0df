using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SoftwareManager.Utils
{
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// 把程序内嵌资源释放为 %TEMP%\SoftwareManager\{fileName}（已存在且内容相同则不再写），返回路径；
        /// 资源不存在时抛出异常
        /// </summary>
        public static string Extract(string resourceName, string fileName)
        {
            byte[] bytes;
            // The resource is read fully before any disk work, so a missing resource throws before
            // the folder is created.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("程序内未找到资源: " + resourceName);
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }

            string dir = Path.Combine(Path.GetTempPath(), "SoftwareManager");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, fileName);
            // An identical copy is left untouched. Every resource shares one folder, so two
            // resources given the same fileName overwrite each other.
            if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(bytes))
            {
                File.WriteAllBytes(path, bytes);
            }
            return path;
        }
    }
}
