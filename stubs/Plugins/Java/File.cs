// Stand-in for the Android type Java.IO.File, written from the app's caller (ClassSharedCode.FileExist).
// It answers from this machine's file system.
using System;
using System.IO;
using System.Linq;

namespace Java.IO
{
    public class File : IDisposable
    {
        private readonly string _path;

        public File(string pathname)
        {
            _path = pathname ?? throw new ArgumentNullException(nameof(pathname));
        }

        /// <summary>
        /// True for an existing normal file (not a directory).
        /// </summary>
        public bool IsFile => System.IO.File.Exists(_path);

        /// <summary>
        /// True when the file or directory exists and can be read.
        /// </summary>
        public bool CanRead()
        {
            try
            {
                if (System.IO.File.Exists(_path))
                {
                    using (System.IO.File.OpenRead(_path))
                        return true;
                }

                if (Directory.Exists(_path))
                {
                    Directory.EnumerateFileSystemEntries(_path).Any();
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }

            return false;
        }

        /// <summary>
        /// On a phone this frees the Java object behind the file. The stand-in holds only a path,
        /// so there is nothing to free.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
