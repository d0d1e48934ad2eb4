// What the Windows Phone XAML build generates for EmbeddedBrowser.xaml: the named fields and
// InitializeComponent. The row and column definitions have no field: nothing reads them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelraLor.Ads.WindowsPhone7.WPF
{
    public partial class EmbeddedBrowser
    {
        internal Grid LayoutRoot;
        internal PlaneProjection myAnimation;
        internal Grid theHead;
        internal TextBlock theTitle;
        internal Grid theBody;
        internal Microsoft.Phone.Controls.WebBrowser theBrowser;
        internal Grid Splash;
        internal Grid theFoot;
        internal Button imgButtonBack;
        internal Button imgButtonForward;
        internal Button imgButtonRefresh;
        internal Button imgButtonExit;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("/PelraLor.Ads.WindowsPhone7;component/EmbeddedBrowser.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((Grid)(this.FindName("LayoutRoot")));
            this.myAnimation = ((PlaneProjection)(this.FindName("myAnimation")));
            this.theHead = ((Grid)(this.FindName("theHead")));
            this.theTitle = ((TextBlock)(this.FindName("theTitle")));
            this.theBody = ((Grid)(this.FindName("theBody")));
            this.theBrowser = ((Microsoft.Phone.Controls.WebBrowser)(this.FindName("theBrowser")));
            this.Splash = ((Grid)(this.FindName("Splash")));
            this.theFoot = ((Grid)(this.FindName("theFoot")));
            this.imgButtonBack = ((Button)(this.FindName("imgButtonBack")));
            this.imgButtonForward = ((Button)(this.FindName("imgButtonForward")));
            this.imgButtonRefresh = ((Button)(this.FindName("imgButtonRefresh")));
            this.imgButtonExit = ((Button)(this.FindName("imgButtonExit")));
        }
    }
}
