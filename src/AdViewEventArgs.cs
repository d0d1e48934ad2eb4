/*
 * Carries AdView event data: a code with its description, and a flag telling whether fullscreen
 * was entered or left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public class AdViewEventArgs : EventArgs
    {
        public AdViewEventCode code{ get; set; }
        public string description{ get; set; }
    }

    public class AdViewFullscreenEventArgs : EventArgs
    {
        public bool fullscreen { get; set; }
    }
}
