/*
 * Keeps a list of every AdView so a placement can be capped at two views, fullscreen changes can
 * reach all of them, and one login url can be shared for six hours. Callers must register views
 * with AddAdposition and remove them with DeleteAdposition, because IsAdpositionAllowed only
 * counts and does not add. On application exit, the sender's string form is passed to
 * LocalStorageHelper.SetAppName.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    internal class AdManager
    {
        private const UInt16 MAX_SAME_ADPOSITION = 2;//max allowed count of the same adposition


        private List<AdView> _adViewList; //a collection of all instances, no matter whether they are created through XML or C#

        public AdManager()
        {
            _adViewList = new List<AdView>();
            Application.Current.Exit += new EventHandler(Current_Exit);
        }



        private void Current_Exit(object sender, EventArgs e)
        {
            LocalStorageHelper.SetAppName(sender.ToString());
        }

        //check if adposition number is allowed
        public bool IsAdpositionAllowed(AdView adview)
        {
            // With two views on the same AdPositionID already listed, the count is 2 and a third
            // is refused. A view that is already listed counts against itself.
            UInt16 adpositionCount = 0;
            _adViewList.ForEach(ad =>
            {
                if (adview.AdPositionID.Equals(ad.AdPositionID)) adpositionCount++;
            });
            return adpositionCount < MAX_SAME_ADPOSITION;
        }

        public void AddAdposition(AdView adview)
        {
            _adViewList.Add(adview);
        }

        public void DeleteAdposition(AdView adview)
        {
            _adViewList.Remove(adview);
        }


        public void GlobalFullscreenNotifyJS(bool isFullScreen)
        {
            // Each listed view gets the flag as the text True or False.
            _adViewList.ForEach(ad =>
            {
                ad.Invoke(stringHelper.Password_GlobalFullScreenNotifyJS, new string[] { isFullScreen.ToString() });
            });
        }

        private string loginUrl = String.Empty;
        private DateTime dateTimeStoreLoginUrl = DateTime.MinValue;
        const int LOGIN_URL_VALID_SECONDS = 6 * 60 * 60;

        /// <summary>
        /// Empty means no url was set, or 21600 seconds or more have passed since SetLoginUrl. For
        /// example, a url set at 10:00 is returned at 15:59 but not at 16:00.
        /// </summary>
        public string GetLoginUrl()
        {
            MyDebug.WriteLine("admanager get login url");

            if (loginUrl.Equals(string.Empty)) return string.Empty;

            DateTime currentTime = System.DateTime.Now;
            TimeSpan ts =  currentTime.Subtract(dateTimeStoreLoginUrl);
            double ts_seconds = ts.TotalSeconds;
            if (ts_seconds >= LOGIN_URL_VALID_SECONDS) return string.Empty;


            return loginUrl;
        }

        /// <summary>
        /// Each call restarts the six-hour window.
        /// </summary>
        public void SetLoginUrl(string url)
        {
            loginUrl = url;
            dateTimeStoreLoginUrl = System.DateTime.Now;
            MyDebug.WriteLine("adManager set login url OK");
        }
    }
}
