/*
 * Merges the Windows Favorites folder into the browser's Bookmarks JSON file for the current user,
 * after a Yes/No prompt. Main loads the file or builds three empty root folders, moves a fixed set
 * of bookmarks to the front of the bookmark bar, adds two renamed folders for specific Favorites
 * subfolders and then one folder holding the rest, and writes the file back. GetFavorites fills
 * each folder by recursion: it lays out entries in the order saved in the matching registry Order
 * value, then fills or appends them from the folders and .url files on disk. Main shares the
 * premierfolder list with GetFavorites so the top-level pass skips the subfolders already
 * imported. A registry value marks a finished run and changes the prompt next time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BookmarkImport.Models;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BookmarkImport
{
    class Program
    {
        /// <summary>
        /// Returns 1 only after the file is written and the marker is stored; a declined prompt or
        /// a caught read or write error returns 0 and skips the marker.
        /// </summary>
        static int Main(string[] args)
        {
            bool alreadyimported = false;
            // Only the presence of the ImportFavorites value counts; its stored data is never
            // read, so any value, even 0, selects the re-run prompt.
            RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Pelvitia\BookmarkImport");
            if (reg != null)
            {
                var iflag = reg.GetValue("ImportFavorites");
                reg.Close();
                if (iflag != null)
                {
                    alreadyimported = true;
                }
            }
            string message = "Internet Explorerのお気に入りをEdgeブラウザーで表示するように設定します。\nよろしい場合は「はい」をクリックしてください。";
            if (alreadyimported)
            {
                message = "すでに本ツールを実行済ですが、もう一度実行しますか？";
            }

            // Any answer other than Yes ends with 0 before the bookmarks file is touched.
            if (MessageBox.Show(message, "お気に入りインポートツール", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return 0;
            }

            // The path is fixed to the Default profile; when the file is missing, edgebm stays an
            // object with null roots, gets rebuilt below, and the writer later creates the file at
            // this path.
            string filefullpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\Edge\User Data\Default\Bookmarks";
            Bookmarks edgebm = new Bookmarks();
            if (File.Exists(filefullpath))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(filefullpath, Encoding.UTF8))
                    {
                        edgebm = JsonConvert.DeserializeObject<Bookmarks>(reader.ReadToEnd());
                    }
                }
                catch (Exception e)
                {
                    // A file that cannot be read or parsed ends the run with 0 and is left
                    // unchanged.
                    Console.WriteLine(e.Message);
                    return 0;
                }
            }
            // Roots are rebuilt both for a missing file and for JSON that lacks a roots object;
            // each of the three folders gets a date_added from GetChromeTimestamp and a
            // date_modified of "0".
            if (edgebm.roots == null)
            {
                edgebm.roots = new bookmark();
                edgebm.roots.bookmark_bar = new datameta();
                edgebm.roots.bookmark_bar.children = new List<datameta>();
                edgebm.roots.bookmark_bar.date_added = GetChromeTimestamp();
                edgebm.roots.bookmark_bar.date_modified = "0";
                edgebm.roots.bookmark_bar.name = "お気に入りバー";
                edgebm.roots.bookmark_bar.source = "unknown";
                edgebm.roots.bookmark_bar.type = "folder";

                edgebm.roots.other = new datameta();
                edgebm.roots.other.children = new List<datameta>();
                edgebm.roots.other.date_added = GetChromeTimestamp();
                edgebm.roots.other.date_modified = "0";
                edgebm.roots.other.name = "その他のお気に入り";
                edgebm.roots.other.source = "unknown";
                edgebm.roots.other.type = "folder";

                edgebm.roots.synced = new datameta();
                edgebm.roots.synced.children = new List<datameta>();
                edgebm.roots.synced.date_added = GetChromeTimestamp();
                edgebm.roots.synced.date_modified = "0";
                edgebm.roots.synced.name = "モバイルのお気に入り";
                edgebm.roots.synced.source = "unknown";
                edgebm.roots.synced.type = "folder";

                // Version is set only here, so a loaded file keeps its own version.
                edgebm.version = 1;
            }
            // A loaded bookmark bar may have no children array; the list is created so the search
            // and insert below can run.
            if (edgebm.roots.bookmark_bar.children == null)
            {
                edgebm.roots.bookmark_bar.children = new List<datameta>();
            }

            //add jalvotia bookmarks
            string[,] fmvinfo = new[,] {
                { "FMVマイページ", "FMVマイページ", "https://portal.example/jump/migration/br/mypage.html" },
                { "FMVゲーム", "FMVゲーム", "https://portal.example/jump/migration/br/game.html" },
                { "富士通ショッピングサイト [WEB MART]", "富士通ショッピングサイト [WEB MART]", "https://portal.example/jump/migration/br/webmart.html" },
                { "Amazon.co.jp(アマゾンジャパン)：通販 - ファッション、家電から食品まで", "Amazon.co.jp(アマゾンジャパン)：通販 - 本、ファッション、家電から食品まで", "https://portal.example/jump/migration/br/amazon.html" },
                { "【楽天gateway】楽天のまとめサービス", "【楽天市場】日本最大級のオンラインショッピングモール", "https://portal.example/jump/migration/br/rakuten.html" }
            };
            // fmvbookmarks collects the rows of fmvinfo in table order. Column 0 is the name
            // searched for among existing bar entries, column 1 the name given to a new entry and
            // column 2 its URL.
            List<datameta> fmvbookmarks = new List<datameta>();
            for (int i = 0; i < fmvinfo.GetLength(0); i++)
            {
                bool addbm = true;
                // Searches from the end, so the last entry with that name is taken; it is removed
                // from the bar so it does not appear twice once the collected list is inserted at
                // the front.
                for (int j = edgebm.roots.bookmark_bar.children.Count - 1; j >= 0; j--)
                {
                    if (edgebm.roots.bookmark_bar.children[j].name == fmvinfo[i, 0])
                    {
                        Console.WriteLine("already exist: " + edgebm.roots.bookmark_bar.children[j].name);
                        addbm = false;
                        fmvbookmarks.Add(edgebm.roots.bookmark_bar.children[j]);
                        //add fre bookmarks after pre bookmarks
                        edgebm.roots.bookmark_bar.children.Remove(edgebm.roots.bookmark_bar.children[j]);
                        break;
                    }
                }
                if (addbm)
                {
                    // A new entry has no id or date_modified; both stay null and are left out of
                    // the written JSON.
                    datameta newbm = new datameta();
                    newbm.date_added = GetChromeTimestamp();
                    newbm.name = fmvinfo[i, 1];
                    newbm.show_icon = false;
                    newbm.source = "import_fre";
                    newbm.type = "url";
                    newbm.url = fmvinfo[i, 2];

                    fmvbookmarks.Add(newbm);
                    Console.WriteLine(fmvinfo[i, 1]);
                }
            }
            // Example: a bar holding X plus a match for the second row becomes the five table rows
            // in order, with the matched entry in the second slot, followed by X.
            edgebm.roots.bookmark_bar.children.InsertRange(0, fmvbookmarks);

            //add IE bookmarks
            string IEfavroot = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            // These names go into the static premierfolder list so the top-level GetFavorites call
            // below skips them, since they are imported separately under the new names in the
            // second column of FMVfolders.
            premierfolder.Add("mironex お勧めのサイト");
            premierfolder.Add("mironex パソコン活用サイト");
            string[,] FMVfolders = new[,]{
                { "mironex お勧めのサイト", "JALVOTIA おすすめサイト" },
                { "mironex パソコン活用サイト", "JALVOTIA パソコン活用サイト" }
                };

            // Each listed Favorites subfolder that exists is appended to the bar as a folder with
            // its new name, and is filled from disk using the MenuOrder registry key under its
            // original name.
            for (int i = 0; i < FMVfolders.GetLength(0); i++)
            {
                string path = IEfavroot + @"\" + FMVfolders[i, 0];
                if (Directory.Exists(path))
                {
                    var datam = new datameta();
                    datam.children = new List<datameta>();
                    datam.date_added = GetChromeTimestamp();
                    datam.date_modified = GetChromeTimestamp();
                    datam.name = FMVfolders[i, 1];
                    datam.source = "import_fre";
                    datam.type = "folder";
                    edgebm.roots.bookmark_bar.children.Add(datam);

                    string regpath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Favorites\" + FMVfolders[i, 0];
                    GetFavorites(path, regpath, datam.children, false);
                }
            }
            // Everything else under Favorites goes into one folder appended after those, with
            // fskip true so the premierfolder subfolders are not repeated here.
            var favdatam = new datameta();
            favdatam.children = new List<datameta>();
            favdatam.date_added = GetChromeTimestamp();
            favdatam.date_modified = GetChromeTimestamp();
            favdatam.name = "Internet Explorerのお気に入り";
            favdatam.source = "import_fre";
            favdatam.type = "folder";
            edgebm.roots.bookmark_bar.children.Add(favdatam);

            string regpath2 = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MenuOrder\Favorites";
            GetFavorites(IEfavroot, regpath2, favdatam.children, true);

            //write json file
            string json = JsonConvert.SerializeObject(edgebm, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            try
            {
                // Overwrites the whole file, since append is false, with indented JSON from which
                // null, false and zero values are dropped, such as unset ids and every show_icon
                // of false.
                using (StreamWriter writer = new StreamWriter(filefullpath, false, Encoding.UTF8))
                {
                    writer.Write(json);
                }
            }
            catch (Exception e)
            {
                // A write failure, such as a missing profile folder, returns 0 before the marker
                // is stored, so the next run still shows the first-time prompt.
                Console.WriteLine(e.Message);
                return 0;
            }

            // CreateSubKey opens or creates the key; the marker is set only after the file was
            // written.
            RegistryKey regw = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Pelvitia\BookmarkImport", true);
            if (regw != null)
            {
                regw.SetValue("ImportFavorites", 1);
                regw.Close();
            }
            MessageBox.Show("インポートが正しく行われました。", "お気に入りインポートツール", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return 1;
        }

        /// <summary>
        /// Names of Favorites subfolders imported separately; read only when fskip is true, which
        /// Main passes only for the top-level call.
        /// </summary>
        static List<string> premierfolder = new List<string>();
        /// <summary>
        /// Appends to data the folders and url entries under rootfolder, ordered by the registry
        /// Order value under rootreg where one exists. It first places name-only placeholders from
        /// that value, then fills matching placeholders or appends new entries from subfolders,
        /// recursing with rootreg extended by the folder name, and from .url files, and finally
        /// drops every entry that never received a date_added. Example: Order listing B.url then
        /// folder A, with A, B.url and C.url on disk, yields B, A, C.
        /// </summary>
        static void GetFavorites(string rootfolder, string rootreg, List<datameta> data, bool fskip)
        {
            List<datameta> list = new List<datameta>();

            // A missing key or Order value leaves list empty, so only the sorted disk order is
            // used.
            RegistryKey regr = Registry.CurrentUser.OpenSubKey(rootreg);
            if (regr != null)
            {
                Console.WriteLine("Reg exist :{0}", rootreg);
                byte[] value = (byte[])regr.GetValue("Order");
                regr.Close();
                if (value != null)
                {
                    // The code reads a total size at byte 8 and an entry count at byte 16; entries
                    // start at byte 20, each beginning with its own size and then, at offset 4,
                    // the slot it goes into.
                    uint datasize = BitConverter.ToUInt32(value, 8);
                    uint count = BitConverter.ToUInt32(value, 16);
                    datameta[] dmlist = new datameta[count];
                    int offset = 20;
                    for (uint i = 0; i < count; i++)
                    {
                        uint itemsize = BitConverter.ToUInt32(value, offset);
                        uint position = BitConverter.ToUInt32(value, offset + 4);
                        // This value is replaced by the loop index, so such an entry keeps its
                        // place in reading order.
                        if (position == 4294967291u)
                        {
                            position = i;
                        }
                        // In the flags word at offset 10, bit value 2 marks a file entry and 4 a
                        // UTF-16 name; the name text starts at offset 22.
                        ushort flags = BitConverter.ToUInt16(value, offset + 10);
                        bool isfile = (flags & 2) == 2;
                        bool isutf16 = (flags & 4) == 4;
                        // Slots at or beyond count are skipped while offset still advances; a slot
                        // written twice keeps the later entry, and unfilled slots stay null and
                        // are removed below.
                        if (position < count)
                        {
                            string str;
                            if (isutf16)
                            {
                                //UTF-16
                                string utf16 = Encoding.Unicode.GetString(value, offset + 22, (int)itemsize - 22);
                                // The decoded span covers the rest of the entry, so the name is
                                // cut at the first NUL character.
                                int EOS = utf16.IndexOf('\0');
                                str = utf16.Substring(0, EOS);
                            }
                            else
                            {
                                //Japanese code page
                                int EOS = Array.IndexOf(value, (byte)0, offset + 22) - (offset + 22);
                                str = Encoding.GetEncoding(932).GetString(value, offset + 22, EOS);
                            }

                            dmlist[position] = new datameta();
                            if (isfile)
                            {
                                // File entries are stored with their extension, so the name drops
                                // it to match Path.GetFileNameWithoutExtension on the .url files
                                // below; Foo.url becomes Foo.
                                dmlist[position].name = Path.GetFileNameWithoutExtension(str);
                                dmlist[position].type = "url";
                            }
                            else
                            {
                                dmlist[position].name = str;
                                dmlist[position].type = "folder";
                            }
                            Console.WriteLine("{0}: {1}: {2}", isfile, position, str);
                        }
                        offset += (int)itemsize;
                        // Reading stops once offset reaches the size read at byte 8, even if fewer
                        // than count entries were read.
                        if (offset >= datasize)
                        {
                            break;
                        }
                    }
                    list.AddRange(dmlist);
                    // Placeholders carry only name and type; lacking a date_added, they are
                    // discarded at the end unless a folder or file on disk fills them.
                    list.RemoveAll(s => s == null || string.IsNullOrEmpty(s.name));
                }
            }

            try
            {
                // Subfolders are visited in default string order of their full paths, and
                // unmatched ones are appended after the placeholders; a failure here is printed
                // and the files below are still processed.
                foreach (string f in Directory.EnumerateDirectories(rootfolder).OrderBy(f => f))
                {
                    Console.WriteLine(f);
                    bool result = false;
                    datameta datam = null;
                    string foldertitle = Path.GetFileName(f);
                    // Only the top-level call passes fskip true, so premierfolder names are
                    // skipped directly under the Favorites root and kept deeper down.
                    if (fskip && premierfolder.Contains(foldertitle))
                    {
                        list.RemoveAll(s => s.type == "folder" && s.name == foldertitle);
                        Console.WriteLine("skip folder");
                    }
                    else
                    {
                        //check already exist
                        foreach (datameta dm in list)
                        {
                            // The type check keeps a url placeholder with the same name from being
                            // taken as a folder; the first matching placeholder is filled in place
                            // so its registry position is kept.
                            if (dm.type == "folder" && dm.name == foldertitle)
                            {
                                dm.children = new List<datameta>();
                                dm.date_added = GetChromeTimestamp();
                                dm.date_modified = GetChromeTimestamp();
                                dm.source = "import_fre";
                                result = true;
                                datam = dm;
                                break;
                            }
                        }
                        //add new
                        if (!result)
                        {
                            datam = new datameta();
                            datam.children = new List<datameta>();
                            datam.date_added = GetChromeTimestamp();
                            datam.date_modified = GetChromeTimestamp();
                            datam.name = foldertitle;
                            datam.source = "import_fre";
                            datam.type = "folder";
                            list.Add(datam);
                            Console.WriteLine(datam.name);
                        }

                        string searchpath = rootreg + @"\" + foldertitle;
                        // The registry path follows the folder nesting, so order is read per
                        // folder; the recursive call has its own error handling.
                        GetFavorites(f, searchpath, datam.children, false);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("EnumerateDirectories exception : {0}", e.Message);
            }
            try
            {
                foreach (string f in Directory.EnumerateFiles(rootfolder).OrderBy(f => f))
                {
                    Console.WriteLine(f);
                    bool result = false;
                    datameta datam = null;

                    // Only files whose extension is exactly .url, compared case-sensitively, are
                    // read; other files are ignored.
                    if (Path.GetExtension(f) == ".url")
                    {
                        string buf = "";
                        string url = "";

                        using (StreamReader reader = new StreamReader(f))
                        {
                            // Only the first line starting with URL= is used; a file without one
                            // leaves url empty and adds nothing.
                            while ((buf = reader.ReadLine()) != null)
                            {
                                if (buf.StartsWith("URL="))
                                {
                                    // A value that parses as an absolute URI is stored in
                                    // normalized form, which for a bare host adds a trailing
                                    // slash; anything else is percent-escaped as given.
                                    url = Uri.TryCreate(buf.Substring(4), UriKind.Absolute, out Uri uri) ? uri.AbsoluteUri : Uri.EscapeUriString(buf.Substring(4));
                                    break;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(url))
                            {
                                //check already exist
                                foreach (datameta dm in list)
                                {
                                    // Matching is by file name without extension against url
                                    // placeholders; the first match gets the URL and a date_added
                                    // so it survives the final filter.
                                    if (dm.type == "url" && dm.name == Path.GetFileNameWithoutExtension(f))
                                    {
                                        dm.date_added = GetChromeTimestamp();
                                        dm.show_icon = false;
                                        dm.source = "import_fre";
                                        dm.url = url;
                                        result = true;
                                        datam = dm;
                                        break;
                                    }
                                }
                                //add new
                                if (!result)
                                {
                                    datam = new datameta();
                                    datam.date_added = GetChromeTimestamp();
                                    datam.name = Path.GetFileNameWithoutExtension(f);
                                    datam.show_icon = false;
                                    datam.source = "import_fre";
                                    datam.type = "url";
                                    datam.url = url;
                                    list.Add(datam);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error opening or reading a file stops the remaining files of this folder, but
                // entries gathered so far are kept.
                Console.WriteLine("EnumerateFiles exception : {0}", e.Message);
            }

            // Removes placeholders never matched on disk; every entry created or filled above has
            // a date_added.
            list.RemoveAll(s => string.IsNullOrEmpty(s.date_added));
            // Results are appended, so each caller passes a freshly created children list.
            data.AddRange(list);
        }

        /// <summary>
        /// ToFileTime gives 100-nanosecond ticks since the Windows file-time epoch in UTC, and
        /// dividing by 10 gives microseconds: 133000000000000000 ticks become "13300000000000000".
        /// Each call reads the clock again, so date_added and date_modified set on adjacent lines
        /// may differ slightly.
        /// </summary>
        static string GetChromeTimestamp()
        {
            long tm = DateTimeOffset.Now.ToFileTime() / 10;
            return tm.ToString();
        }
    }
}
