/*
 * Debug output sink whose WriteLine discards every message.
 */
namespace PelraLor.Ads.WindowsPhone7.WPF
{
    class MyDebug
    {
        public static void WriteLine(string str)
        {
        }
    }
}
