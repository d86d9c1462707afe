/*
 * Runs the program's hidden Main and GetFavorites through reflection. Each test gets a throwaway
 * temp folder as its working directory, and current-user registry keys that the constructor and
 * Dispose both delete. Run drives Main by answering each message box from a queued list on a
 * WinForms timer, and records each box's text in shown for the tests to check in order. SetOrder
 * writes the binary Order value that GetFavorites reads to sort items. WriteEdge, Link and
 * WriteUrl build the Bookmarks JSON and the .url files that the import starts from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BookmarkImport.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace BookmarkImport.Tests
{
    // Main and GetFavorites share the process's environment, working directory and registry:
    // the tests of one class run one at a time.
    public class ProgramTests : IDisposable
    {
        const string FlagKey = @"SOFTWARE\Pelvitia\BookmarkImport";
        const string VendorOrderKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Favorites\mironex お勧めのサイト";
        const string TestOrderKey = @"Software\BookmarkImportIE.Tests";
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        static readonly Type program = typeof(Bookmarks).Assembly.GetType("BookmarkImport.Program");
        /// <summary>
        /// A fresh random folder for each test instance, since xUnit builds one instance per test;
        /// it becomes the working directory and the base of XDG_DATA_HOME.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Saved before the constructor changes the working directory, so Dispose can put it back.
        /// </summary>
        readonly string cwd = Environment.CurrentDirectory;
        /// <summary>
        /// Texts accumulate across every Run in one test, so when the first Run showed one box, the
        /// second Run's first box is shown[1].
        /// </summary>
        readonly List<string> shown = new List<string>();

        public ProgramTests()
        {
            // Deleting first clears keys left by an earlier run, so a leftover ImportFavorites
            // flag cannot change Main's first question.
            DeleteKeys();
            Directory.CreateDirectory(dir);
            // Where LocalApplicationData is taken from XDG_DATA_HOME, this puts BookmarksPath
            // inside dir.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            DeleteKeys();
            Directory.Delete(dir, true);
        }

        static void DeleteKeys()
        {
            foreach (string key in new[] { FlagKey, VendorOrderKey, TestOrderKey })
            {
                // With false, a missing key is no error, so this works whether or not a test
                // created the key.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        static string BookmarksPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\Edge\User Data\Default\Bookmarks";

        static Bookmarks Saved() => JsonConvert.DeserializeObject<Bookmarks>(File.ReadAllText(BookmarksPath));

        /// <summary>
        /// Name and url go in unescaped, so they must not hold quotes or backslashes.
        /// </summary>
        static string Link(string name, string url) => "{\"name\":\"" + name + "\",\"type\":\"url\",\"url\":\"" + url + "\"}";

        static void WriteEdge(string bar, string other) => File.WriteAllText(BookmarksPath,
            "{\"roots\":{\"bookmark_bar\":{\"children\":[" + bar + "],\"name\":\"お気に入りバー\",\"type\":\"folder\"}," +
            "\"other\":{\"children\":[" + other + "],\"name\":\"その他のお気に入り\",\"type\":\"folder\"}," +
            "\"synced\":{\"children\":[],\"name\":\"モバイルのお気に入り\",\"type\":\"folder\"}},\"version\":1}");

        /// <summary>
        /// A null url writes only the section header, which gives a shortcut with no URL line.
        /// </summary>
        static void WriteUrl(string path, string url) => File.WriteAllText(path, "[InternetShortcut]\r\n" + (url == null ? "" : "URL=" + url + "\r\n"));

        // Starts Main and answers its message boxes in turn (No: the cancel button; Yes or OK: the accept button),
        // keeping their texts in shown.
        int Run(params DialogResult[] answers)
        {
            var queue = new Queue<DialogResult>(answers);
            // A WinForms timer ticks through this thread's message loop, so it fires while a
            // message box shown by Main is pumping messages.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms)
                    {
                        // Only the first open form is answered on each tick, and the next box
                        // waits for a later tick. A box beyond the given answers makes Dequeue
                        // throw.
                        shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        (queue.Dequeue() == DialogResult.No ? box.CancelButton : box.AcceptButton).PerformClick();
                        return;
                    }
                };
                timer.Start();
                // Main gets an empty argument array; its int result, 0 or 1, is what the tests
                // check.
                return (int)program.GetMethod("Main", Hidden).Invoke(null, new object[] { new string[0] });
            }
        }

        // An Order value as GetFavorites reads it: its length at 8, the count at 16, and from 20 an entry an item:
        // the entry's length, the item's index, flags at 10 (2: a file, 4: UTF-16) and the name, ending in 0, at 22.
        // An item with no name is counted but has no entry.
        static void SetOrder(string key, params (string name, Encoding encoding)[] items)
        {
            // Worked example: one item ("Beta.url", Unicode) gives 18 name bytes (9 characters
            // with the terminator, 2 bytes each). That makes a 40-byte entry with flags 6, and a
            // 60-byte value with count 1.
            var value = new List<byte>(new byte[20]);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].name == null)
                {
                    continue;
                }
                byte[] name = items[i].encoding.GetBytes(items[i].name + "\0");
                var entry = new byte[22 + name.Length];
                BitConverter.GetBytes(entry.Length).CopyTo(entry, 0);
                BitConverter.GetBytes(i).CopyTo(entry, 4);
                entry[10] = (byte)((items[i].name.EndsWith(".url") ? 2 : 0) | (items[i].encoding == Encoding.Unicode ? 4 : 0));
                name.CopyTo(entry, 22);
                value.AddRange(entry);
            }
            byte[] order = value.ToArray();
            BitConverter.GetBytes(order.Length).CopyTo(order, 8);
            // The count is items.Length, not the number of entries written, so null-named items
            // still add to it.
            BitConverter.GetBytes(items.Length).CopyTo(order, 16);
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(key))
            {
                reg.SetValue("Order", order);
            }
        }

        static List<datameta> GetFavorites(string folder, bool fskip)
        {
            var data = new List<datameta>();
            // The private method fills data instead of returning it, and it is handed
            // TestOrderKey, so SetOrder(TestOrderKey, ...) steers its sort.
            program.GetMethod("GetFavorites", Hidden).Invoke(null, new object[] { folder, TestOrderKey, data, fskip });
            return data;
        }

        [Fact]
        public void NoChangesNothingAndTheQuestionTellsOfAnEarlierRun()
        {
            Assert.Equal(0, Run(DialogResult.No));
            Assert.StartsWith("Internet Explorerのお気に入りをEdgeブラウザーで表示するように設定します。", shown[0]);
            Assert.False(File.Exists(BookmarksPath));
            Assert.Null(Registry.CurrentUser.OpenSubKey(FlagKey));

            // With ImportFavorites set, Main asks instead whether to run again, and shown[1] is
            // the second Run's only box.
            Registry.CurrentUser.CreateSubKey(FlagKey).SetValue("ImportFavorites", 1);
            Assert.Equal(0, Run(DialogResult.No));
            Assert.Equal("すでに本ツールを実行済ですが、もう一度実行しますか？", shown[1]);
            Assert.False(File.Exists(BookmarksPath));
        }

        [Fact]
        public void KeepsEdgesBookmarksAndStartsTheRootsWithoutThem()
        {
            // Existing bar and other entries must survive the import.
            WriteEdge(Link("Mine", "https://mine.example/"), Link("Other", "https://other.example/"));
            Run(DialogResult.Yes, DialogResult.OK);
            bookmark kept = Saved().roots;
            Assert.Contains(kept.bookmark_bar.children, c => c.name == "Mine" && c.url == "https://mine.example/");
            Assert.Equal("https://other.example/", kept.other.children.Single().url);

            // With unreadable JSON, Main stops after the first Yes, returns 0 and leaves the file
            // as it was; the single answer means no second box may appear.
            File.WriteAllText(BookmarksPath, "{ not json");
            Assert.Equal(0, Run(DialogResult.Yes));
            Assert.Equal("{ not json", File.ReadAllText(BookmarksPath));

            // With no file at all, Main builds the three roots with their display names and
            // version 1.
            File.Delete(BookmarksPath);
            Run(DialogResult.Yes, DialogResult.OK);
            Bookmarks made = Saved();
            Assert.Equal(new[] { "お気に入りバー", "その他のお気に入り", "モバイルのお気に入り" }, new[] { made.roots.bookmark_bar.name, made.roots.other.name, made.roots.synced.name });
            Assert.Empty(made.roots.other.children);
            Assert.Equal(1, made.version);
        }

        [Fact]
        public void PutsTheVendorBookmarksFirstAndMovesOneAlreadyThere()
        {
            // The second link shares its name with one of the fixed links that the import adds.
            WriteEdge(Link("Mine", "https://mine.example/") + "," + Link("FMVゲーム", "https://game.example/"), "");
            Run(DialogResult.Yes, DialogResult.OK);
            List<datameta> bar = Saved().roots.bookmark_bar.children;
            // Five fixed links come first, then the user's own entries, then the imported
            // favorites folder, and the shared name appears only once.
            Assert.Equal(new[] {
                "FMVマイページ", "FMVゲーム", "富士通ショッピングサイト [WEB MART]",
                "Amazon.co.jp(アマゾンジャパン)：通販 - 本、ファッション、家電から食品まで", "【楽天市場】日本最大級のオンラインショッピングモール",
                "Mine", "Internet Explorerのお気に入り" }, bar.Select(c => c.name));
            // The moved entry keeps the URL it had in the bar.
            Assert.Equal("https://game.example/", bar[1].url);
            Assert.Equal("https://portal.example/jump/migration/br/mypage.html", bar[0].url);
        }

        [Fact]
        public void ImportsTheVendorFolderInItsMenuOrder()
        {
            // The path is rooted without a drive, so Path.Combine keeps it and these files land at
            // the root of the working directory's drive.
            string vendor = @"\mironex お勧めのサイト";
            Directory.CreateDirectory(Path.Combine(vendor, "Sub"));
            WriteUrl(Path.Combine(vendor, "Sub", "Gamma.url"), "https://gamma.example/a b");
            WriteUrl(Path.Combine(vendor, "Alpha.url"), "https://alpha.example/");
            WriteUrl(Path.Combine(vendor, "Beta.url"), "https://beta.example/?q=a%26b");
            // This shortcut has no URL line and does not appear among the imported folder's three
            // children.
            WriteUrl(Path.Combine(vendor, "NoUrl.url"), null);
            // The Order lists Beta, Sub and Alpha, but not NoUrl.
            SetOrder(VendorOrderKey, ("Beta.url", Encoding.Unicode), ("Sub", Encoding.Unicode), ("Alpha.url", Encoding.Unicode));

            Run(DialogResult.Yes, DialogResult.OK);
            // Index 5 is the slot just after the five fixed links.
            datameta folder = Saved().roots.bookmark_bar.children[5];
            Assert.Equal("JALVOTIA おすすめサイト", folder.name);
            // The .url extension is dropped from the names, and the children follow the Order
            // rather than the file names.
            Assert.Equal(new[] { "Beta", "Sub", "Alpha" }, folder.children.Select(c => c.name));
            // The space is percent-encoded, while the %26 already in Beta's URL stays as written.
            Assert.Equal("https://gamma.example/a%20b", folder.children[1].children.Single().url);
            Assert.Equal("https://beta.example/?q=a%26b", folder.children[0].url);
        }

        [Fact]
        public void GetFavoritesSkipsTheVendorFoldersAndFollowsTheOrder()
        {
            ((List<string>)program.GetField("premierfolder", Hidden).GetValue(null)).AddRange(new[] { "mironex お勧めのサイト", "mironex パソコン活用サイト" });
            // This folder is named in premierfolder, so fskip true leaves it out. premierfolder is
            // static and keeps these names for later tests in the same process.
            Directory.CreateDirectory(Path.Combine(dir, "mironex お勧めのサイト"));
            Directory.CreateDirectory(Path.Combine(dir, "Links", "Deep"));
            WriteUrl(Path.Combine(dir, "Links", "Deep", "Deep.url"), "https://deep.example/");
            WriteUrl(Path.Combine(dir, "Able.url"), "https://able.example/");
            WriteUrl(Path.Combine(dir, "Zeta.url"), "https://zeta.example/");
            // Index 0 has no entry, so Zeta sits at index 1.
            SetOrder(TestOrderKey, (null, null), ("Zeta.url", Encoding.Unicode));

            List<datameta> favorites = GetFavorites(dir, true);
            // Zeta comes first because the Order names it; Links and Able, which it does not name,
            // follow.
            Assert.Equal(new[] { "Zeta", "Links", "Able" }, favorites.Select(c => c.name));
            // Links is read recursively: its Deep folder holds Deep.url.
            Assert.Equal("https://deep.example/", favorites[1].children.Single().children.Single().url);
        }

        [Fact]
        public void OrderNamesInCodePage932KeepTheirPlace()
        {
            Encoding shiftJis = Encoding.GetEncoding(932);
            Directory.CreateDirectory(Path.Combine(dir, "ニュース"));
            Directory.CreateDirectory(Path.Combine(dir, "Tools"));
            WriteUrl(Path.Combine(dir, "Beta.url"), "https://beta.example/");
            WriteUrl(Path.Combine(dir, "アルファ.url"), "https://alpha.example/");
            // Entries without flag 4 hold Shift-JIS names; they must match the folder and file
            // names on disk and keep positions 1 and 2.
            SetOrder(TestOrderKey, ("Beta.url", Encoding.Unicode), ("ニュース", shiftJis), ("アルファ.url", shiftJis), ("Tools", Encoding.Unicode));

            // fskip is false here, so no folder is skipped.
            Assert.Equal(new[] { "Beta", "ニュース", "アルファ", "Tools" }, GetFavorites(dir, false).Select(c => c.name));
        }

        [Fact]
        public void SavesAndRecordsTheRunOrSaysWhyNot()
        {
            // A directory at the Bookmarks path makes saving fail, so Main returns 0 after a
            // single Yes and sets no flag.
            Directory.CreateDirectory(BookmarksPath);
            Assert.Equal(0, Run(DialogResult.Yes));
            Assert.Null(Registry.CurrentUser.OpenSubKey(FlagKey));
            Directory.Delete(BookmarksPath);

            // A successful save returns 1, ends with the success box and sets ImportFavorites to
            // 1.
            Assert.Equal(1, Run(DialogResult.Yes, DialogResult.OK));
            Assert.Equal("インポートが正しく行われました。", shown.Last());
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(FlagKey).GetValue("ImportFavorites"));
            Assert.DoesNotContain("show_icon", File.ReadAllText(BookmarksPath));
        }
    }
}
