/*
 * Enumerates video states as integer values from -1 through 4.
 */
namespace PelraLor.Ads.WindowsPhone7.WPF
{
    enum VideoStatus
    {
        VideoStatusNone = -1,
        VideoPrepareOK = 0,
        VideoIsPlaying = 1,
        VideoIsPause = 2,
        VideoIsStop = 3,
        VideoError = 4
    };
}
