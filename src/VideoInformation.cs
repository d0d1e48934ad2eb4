/*
 * Keeps a static list of video settings looked up by a caller-supplied index. AddVideo appends
 * entries, the lookup and the fullscreen setter act on the first entry with a matching index, and
 * ClearVideoList empties the list and resets the counter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    class VideoInformation
    {
        public string videoUrl { get; set; }
        public uint videoIndex { get; set; }
        public int videoX { get; set; }
        public int videoY { get; set; }
        public int videoWidthSet { get; set; }
        public int videoHeightSet { get; set; }
        public bool videoNeedFullscreen { get; set; }
        public string callbackFuncName { get; set; }
        public uint videoBufferRate { get; set; }
    }

    class VideoInfoManager
    {
        static List<VideoInformation> videoList = new List<VideoInformation>();
        /// <summary>
        /// Counts AddVideo calls since the last clear, independent of the index values stored.
        /// </summary>
        static uint videoCount = 0;
        /// <summary>
        /// No check is made for an existing index, so duplicates are appended and the result is
        /// always true.
        /// </summary>
        public static bool AddVideo(uint index, string url, int x, int y, int width, int height, string callback, uint bufferRate, bool isFullscreen = false)
        {
            VideoInformation videoInfo = new VideoInformation();
            videoInfo.videoIndex = index;
            videoInfo.videoUrl = url;
            videoInfo.videoX = x;
            videoInfo.videoY = y;
            videoInfo.videoWidthSet = width;
            videoInfo.videoHeightSet = height;
            videoInfo.callbackFuncName = callback;   
            videoInfo.videoBufferRate = bufferRate;
            videoInfo.videoNeedFullscreen = isFullscreen;
            videoList.Add(videoInfo);

            ++videoCount;

            return true;
        }

        public static VideoInformation GetTheVideo(uint index)
        {
            foreach (VideoInformation videoItem in videoList)
            {
                if (videoItem.videoIndex == index)
                    return videoItem;
            }
            return null;
        }

        public static bool SetVideoFullscreen(uint index, bool isFullscreen)
        {
            foreach (VideoInformation videoItem in videoList)
            {
                if (videoItem.videoIndex == index)
                {
                    videoItem.videoNeedFullscreen = isFullscreen;
                    return true;
                }
            }
            return false;
        }

        public static void ClearVideoList()
        {
            videoList.Clear();
            videoCount = 0;
        }

        /// <summary>
        /// Compares against the number of videos added, not the stored indexes. After a single
        /// AddVideo with index 5, IsValidIndex(0) is true and IsValidIndex(5) is false.
        /// </summary>
        public static bool IsValidIndex(uint index)
        {
            return index < videoCount;
        }
    }
}
