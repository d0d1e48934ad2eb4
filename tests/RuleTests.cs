/*
 * Checks the rules the ad view rests on, in two ways: helpers and settings are called directly,
 * while commands, popups and register replies go through a shown MainPage whose played input lines
 * are then matched against the captured standard output. Reflection reaches private fields so
 * timed rules can be tested without waiting. Two tests open their own loopback listeners and point
 * the proxy setting at them; the base constructor points it back at AdServer before the next test,
 * and Dispose puts the isolated store files back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using PelraLor.Ads.WindowsPhone7.WPF;
using Xunit;

namespace PelraLor.Tests
{
    /// <summary>The rules, branches and error paths the view rests on.</summary>
    public class RuleTests : PhoneTest
    {
        [Fact]
        public void GetStringField_prefers_the_spaced_marker_and_cuts_at_the_line_end()
        {
            // The spaced marker "a: " wins even though it sits inside "ba: 2" and the bare "a:1"
            // comes first, so the match is not tied to a line start.
            Assert.Equal("2", stringHelper.GetStringField("a:1\r\nba: 2", "a"));
            Assert.Equal("5", stringHelper.GetStringField("price: 5\r\nx", "price"));
            // A bare "\n" ends the value just as "\r\n" does, and a value on the last line runs to
            // the end of the text.
            Assert.Equal("v", stringHelper.GetStringField("x\nk:v\ny", "k"));
            Assert.Equal("5", stringHelper.GetStringField("x\r\nprice:5", "price"));
            // An absent key yields an empty string, not null.
            Assert.Equal(string.Empty, stringHelper.GetStringField("url: x", "fw"));
        }

        [Fact]
        public void ParameterParser_decodes_quoted_parts_and_empties_null()
        {
            // The input splits at every colon into seven parts, the trailing colon giving a last
            // empty one; only the fully quoted first part is decoded, "+" to a space and "%3A" to
            // a colon, "null" becomes empty, and the lone or unclosed quotes are kept as they are.
            Assert.Equal(new[] { "a:b c", string.Empty, "plain", "'x", string.Empty, "'", string.Empty }, ParameterParser.Parser("'a%3Ab+c':null:plain:'x::':"));
        }

        [Fact]
        public void Commands_split_at_one_or_two_part_prefixes_in_any_case()
        {
            // ShowAd waits for the ad page navigation first, so the register reply cannot land
            // between the plays below.
            ShowAd("SPLIT");
            Play("ADVIEW:_J:status");
            Assert.EndsWith("script eval status(\"0\")", LastLine);
            Play("storage:_b:'k':'v':set", "storage:_e", "storage:_h:count");
            Assert.EndsWith("script eval count(\"0\")", LastLine);
            string before = Output;
            // A prefix with no command part and an unknown command must both leave the output
            // unchanged.
            Play("adview", "adview:_z:x");
            Assert.Equal(before, Output);
        }

        [Fact]
        public void UpperCaseUrlEncode_gives_upper_case_escapes()
        {
            // Traced: space becomes "+", "/" becomes "%2F", "é" becomes its two UTF-8 bytes
            // "%C3%A9", and ":" becomes "%3A", all with upper-case hex.
            Assert.Equal("a+b%2F%C3%A9%3A", new AdView().UpperCaseUrlEncode("a b/é:"));
        }

        [Fact]
        public void AdInterval_is_clamped_to_20_to_600()
        {
            // 5 is raised to the floor of 20, 1000 is lowered to 600, and 45 is kept as set.
            AdView view = new AdView { AdInterval = 5 };
            Assert.Equal(20, view.AdInterval);
            view.AdInterval = 1000;
            Assert.Equal(600, view.AdInterval);
            view.AdInterval = 45;
            Assert.Equal(45, view.AdInterval);
        }

        [Fact]
        public void Login_url_is_kept_for_less_than_six_hours()
        {
            AdManager manager = new AdManager();
            FieldInfo stored = typeof(AdManager).GetField("dateTimeStoreLoginUrl", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(string.Empty, manager.GetLoginUrl());
            manager.SetLoginUrl("http://x/ad");
            // Backdating the stored time by reflection tests the limit without waiting: 5 hours 59
            // minutes keeps the url, while exactly 6 hours drops it.
            stored.SetValue(manager, DateTime.Now.AddHours(-6).AddMinutes(1));
            Assert.Equal("http://x/ad", manager.GetLoginUrl());
            stored.SetValue(manager, DateTime.Now.AddHours(-6));
            Assert.Equal(string.Empty, manager.GetLoginUrl());
        }

        [Fact]
        public void Frame_version_falls_back_to_0_0_0_and_max_size_has_a_floor()
        {
            LocalStorageHelper.DeleteFile(string.Empty, "Pelralor2LocalFrameVersion");
            Assert.Equal("0.0.0", LocalStorageHelper.GetLocalFrameVersion());
            LocalStorageHelper.SetLocalFrameVersion(string.Empty);
            Assert.Equal("0.0.0", LocalStorageHelper.GetLocalFrameVersion());

            // 500 lies under the floor, so 1000000 is read back; 2000000 is above it and kept.
            LocalStorageHelper.SetLocalStorageMaxSize(500);
            Assert.Equal(1000000, LocalStorageHelper.GetLocalStorageMaxSize());
            LocalStorageHelper.SetLocalStorageMaxSize(2000000);
            Assert.Equal(2000000, LocalStorageHelper.GetLocalStorageMaxSize());
        }

        [Fact]
        public void KeyValueDB_answers_disk_full_past_the_max_size()
        {
            // The floor from the test above applies here, so a first item of 1000001 characters is
            // still saved, and only the next write reports a full disk and stores nothing.
            LocalStorageHelper.SetLocalStorageMaxSize(0);
            Assert.Equal(StorageStatus.StorageSaveSucess, KeyValueDB.SetLocalStorageItem("big", new string('x', 1000001)));
            Assert.Equal(StorageStatus.StorageDiskFull, KeyValueDB.SetLocalStorageItem("more", "x"));
            Assert.Equal(string.Empty, KeyValueDB.GetLocalStorageItem("more"));
        }

        [Fact]
        public void Popup_opens_once_closes_on_back_until_presented_and_not_while_taken()
        {
            ShowAd("BACK");
            string open = "adview:_g:'x':0,0,480,800:10:0:any:popped";
            Play(open, "back");
            Assert.True(Until(() => OpenPopups.Count == 0));

            Play(open, open, "popup PelraLor2PopupViewDidPresent", "back");
            // The second open must not add a popup, and once presented, "back" must leave it open
            // for the whole half second.
            Assert.False(Until(() => OpenPopups.Count != 1, 0.5));
            Play("adview:_h");
            Assert.True(Until(() => OpenPopups.Count == 0));

            // After "_k:true" the same open command shows no popup.
            Play("adview:_k:true", open);
            Assert.Empty(OpenPopups);
        }

        [Fact]
        public void Register_answers_444_000_and_empty_url()
        {
            Show("NONE");
            Assert.True(Saw("AdViewEvent NONE EVENT_INVALIDAD No AD this session"));
            // The servers answer NONE and NEVER as the base class starts them; NONE leaves status
            // "000", NEVER sets "444".
            Assert.Equal("000", LocalStorageHelper.GetAdClientStatus());

            Show("NEVER");
            Assert.True(Saw("AdViewEvent NEVER EVENT_INVALIDAD NO AD always"));
            Assert.Equal("444", LocalStorageHelper.GetAdClientStatus());
            Show("LATER");
            Assert.True(Saw("AdViewEvent LATER EVENT_INVALIDAD NO AD always"));
            // Once the status is "444", a new position is refused without sending a register
            // request.
            Assert.DoesNotContain("?pos=LATER", Output);

            LocalStorageHelper.SetAdClientStatus("OK");
            UseServer(EmptyUrlServer());
            Show("EMPTY");
            // The request line seen here is printed by EmptyUrlServer, which shows that the
            // register request went out.
            Assert.True(Saw("GET http://appsrv1.service-b.example/cs2/TESTAPP?pos=EMPTY&"));
        }

        [Fact]
        public void PostData_sends_each_call_its_own_body()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UseServer(((IPEndPoint)listener.LocalEndpoint).Port);
            // Both posts are sent before any connection is accepted, so each body must travel with
            // its own request.
            PostData.Post("first=1", "http://appsrv1.service-a.example/post");
            PostData.Post("second=2", "http://appsrv1.service-a.example/post");
            string bodies = string.Empty;
            for (int i = 0; i < 2; i++)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    int length = 0;
                    // Headers are read up to the blank line, keeping Content-Length so that
                    // exactly the body is read.
                    for (string line = reader.ReadLine(); line != string.Empty; line = reader.ReadLine())
                    {
                        if (line.StartsWith("Content-Length:")) length = int.Parse(line.Substring(15));
                    }
                    char[] body = new char[length];
                    reader.ReadBlock(body, 0, length);
                    bodies += new string(body).Substring(0, 8);
                    // Answering closes each request, so the second connection can be accepted.
                    client.GetStream().Write("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8);
                }
            }
            Assert.Contains("first=1", bodies);
            Assert.Contains("second=2", bodies);
        }

        /// <summary>A listener behind the proxy setting whose replies carry no url.</summary>
        private static int EmptyUrlServer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream());
                        // The request line goes to standard output, where the base class captures
                        // it for Saw.
                        Console.WriteLine(reader.ReadLine());
                        while (reader.ReadLine() != string.Empty) { }
                        // The 8-byte body "spc: 1\r\n" matches Content-Length and holds no url
                        // field.
                        client.GetStream().Write("HTTP/1.1 200 OK\r\nContent-Length: 8\r\nConnection: close\r\n\r\nspc: 1\r\n"u8);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
