/*
 * Lists three user gender values, numbered zero to two.
 */
namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public enum UserGendarType
    {
        /// <summary>
        /// Zero is the enum default, so unset values read Unknown.
        /// </summary>
        Unknown = 0,
        Male = 1,
        Female = 2
    }
}
