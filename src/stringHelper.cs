/*
 * Holds the fixed command strings the client exchanges with ad pages, the keys for the cached
 * frame, and GetStringField, which pulls one labelled value out of multi-line text. GetStringField
 * searches for the marker field followed by a colon and a space, or failing that the bare colon
 * form, and returns what follows it up to the end of that line.
 */
using System;
using System.Runtime.Serialization.Json;


using System.IO.IsolatedStorage;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    internal class stringHelper
    {
        //弹窗页面控制密码
        public static string Password_CloseEmbeddedBrowser = "PelraLorDalneTroCloseEmbeddedBrowser";
        public static string Password_ClosePopupView = "PelraLorDalneTroClosePopupView";

        //视频播放页面控制密码
        public static string Password_VideoPlay = "PelralorDalneTroVideoPlay";
        public static string Password_VideoPause = "PelralorDalneTroVideoPause";
        public static string Password_VideoResume = "PelralorDalneTroVideoResume";
        public static string Password_VideoStop = "PelralorDalneTroVideoStop";
        //视频播放页面控制密码
        public static string Password_VideoFullScreen = "PelraLorDalneTroVideoFullScreen";
        //视频播放失败
        public static string Password_VideoError = "PelralorDalneTroVideoError";

        //FRAME相关
        public static string LOCAL_FRAME = "smfw";
        public static string LOCAL_FRAME_VERSION = "smfwv";
        public static string EXT_INFO = "info";

        //通知被广告图片控件支持的通知前缀
        public static string Password_GlobalFullScreenNotifyJS = "PelraLorDalneTroGlobalFullscreenNofityJS";
        public static string Password_OpenBrowser = "PelraLorDalneTroOpenBrowser";
        public static string Password_VideoPrepared = "PelraLorDalneTroVideoPrepared";
        public static string Password_PopupViewDidPresent = "PelraLor2PopupViewDidPresent";
        public static string Password_PopupViewMessage = "PelraLorPopupViewMessage";

        //附加信息处理，以"info"开头,如：
        //info:itunesid
        //必须保证其它字段的info不构成其中的别人的子串。（不相关字段不要加info前缀）
        public static string GetStringField(string strSrc, string strField)
        {
            string strRet = strSrc;

            // The spaced marker is searched over the whole text first, and the unspaced one only
            // if it never occurs. Example: in a:1\r\nba: 2 the field a matches inside ba: and
            // gives 2, not 1.
            string strFlag = strField + ": ";
            string strFlagNoSpace = strField + ":";

            // A null source throws here, since there is no catch around this method.
            int index = strRet.IndexOf(strFlag);
            string strTemp = string.Empty;

            if (index != -1)
            {
                // Everything after the marker is kept for now, including later lines, and is
                // trimmed at the first line break below.
                strTemp = strRet.Substring(index + strFlag.Length);
            }
            else
            {
                index = strRet.IndexOf(strFlagNoSpace);
                if (index != -1)
                {
                    strTemp = strRet.Substring(index + strFlagNoSpace.Length);
                }
                else
                {
                    // Returning empty when neither marker occurs makes a missing field look the
                    // same as a field with an empty value.
                    return string.Empty;
                }
            }
            string strFlag1 = "\r\n";
            string strFlag2 = "\n";

            // Windows line endings are checked first so that no carriage return is left in the
            // value; for price: 5\r\nx the result is 5.
            index = strTemp.IndexOf(strFlag1);
            if (index != -1)
            {
                strTemp = strTemp.Substring(0, index);
                return strTemp;
            }
            index = strTemp.IndexOf(strFlag2);
            if (index != -1)
            {
                strTemp = strTemp.Substring(0, index);
                return strTemp;
            }
            // A value on the last line with no line break after it is returned whole, so price:5
            // at the end of the text gives 5.
            return strTemp;
        }

    }
}
