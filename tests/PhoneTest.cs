using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows.Media;
using Example;
using Microsoft.Phone.Controls;
using PelraLor.Ads.WindowsPhone7.WPF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraLor.Tests
{
    /// <summary>
    /// Every test runs on one phone, as the example joins it: the example's App and a frame shown
    /// once per process, a MainPage of AdViews per test, and the stand-in ad server behind the
    /// proxy setting. Standard output is read back; the isolated store is put back as it was.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        protected static readonly App TheApp = new App("TESTAPP");
        protected static readonly PhoneApplicationFrame Frame = new PhoneApplicationFrame();
        protected static readonly int AdServer = PelraLor.AdServer.Program.Start(new[] { "0", "--never", "NEVER", "--none", "NONE", "--frame", "2", "FRAME" });
        protected static readonly int DownServer = PelraLor.AdServer.Program.Start(new[] { "0", "--down", "appsrv1.service-a.example" });

        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter synchronizedOutput;
        private readonly Dictionary<string, byte[]> store;
        protected MainPage Page;

        static PhoneTest()
        {
            TheApp.RootVisual = Frame;
        }

        protected PhoneTest()
        {
            synchronizedOutput = TextWriter.Synchronized(output);
            Console.SetOut(synchronizedOutput);
            UseServer(AdServer);
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store = iso.GetFileNames().ToDictionary(name => name, name => Read(iso, name));
            }
            Manager?.SetLoginUrl(string.Empty);
            LocalStorageHelper.SetPopupStatus(false);
        }

        public void Dispose()
        {
            foreach (System.Windows.Controls.Primitives.Popup popup in VisualTreeHelper.GetOpenPopups()) popup.IsOpen = false;
            // Lets the requests still on their way land now, while the page is shown, not in the
            // next test.
            Until(() => false, 0.5);
            Frame.Content = null;
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string name in iso.GetFileNames()) iso.DeleteFile(name);
                foreach (KeyValuePair<string, byte[]> file in store)
                {
                    using (Stream stream = iso.OpenFile(file.Key, FileMode.Create)) stream.Write(file.Value, 0, file.Value.Length);
                }
            }
        }

        private static byte[] Read(IsolatedStorageFile iso, string name)
        {
            using (MemoryStream copy = new MemoryStream())
            using (Stream stream = iso.OpenFile(name, FileMode.Open))
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static AdManager Manager
        {
            get { return (AdManager)typeof(AdView).GetField("_adManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null); }
        }

        protected static void UseServer(int port)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        protected string Output
        {
            // The synchronized writer locks itself while it writes from other threads.
            get { lock (synchronizedOutput) return output.ToString(); }
        }

        /// <summary>The last line of output that holds text.</summary>
        protected string Line(string text)
        {
            return Output.Split('\n').Last(line => line.Contains(text));
        }

        protected string LastLine
        {
            get { return Output.TrimEnd('\n').Split('\n').Last(); }
        }

        /// <summary>How many lines of output start with the text.</summary>
        protected int Lines(string start)
        {
            return Output.Split('\n').Count(line => line.StartsWith(start));
        }

        /// <summary>Runs the UI thread until the condition holds or the seconds have passed.</summary>
        protected static bool Until(Func<bool> condition, double seconds = 10)
        {
            return Frame.Dispatcher.Run(condition, TimeSpan.FromSeconds(seconds));
        }

        protected bool Saw(string text, double seconds = 10)
        {
            return Until(() => Output.Contains(text), seconds);
        }

        protected MainPage Show(params string[] positions)
        {
            return Show(new MainPage(positions));
        }

        protected MainPage Show(MainPage page)
        {
            Page = page;
            Frame.Content = page;
            return page;
        }

        /// <summary>
        /// Shows the page and waits until each of its views, all on one position, has navigated to
        /// its ad page, so that no register reply lands in a later test.
        /// </summary>
        protected MainPage ShowAd(MainPage page)
        {
            Show(page);
            Assert.True(Until(() => Lines("navigate http://appsrv1.service-a.example/ad/" + page.Views[0].AdPositionID + "?") == page.Views.Count));
            return page;
        }

        protected MainPage ShowAd(params string[] positions)
        {
            return ShowAd(new MainPage(positions));
        }

        /// <summary>Standard input lines, as the example plays them.</summary>
        protected void Play(params string[] lines)
        {
            foreach (string line in lines) Page.Play(line);
        }

        /// <summary>The pages of the open popups, the newest last.</summary>
        protected static List<System.Windows.FrameworkElement> OpenPopups
        {
            get { return VisualTreeHelper.GetOpenPopups().Select(p => (System.Windows.FrameworkElement)p.Child).ToList(); }
        }
    }
}
