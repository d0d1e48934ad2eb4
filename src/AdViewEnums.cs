/*
 * Enumerations for the ad view's event codes, banner sizes and banner animations, the user's
 * gender, and the internal popup sequence, error, policy and animation codes.
 */
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public enum AdViewEventCode
    {
        EVENT_NEWAD = 1,
        EVENT_INVALIDAD = 2
    }

    public enum AdSizeType
    {
        AdSizeDefault = 0,
        AdSize176x27 = 1,
        AdSize240x36 = 2,
        AdSize320x48 = 3,
        AdSize360x54 = 4,
        AdSize480x72 = 5,
        AdSize640x96 = 6
    }

    public enum AdAnimationType
    {
        AdAnimationNone = 0,
        AdAnimationRandom = 1,
        AdAnimationFadeInOut = 2,
        AdAnimationFlipFromLeft = 3,
        AdAnimationFlipFromRight = 4,
        AdAnimationCurlUp = 5,        
        AdAnimationCurlDown = 6,      
        AdAnimationSlideFromLeft = 7,
        AdAnimationSlideFromRight = 8
    }

    enum PopupSequence
    {
        None = 0,
        OnlyPopupView = 1,
        OnlyEmbeddedBrowser = 2,
        PopupViewAndEmbeddedBrowser = 3,
        EmbeddedBrowserAndPopupView = 4
    }

    /// <summary>
    /// PopupView closes with PopupErrorNo.ToString(), so the parent receives the name
    /// "PopupErrorNo", not "0"; a code that the page sends with ClosePopupView is passed on as it
    /// stands.
    /// </summary>
    enum PopupError
    {
        PopupErrorUnkown = -1,
        PopupErrorNo = 0
    }

    enum PopupPolicy
    {
        PopupPolicyOnlyWebview = 10,
        PopupPolicyWebviewPriorVideo = 11,
        PopupPolicyWebviewPriorCamera = 12,
        PopupPolicyVideoPrior = 21,
        PopupPolicyCameraPrior = 22
    }

    /// <summary>
    /// PopupView reads this with a case-insensitive Enum.Parse, so "2" and
    /// "popupanimationtypezoomfromsmall" both give ZoomFromSmall; a number such as "9" also parses,
    /// and then Animate takes its default branch, which animates nothing but still takes 0.7
    /// seconds.
    /// </summary>
    enum PopupAnimation
    {
        PopupAnimationTypeNone = 0,
        PopupAnimationTypeFadeInOut = 1,
        PopupAnimationTypeZoomFromSmall = 2,
        PopupAnimationTypeFlipFromSmall = 3,
        PopupAnimationSlideFromTop = 4,
        PopupAnimationSlideFromBottom = 5
    }

    public enum UserGenderType
    {
        Unknown = 0,
        Male = 1,
        Female = 2
    }
}
