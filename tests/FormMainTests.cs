/*
 * Tests drive FormMain through its real startup against a temporary data folder that the current
 * user's settings registry key is pointed at. Each test writes Folder.idx and mail.bmf pairs with
 * WriteFolder, shows the form with Start, and works its controls by name, mostly through Export,
 * which reads back the exported files. Start's timer closes every other open form and keeps its
 * caption in boxes, so error dialogs can be asserted without blocking. Dispose removes the topmost
 * registry key the constructor created, or writes back the saved DataDir and CurMBox values, and
 * then deletes the temporary folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace b2pmr
{
    // Drives FormMain as Program starts it, against a small mailbox in a temp folder that the
    // registry key points at. The key's own values are put back after each test.
    public class FormMainTests : IDisposable
    {
        const string KeyPath = @"Software\Rimarts\B2\Settings";
        /// <summary>
        /// Fixed send time written in hex into every index line; Export_WritesShiftJisFilePerFolder
        /// converts it with FromUnixTimeSeconds to build the expected 送信日時 line.
        /// </summary>
        const long Time = 0x5F5E1000;
        /// <summary>
        /// Ends in the blank line that closes the header block; tests put extra header lines such
        /// as Subject or Content-Transfer-Encoding in front of it.
        /// </summary>
        const string Header = "From: yamada@example.jp\r\nContent-Type: text/plain; charset=ISO-2022-JP\r\n\r\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "b2pmr-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Topmost key on KeyPath that did not exist before the test, or null when the whole path
        /// already existed.
        /// </summary>
        readonly string createdKey;
        readonly object oldDataDir, oldCurMBox;
        readonly List<string> boxes = new List<string>();
        readonly string inbox;

        public FormMainTests()
        {
            // Keys are checked from parent to child, so the first missing one is the root of
            // everything CreateSubKey adds below. For example, if only Software\Rimarts exists,
            // createdKey is its B2 child, and deleting that tree removes nothing that was there
            // before.
            createdKey = new[] { @"Software\Rimarts", @"Software\Rimarts\B2", KeyPath }
                .FirstOrDefault(p => Registry.CurrentUser.OpenSubKey(p) == null);
            // GetValue gives null for an absent value, and SetKey later turns that null back into
            // a deletion.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                oldDataDir = key.GetValue("DataDir");
                oldCurMBox = key.GetValue("CurMBox");
            }
            inbox = Path.Combine(root, "user.mb", "!!!!Inbox");
            // The #Attach subfolder is created so the listing test can show that it is left out of
            // the folder list.
            Directory.CreateDirectory(Path.Combine(inbox, "#Attach"));
            SetKey(root, "user.mb");
        }

        public void Dispose()
        {
            // If the test created part of the path, that part is removed entirely; otherwise only
            // the two values are put back.
            if (createdKey != null) {
                Registry.CurrentUser.DeleteSubKeyTree(createdKey, false);
            }
            else {
                SetKey(oldDataDir, oldCurMBox);
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// A null value deletes the name, with no error if it is already absent; any other value is
        /// written. The same method therefore both sets test values and restores old ones.
        /// </summary>
        static void SetKey(object dataDir, object curMBox)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                foreach (var value in new[] { Tuple.Create("DataDir", dataDir), Tuple.Create("CurMBox", curMBox) }) {
                    if (value.Item2 == null) key.DeleteValue(value.Item1, false);
                    else key.SetValue(value.Item1, value.Item2);
                }
            }
        }

        /// <summary>
        /// Builds one index line of 13 fields joined by \x01: the hex start offset, the message
        /// file name (which defaults to "mail", matching mail.bmf), the subject, the sender, the
        /// hex time, the hex size and, last, the flag. Line(0x100, 0x20, "b", "0") begins
        /// "100\x011\x01mail\x01b".
        /// </summary>
        static string Line(long start, int size, string subject, string flag, string file = "mail")
        {
            return string.Join("\x01", start.ToString("X"), "1", file, subject, "山田 <yamada@example.jp>",
                "", "", "", Time.ToString("X"), "", "", size.ToString("X"), flag);
        }

        // Writes dir/Folder.idx and dir/mail.bmf, each message at its real offset and size.
        static void WriteFolder(string dir, params (string subject, string text, string flag)[] mails)
        {
            Directory.CreateDirectory(dir);
            var bmf = new MemoryStream();
            var idx = new StringBuilder();
            foreach (var mail in mails) {
                // Bodies are encoded in code page 50222 (ISO-2022-JP), matching Header's charset,
                // while the index is written in 932 (Shift_JIS).
                byte[] bytes = Encoding.GetEncoding(50222).GetBytes(mail.text);
                // The offset is the stream length before the write, so each message starts where
                // the previous one ends: a first mail of 40 bytes makes the second start at 0x28.
                idx.Append(Line(bmf.Length, bytes.Length, mail.subject, mail.flag)).Append("\r\n");
                bmf.Write(bytes, 0, bytes.Length);
            }
            File.WriteAllBytes(Path.Combine(dir, "mail.bmf"), bmf.ToArray());
            File.WriteAllText(Path.Combine(dir, "Folder.idx"), idx.ToString(), Encoding.GetEncoding(932));
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            // Single throws unless exactly one control with that name exists anywhere in the form,
            // so a renamed control fails the test.
            return (T)form.Controls.Find(name, true).Single();
        }

        // Shows the form so that Load runs. Any message box is closed and its caption kept.
        FormMain Start()
        {
            var guard = new Timer { Interval = 200, Enabled = true };
            guard.Tick += (s, e) => {
                // The open forms are copied with ToList before any is closed, because closing a
                // form changes Application.OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is FormMain)).ToList()) {
                    boxes.Add(box.Text);
                    box.Close();
                }
            };
            var form = new FormMain();
            // The timer lives only as long as the form, so it cannot close dialogs opened by a
            // later test.
            form.Disposed += (s, e) => guard.Dispose();
            form.Show();
            return form;
        }

        // Clicks スタート with the output folder set and returns each exported file's lines.
        Dictionary<string, string[]> Export(FormMain form, Action<FormMain> setUp = null)
        {
            // The output folder is inside root, so Dispose deletes it.
            string output = Path.Combine(root, "out");
            Find<TextBox>(form, "textBoxFolder").Text = output;
            setUp?.Invoke(form);
            Find<Button>(form, "buttonStart").PerformClick();
            // If no output folder was created, the result is empty; otherwise each file name maps
            // to its lines, read as code page 932.
            return Directory.Exists(output)
                ? Directory.GetFiles(output).ToDictionary(Path.GetFileName, f => File.ReadAllLines(f, Encoding.GetEncoding(932)))
                : new Dictionary<string, string[]>();
        }

        static string[] Subjects(string[] lines)
        {
            return lines.Where(l => l.StartsWith("Subject: ")).ToArray();
        }

        static string Setting(string name)
        {
            string value = ConfigurationManager.AppSettings[name];
            // A missing setting fails here instead of comparing against null.
            Assert.False(string.IsNullOrEmpty(value));
            return value;
        }

        [Fact]
        public void Start_ListsInboxThenSubfoldersWithoutAttach_FromFirstMailbox()
        {
            Directory.CreateDirectory(Path.Combine(inbox, "仕事"));
            // With CurMBox empty, the form has to find the mailbox in DataDir itself; user.mb is
            // the only one there.
            SetKey(root, "");

            using (FormMain form = Start()) {
                var list = Find<CheckedListBox>(form, "checkedListBoxDir");
                Assert.Equal(new[] { "受信箱", "仕事" }, list.Items.Cast<string>());
                // Any check_all value other than "0" means every folder starts checked.
                bool all = Setting("check_all") != "0";
                Assert.All(Enumerable.Range(0, list.Items.Count), i => Assert.Equal(all, list.GetItemChecked(i)));
                Assert.Empty(boxes);
            }
        }

        [Fact]
        public void Start_ShowsErrorBox_WithoutDataFolderOrMailbox()
        {
            // Two cases: no data folder at all, and a folder (the mailbox itself) that holds no
            // .mb mailbox. Each case should list nothing and show one エラー box.
            foreach (string dataDir in new[] { "", Path.Combine(root, "user.mb") }) {
                SetKey(dataDir, "");
                using (FormMain form = Start()) {
                    Assert.Empty(Find<CheckedListBox>(form, "checkedListBoxDir").Items);
                }
            }
            Assert.Equal(new[] { "エラー", "エラー" }, boxes);
        }

        [Fact]
        public void Export_WritesShiftJisFilePerFolder()
        {
            // The mail's own Subject line differs from its index subject, so the assertion below
            // shows that the exported Subject comes from the index.
            WriteFolder(inbox, ("会議のお知らせ", "Subject: kaigi\r\n" + Header + "明日は会議です。\r\n十時からです。\r\n", "0"));
            WriteFolder(Path.Combine(inbox, "仕事"), ("出張報告", Header + "大阪へ行きました。\r\n", "0"));

            Dictionary<string, string[]> files;
            // The mail client keeps its files open for writing while it runs.
            using (new FileStream(Path.Combine(inbox, "mail.bmf"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            using (FormMain form = Start()) {
                files = Export(form, f => Find<CheckBox>(f, "checkBoxSticky").Checked = false);
            }

            string sent = DateTimeOffset.FromUnixTimeSeconds(Time).LocalDateTime.ToString("yyyy年MM月dd日HH時mm分ss秒");
            Assert.Equal(new[] { "受信箱.txt", "仕事.txt" }.OrderBy(n => n), files.Keys.OrderBy(n => n));
            // Each file starts with a heading line ending " 取得". After it come From, 送信日時,
            // Subject, a blank line and the body; the message's own header lines are not copied.
            Assert.EndsWith(" 取得", files["受信箱.txt"][0]);
            Assert.Equal(new[] { "From: 山田 <yamada@example.jp>", "送信日時: " + sent, "Subject: 会議のお知らせ", "",
                "明日は会議です。", "十時からです。" }, files["受信箱.txt"].Skip(1));
            Assert.Equal(new[] { "From: 山田 <yamada@example.jp>", "送信日時: " + sent, "Subject: 出張報告", "",
                "大阪へ行きました。" }, files["仕事.txt"].Skip(1));
            Assert.Empty(boxes);
        }

        [Fact]
        public void Exit_EndsTheApplication()
        {
            var form = new FormMain();
            bool timedOut = false;
            // If the exit button does not end the loop, this closes the form after 10 s, so Run
            // returns and the test fails instead of hanging.
            var timeout = new Timer { Interval = 10000, Enabled = true };
            timeout.Tick += (s, e) => { timedOut = true; form.Close(); };
            form.Shown += (s, e) => Find<Button>(form, "buttonExit").PerformClick();

            Application.Run(form);
            timeout.Dispose();

            Assert.False(timedOut);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void Export_UnreadOnly_TakesFlagBit0AsRead()
        {
            // Flags 1 and 3 have bit 0 set and count as read; 2 and 0 are unread. Unread-only is
            // on by default.
            WriteFolder(inbox, ("read", Header + "a\r\n", "1"), ("unread", Header + "b\r\n", "2"),
                ("read too", Header + "c\r\n", "3"), ("unread too", Header + "d\r\n", "0"));

            using (FormMain form = Start()) {
                Assert.Equal(new[] { "Subject: unread", "Subject: unread too" }, Subjects(Export(form)["受信箱.txt"]));
                // This second export writes to the same output folder and replaces 受信箱.txt.
                var all = Export(form, f => Find<CheckBox>(f, "checkBoxUnread").Checked = false);
                Assert.Equal(4, Subjects(all["受信箱.txt"]).Length);
            }
        }

        [Fact]
        public void Export_Base64Message_WritesDeletedNoticeOnly()
        {
            WriteFolder(inbox,
                ("添付", "Content-Transfer-Encoding: base64\r\n" + Header + "GyRCOCtAUT1xGyhC\r\n", "0"),
                ("次", Header + "次のメール\r\n", "0"));

            using (FormMain form = Start()) {
                string[] lines = Export(form, f => Find<CheckBox>(f, "checkBoxSticky").Checked = false)["受信箱.txt"];
                // Skip(3) passes the heading, From and 送信日時 lines. The deleted notice replaces the
                // whole body and is followed directly by the next mail's From line.
                Assert.Equal(new[] { "Subject: 添付", "", Setting("message_deleted"), "From: 山田 <yamada@example.jp>" },
                    lines.Skip(3).Take(4));
                Assert.DoesNotContain("GyRCOCtAUT1xGyhC", lines);
                Assert.Equal("次のメール", lines.Last());
            }
        }

        [Fact]
        public void Export_StickyLine_OnlyWhenChecked_FromTextBox()
        {
            WriteFolder(inbox, ("件名", Header + "本文\r\n", "0"));

            using (FormMain form = Start()) {
                Assert.Equal(Setting("sticky"), Find<TextBox>(form, "textBoxSticky").Text);
                string[] lines = Export(form, f => Find<TextBox>(f, "textBoxSticky").Text = "手書きの付箋")["受信箱.txt"];
                Assert.Equal(new[] { "手書きの付箋", "From: 山田 <yamada@example.jp>" }, lines.Skip(1).Take(2));

                lines = Export(form, f => Find<CheckBox>(f, "checkBoxSticky").Checked = false)["受信箱.txt"];
                Assert.Equal("From: 山田 <yamada@example.jp>", lines[1]);
            }
        }

        [Fact]
        public void ReadFolderIdx_EndsAtNextStartInSameFile_OrStartPlusSize()
        {
            string idx = Path.Combine(root, "Folder.idx");
            // Expected ends, entry by entry. a ends at b's start, 0x100, because b is the next
            // entry in the same file and starts later. b has no later "mail" entry, so it ends at
            // 0x100+0x20. c's next "other" entry, d, starts earlier, so c falls back to
            // 0x180+0x30=0x1B0. d's next, e, starts at 0, giving 0x100+0x10. e is last, giving
            // 0x30.
            File.WriteAllText(idx, string.Join("\r\n", Line(0, 5, "a", "0"), Line(0x100, 0x20, "b", "0"),
                Line(0x180, 0x30, "c", "0", "other"), Line(0x100, 0x10, "d", "0", "other"), Line(0, 0x30, "e", "0", "other")),
                Encoding.GetEncoding(932));
            var mails = new ArrayList();

            // The form is never shown, so Load does not run; the private parser is called
            // directly.
            using (FormMain form = new FormMain()) {
                object ok = typeof(FormMain).GetMethod("readFolderIdx", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { root, idx, mails });
                Assert.True((bool)ok);
            }
            Assert.Equal(new[] { 0x100, 0x120, 0x1B0, 0x110, 0x30 }, mails.Cast<FormMain.MailData>().Select(m => m.end));
        }

        [Fact]
        public void Export_SkipsShortIndexLine_AndStopsWithErrorBoxOnBadHex()
        {
            WriteFolder(inbox, ("一通目", Header + "一\r\n", "0"), ("二通目", Header + "二\r\n", "0"));
            string idx = Path.Combine(inbox, "Folder.idx");
            string[] lines = File.ReadAllLines(idx, Encoding.GetEncoding(932));
            string shortLine = Line(0, 5, "短い行", "0");
            // The middle line loses its last field, the flag, and must be skipped while both full
            // entries are still exported.
            lines = new[] { lines[0], shortLine.Substring(0, shortLine.LastIndexOf('\x01')), lines[1] };
            File.WriteAllLines(idx, lines, Encoding.GetEncoding(932));
            string bad = Path.Combine(inbox, "壊れた");
            Directory.CreateDirectory(bad);
            // A flag that is not hex should stop that folder's export with one エラー box and produce
            // no file for it.
            File.WriteAllText(Path.Combine(bad, "Folder.idx"), Line(0, 5, "件名", "XYZ"), Encoding.GetEncoding(932));

            using (FormMain form = Start()) {
                var files = Export(form);
                Assert.Equal(new[] { "受信箱.txt" }, files.Keys);
                Assert.Equal(new[] { "Subject: 一通目", "Subject: 二通目" }, Subjects(files["受信箱.txt"]));
                Assert.Equal(new[] { "エラー" }, boxes);
                // After the error the start button is enabled again, so another export can be
                // started.
                Assert.True(Find<Button>(form, "buttonStart").Enabled);
            }
        }
    }
}
