/*
 * The phone's part, to run the library here: an App whose resources hold the APP_ID TextBlock, a
 * frame, and a MainPage with one AdView per position. Standard input plays what the stand-ins
 * can't, the pages' scripts and the user; each view's events are written on standard output.
 *
 * Usage: Example APP_ID POSITION... (http_proxy pointing at the stand-in ad server)
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PelraLor.Ads.WindowsPhone7.WPF;

namespace Example
{
    public class App : Application
    {
        public App(string appId)
        {
            Resources.Add("APP_ID", new TextBlock { Text = appId });
        }
    }

    public class MainPage : PhoneApplicationPage
    {
        public readonly List<AdView> Views = new List<AdView>();
        private readonly Grid panel = new Grid();

        public MainPage(IEnumerable<string> positions)
        {
            Content = panel;
            ApplicationBar = new ApplicationBar();
            foreach (string position in positions)
            {
                AdView view = new AdView { AdPositionID = position };
                view.AdViewEvent += (sender, e) => Console.WriteLine("AdViewEvent " + position + " " + e.code + " " + e.description);
                view.AdViewFullscreenEvent += (sender, e) => Console.WriteLine("AdViewFullscreenEvent " + position + " " + e.fullscreen);
                // Once the probe page, the one page given as text, has loaded, it notifies the user agent.
                view.Loaded += (sender, e) => Browser(view).LoadCompleted += (browser, loaded) =>
                {
                    if (loaded.Uri == null) Browser(view).Notify(WebBrowser.UserAgent);
                };
                panel.Children.Add(view);
                Views.Add(view);
            }
        }

        /// <summary>The first web browser shown within element.</summary>
        public static WebBrowser Browser(DependencyObject element)
        {
            if (element is WebBrowser) return (WebBrowser)element;
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element))
                .Select(i => Browser(VisualTreeHelper.GetChild(element, i))).FirstOrDefault(b => b != null);
        }

        /// <summary>Plays one line of standard input; false when the app is to end.</summary>
        public bool Play(string line)
        {
            string[] command = line.Split(new[] { ' ' }, 2);
            FrameworkElement popup = VisualTreeHelper.GetOpenPopups().Select(p => p.Child).LastOrDefault() as FrameworkElement;
            switch (command[0])
            {
                case "quit": Application.Current.Terminate(); return false;
                case "popup": Browser(popup).Notify(command[1]); break;
                case "tap": ((Button)popup.FindName(command[1])).Tap(); break;
                case "back": PressBackKey(); break;
                case "portrait": ChangeOrientation(PageOrientation.Portrait); break;
                case "landscape": ChangeOrientation(PageOrientation.Landscape); break;
                case "hide": Views[0].Visibility = Visibility.Collapsed; break;
                case "show": Views[0].Visibility = Visibility.Visible; break;
                case "skip": Views[0].SkipCurrentFullscreenAd(); break;
                case "remove": panel.Children.Remove(Views[0]); break;
                default: Browser(Views[0]).Notify(line); break;
            }
            return true;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            App app = new App(args.Length > 0 ? args[0] : string.Empty);
            MainPage page = new MainPage(args.Skip(1));
            app.RootVisual = new PhoneApplicationFrame { Content = page };

            bool running = true;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string played = line;
                    page.Dispatcher.BeginInvoke(() => running = running && page.Play(played));
                }
                page.Dispatcher.BeginInvoke(() => running = running && page.Play("quit"));
            }) { IsBackground = true }.Start();

            page.Dispatcher.Run(() => !running, TimeSpan.FromDays(24));
        }
    }
}
