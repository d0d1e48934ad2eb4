/*
 * Persists the ad client's small settings: the status text, the frame and the frame version go
 * into single-line text files in the application's isolated storage through CreateFile and
 * ReadFile. The size limit and the app name go through IsolatedStorageHelper as typed values.
 * Every file operation opens its own user store, builds its path with GetFilePath, and catches and
 * drops any exception, so callers see a failure only as an empty string, a false or nothing done.
 * The popup flag is held only in a static field, so it lasts for the running process and is never
 * written to storage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO;
using System.IO.IsolatedStorage;


namespace PelraLor.Ads.WindowsPhone7.WPF
{
    internal class LocalStorageHelper
    {
        #region 获取广告器状态
        /// <summary>
        /// Passed with an empty directory, so GetFilePath turns it into a path that begins with a
        /// backslash, at the root of the store.
        /// </summary>
        private static string statusFile = "Pelralor2StatusFile.txt";
        /// <summary>
        /// 获取广告器状态
        /// </summary>
        /// <returns></returns>
        public static string GetAdClientStatus()
        {
            return ReadFile(string.Empty, statusFile);
        }

        /// <summary>
        /// 设置广告器状态
        /// </summary>
        /// <returns></returns>
        public static void SetAdClientStatus(string status)
        {
            // With createNew true, any previous status file is removed first, so the new status
            // fully replaces the old one.
            CreateFile(string.Empty, statusFile, status, true);
        }
        #endregion

        #region 弹出广告状态
        /// <summary>
        /// Kept in memory only, so every new process starts with false until SetPopupStatus is
        /// called.
        /// </summary>
        static bool bHavePopup = false;
        public static bool GetPopupStatus()
        {
            return bHavePopup;

        }
        public static void SetPopupStatus(bool bStatus)
        {
            bHavePopup = bStatus;
        }
        #endregion

        #region 获取设置FRAME版本号(字符串版)
        /// <summary>
        /// Empty, so the frame and its version sit at the store root like the status file, as
        /// \Pelralor2LocalFrame and \Pelralor2LocalFrameVersion.
        /// </summary>
        static string localDirectory = string.Empty;
        static string localFrameVersion = "Pelralor2LocalFrameVersion";
        static string localFrame = "Pelralor2LocalFrame";

        public static void SetLocalFrameVersion(string strVersion)
        {
            CreateFile(localDirectory, localFrameVersion, strVersion, true);
        }
        public static string GetLocalFrameVersion()
        {
            string strRet = ReadFile(localDirectory, localFrameVersion);
            // ReadFile gives an empty string for a missing file or a failed read, and null for an
            // existing but empty file; both cases fall back to 0.0.0.
            if (strRet == null || strRet.Equals(string.Empty))
            {
                strRet = "0.0.0";
            }
            return strRet;
        }

        //创建本地FRAME
        public static void SetLocalFrame(string strFrame)
        {
            CreateFile(localDirectory, localFrame, strFrame, true);
        }
        public static string GetLocalFrame()
        {
            // Only the first line comes back, since ReadFile stops at the first line break, so a
            // frame that contains line breaks is returned cut at the first one.
            string strFrame = ReadFile(localDirectory, localFrame);
            return strFrame;
        }
        #endregion

        #region 获取设置本地存储最大值

        static string maxSizeLocalStorage = "PelraLor2MaxSizeLocalStorage";
        const long conDefaultMaxSize = 1000000L;
        public static void SetLocalStorageMaxSize(long maxSize)
        {
            IsolatedStorageHelper.SaveObject<long>(maxSizeLocalStorage, maxSize);
        }
        public static long GetLocalStorageMaxSize()
        {
            long size = IsolatedStorageHelper.GetObject<long>(maxSizeLocalStorage);
            // Raises any stored value below the default to 1000000: a saved 500 gives 1000000,
            // while a saved 2000000 is returned unchanged.
            if (size < conDefaultMaxSize)
            {
                size = conDefaultMaxSize;
            }
            return size;
        }
        #endregion

        #region 应用程序名称

        static string appNameStorage = "PelraLor2AppNameStorage";
        public static void SetAppName(string appName)
        {
            IsolatedStorageHelper.SaveObject<string>(appNameStorage, appName);
        }
        public static string GetAppName()
        {
            return IsolatedStorageHelper.GetObject<string>(appNameStorage);
        }
        #endregion
        #region 创建目录
        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="directoryName">目录名</param>
        public static void CreateDirectory(string directoryName)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Empty names are skipped and an existing directory is left alone, so a
                    // repeated call has no further effect.
                    if (!string.IsNullOrEmpty(directoryName) && !isoFile.DirectoryExists(directoryName))
                        isoFile.CreateDirectory(directoryName);
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion
        #region 删除目录
        /// <summary>
        /// 删除目录
        /// </summary>
        /// <param name="directoryName">目录名</param>
        public static void DeleteDirectory(string directoryName)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Only an existing, named directory is deleted; an empty name or a missing
                    // directory does nothing.
                    if (!string.IsNullOrEmpty(directoryName) && isoFile.DirectoryExists(directoryName))
                        isoFile.DeleteDirectory(directoryName);
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion
        #region 创建文件
        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="directoryName">目录名</param>
        /// <param name="fileNameWithExtension">文件名加扩展名</param>
        /// <param name="content">文件内容</param>
        /// <param name="createNew"></param>
        public static void CreateFile(string directoryName, string fileNameWithExtension, string content, bool createNew)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // An empty file name writes nothing; returning from inside the using block
                    // still disposes the store.
                    if (string.IsNullOrEmpty(fileNameWithExtension))
                        return;

                    string filePath = GetFilePath(directoryName, fileNameWithExtension);
                    // Deleting first matters because OpenOrCreate keeps an existing file's bytes,
                    // so writing shorter content over longer content would leave the old tail
                    // behind.
                    if (createNew && isoFile.FileExists(filePath))
                        isoFile.DeleteFile(filePath);

                    // Disposing the writer, also when WriteLine throws, closes the underlying
                    // isolated storage stream and flushes the text before the store is disposed.
                    using (StreamWriter sw = new StreamWriter(new IsolatedStorageFileStream(filePath, FileMode.OpenOrCreate, isoFile)))
                    {
                        // WriteLine adds a line break after the content, which ReadLine in ReadFile
                        // strips off again.
                        sw.WriteLine(content);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion
        #region 读取文件
        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="directoryName">目录名</param>
        /// <param name="fileNameWithExtension">文件名加扩展名</param>
        /// <returns></returns>
        public static string ReadFile(string directoryName, string fileNameWithExtension)
        {
            // Stays empty when the name is empty, the file is missing or any exception occurs.
            string result = string.Empty;

            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!string.IsNullOrEmpty(fileNameWithExtension))
                    {
                        string filePath = GetFilePath(directoryName, fileNameWithExtension);
                        if (isoFile.FileExists(filePath))
                        {
                            StreamReader sr = new StreamReader(new IsolatedStorageFileStream(filePath, FileMode.Open, isoFile));
                            // Reads only the first line; an existing file with no content gives
                            // null here rather than an empty string.
                            result = sr.ReadLine();
                            sr.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return result;
        }
        #endregion
        #region 删除文件
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="directoryName">目录名</param>
        /// <param name="fileNameWithExtension">文件名加扩展名</param>
        /// <returns></returns>
        public static void DeleteFile(string directoryName, string fileNameWithExtension)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!string.IsNullOrEmpty(fileNameWithExtension))
                    {
                        // There is no existence check first; any exception the delete raises is
                        // discarded by the catch below.
                        isoFile.DeleteFile(GetFilePath(directoryName, fileNameWithExtension));
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion
        #region 根据文件标示返回完整路径
        /// <summary>
        /// 根据文件标示返回完整路径
        /// </summary>
        /// <param name="directoryName">目录名</param>
        /// <param name="fileNameWithExtension">文件名加扩展名</param>
        /// <returns>isolated storage 路径</returns>
        public static string GetFilePath(string directoryName, string fileNameWithExtension)
        {
            // Example: directory images with file a.txt gives images\a.txt; an empty directory
            // gives \a.txt; a null directory is left as null, and the concatenation treats it as
            // empty, giving just a.txt.
            if (directoryName != null && !directoryName.EndsWith(@"\")) directoryName += @"\";
            return directoryName + fileNameWithExtension;
        }
        #endregion
        #region 判断文件是否存在
        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <param name="directoryName">目录名</param>
        /// <param name="fileNameWithExtension">文件名加扩展名</param>
        /// <returns></returns>
        public static bool IsFileExist(string directoryName, string fileNameWithExtension)
        {
            bool result = false;

            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Any exception, for example from an invalid path, leaves the result false.
                    result = isoFile.FileExists(GetFilePath(directoryName, fileNameWithExtension));
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }
        #endregion
    }
}
