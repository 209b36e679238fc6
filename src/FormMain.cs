/*
 * Exports mail messages from a local mailbox store into plain text files, one file per chosen
 * folder. On load it reads the store's data directory and current mailbox from the registry. It
 * then lists the inbox and its direct subfolders in a checked list, alongside a FolderData list
 * whose index values match the list positions. Start passes each checked folder's Folder.idx to
 * readFolderIdx, which builds MailData entries with byte ranges. The handler then cuts each
 * message out of its .bmf file and writes the sender, send time, subject and body lines to text.
 * App config values set the note text, output location, default check state and the text written
 * for base64 messages.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;                    // 入出力名前空間
using System.Text;
using Microsoft.Win32;

namespace b2pmr
{
    /// <summary>
    /// FormMain の概要の説明です。
    /// </summary>
    public class FormMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// One entry parsed from a Folder.idx line; start and end are byte offsets into the .bmf
        /// file named by fileName, which is stored without its extension.
        /// </summary>
        public class MailData
        {
            public int level;
            public string folderName;   // フォルダ名
            public string fileName;     // ファイル名
            public int start;           // 開始位置
            public int end;             // 終了位置

            public string title;        // タイトル
            public string from;         // 送信者
            public string sendTime;     // 送信時間

            public string data;
            public int size;
            public string flag;         // フラグ

            public bool isUnread;
        }
        /// <summary>
        /// One folder offered in the checked list; index is its item position in checkedListBoxDir
        /// and is used to read that item's check state.
        /// </summary>
        public class FolderData
        {
            public int index;           // 位置
            public string name;         // 名前
            public string fullPath;     // パス
            public bool isCheck;        // チェック
        }

        // folder.idx フィールド番号
        const int FIELD_ADDRESS = 0;
        /// <summary>
        /// Field positions after splitting an index line on the 0x01 character; numeric fields are
        /// hexadecimal text.
        /// </summary>
        const int FIELD_FILE = 2;
        const int FIELD_TITLE = 3;
        const int FIELD_FROM = 4;
        const int FIELD_SEND_TIME = 8;
        const int FIELD_SIZE = 11;
        const int FIELD_FLAG = 12;
        /// <summary>
        /// An index line needs more than this many fields to be used.
        /// </summary>
        const int FIELD_MAX = 12;

        /// <summary>
        /// Bit 0 of the flag field set means the message has been read.
        /// </summary>
        const int READ_FLAG = 0x0001;
    
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        /// 
        private System.Windows.Forms.CheckedListBox checkedListBoxDir;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonExit;
        private System.Windows.Forms.CheckBox checkBoxSticky;
        private System.Windows.Forms.TextBox textBoxSticky;
        private System.Windows.Forms.CheckBox checkBoxUnread;
        private System.Windows.Forms.ComboBox comboBoxDrive;
        private System.Windows.Forms.TextBox textBoxFolder;
        private System.Windows.Forms.Label labelFolder;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Values loaded from app config in the constructor and shown in the controls on load.
        /// </summary>
        private string strSticky;
        private string strOutputDrive;
        private string strOutputFolder;
        private bool isCheckAll;
        private string strMsgDeleted;

        /// <summary>
        /// Mailbox folder name under strDataDir, taken from the registry or from the first *.mb
        /// directory found.
        /// </summary>
        private string strCurMBox;
        private string strDataDir;
        /// <summary>
        /// Rebuilt for each folder that Start exports.
        /// </summary>
        private ArrayList mailDataList;
        /// <summary>
        /// Filled on load in the same order as checkedListBoxDir items, so index values stay
        /// aligned with item positions.
        /// </summary>
        private ArrayList folderList;

        /// <summary>
        /// 使用されているリソースに後処理を実行します。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.checkedListBoxDir = new System.Windows.Forms.CheckedListBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonExit = new System.Windows.Forms.Button();
            this.checkBoxSticky = new System.Windows.Forms.CheckBox();
            this.textBoxSticky = new System.Windows.Forms.TextBox();
            this.checkBoxUnread = new System.Windows.Forms.CheckBox();
            this.comboBoxDrive = new System.Windows.Forms.ComboBox();
            this.textBoxFolder = new System.Windows.Forms.TextBox();
            this.labelFolder = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // checkedListBoxDir
            // 
            this.checkedListBoxDir.CheckOnClick = true;
            this.checkedListBoxDir.FormattingEnabled = true;
            this.checkedListBoxDir.Location = new System.Drawing.Point(12, 12);
            this.checkedListBoxDir.Name = "checkedListBoxDir";
            this.checkedListBoxDir.Size = new System.Drawing.Size(268, 88);
            this.checkedListBoxDir.TabIndex = 0;
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(45, 231);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(75, 23);
            this.buttonStart.TabIndex = 6;
            this.buttonStart.Text = "スタート";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonExit
            // 
            this.buttonExit.Location = new System.Drawing.Point(181, 231);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(75, 23);
            this.buttonExit.TabIndex = 7;
            this.buttonExit.Text = "終了";
            this.buttonExit.UseVisualStyleBackColor = true;
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            // 
            // checkBoxSticky
            // 
            this.checkBoxSticky.AutoSize = true;
            this.checkBoxSticky.Checked = true;
            this.checkBoxSticky.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSticky.Location = new System.Drawing.Point(23, 133);
            this.checkBoxSticky.Name = "checkBoxSticky";
            this.checkBoxSticky.Size = new System.Drawing.Size(97, 16);
            this.checkBoxSticky.TabIndex = 2;
            this.checkBoxSticky.Text = "付箋文をつける";
            this.checkBoxSticky.UseVisualStyleBackColor = true;
            // 
            // textBoxSticky
            // 
            this.textBoxSticky.Location = new System.Drawing.Point(139, 131);
            this.textBoxSticky.Name = "textBoxSticky";
            this.textBoxSticky.Size = new System.Drawing.Size(141, 19);
            this.textBoxSticky.TabIndex = 3;
            // 
            // checkBoxUnread
            // 
            this.checkBoxUnread.AutoSize = true;
            this.checkBoxUnread.Checked = true;
            this.checkBoxUnread.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxUnread.Location = new System.Drawing.Point(23, 111);
            this.checkBoxUnread.Name = "checkBoxUnread";
            this.checkBoxUnread.Size = new System.Drawing.Size(121, 16);
            this.checkBoxUnread.TabIndex = 1;
            this.checkBoxUnread.Text = "未読のみを取得する";
            this.checkBoxUnread.UseVisualStyleBackColor = true;
            // 
            // comboBoxDrive
            // 
            this.comboBoxDrive.FormattingEnabled = true;
            this.comboBoxDrive.Location = new System.Drawing.Point(68, 164);
            this.comboBoxDrive.Name = "comboBoxDrive";
            this.comboBoxDrive.Size = new System.Drawing.Size(42, 20);
            this.comboBoxDrive.TabIndex = 4;
            // 
            // textBoxFolder
            // 
            this.textBoxFolder.Location = new System.Drawing.Point(116, 164);
            this.textBoxFolder.Name = "textBoxFolder";
            this.textBoxFolder.Size = new System.Drawing.Size(164, 19);
            this.textBoxFolder.TabIndex = 5;
            // 
            // labelFolder
            // 
            this.labelFolder.AutoSize = true;
            this.labelFolder.Location = new System.Drawing.Point(21, 168);
            this.labelFolder.Name = "labelFolder";
            this.labelFolder.Size = new System.Drawing.Size(41, 12);
            this.labelFolder.TabIndex = 8;
            this.labelFolder.Text = "保存先";
            // 
            // FormMain
            // 
            this.AcceptButton = this.buttonStart;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.labelFolder);
            this.Controls.Add(this.textBoxFolder);
            this.Controls.Add(this.comboBoxDrive);
            this.Controls.Add(this.checkBoxUnread);
            this.Controls.Add(this.textBoxSticky);
            this.Controls.Add(this.checkBoxSticky);
            this.Controls.Add(this.buttonExit);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.checkedListBoxDir);
            this.Name = "FormMain";
            this.Text = "b2pmr";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// FormMain のコンストラクタ
        /// </summary>
        public FormMain()
        {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();

            strSticky = ConfigurationSettings.AppSettings["sticky"];
            strOutputDrive = ConfigurationSettings.AppSettings["output_drive"];
            strOutputFolder = ConfigurationSettings.AppSettings["output_folder"];
            // A check_all value of "0" makes folders start unchecked; any other value makes them
            // start checked.
            isCheckAll = (0 == ConfigurationSettings.AppSettings["check_all"].CompareTo("0")) ? false : true;
            strMsgDeleted = ConfigurationSettings.AppSettings["message_deleted"];
            // With no configured drive, the drive of the current directory is used, e.g.
            // "C:\work\app" splits to "C:".
            if( null == strOutputDrive || 0 == strOutputDrive.Length ) {
                    strOutputDrive = System.Environment.CurrentDirectory.Split('\\')[0];
            }
        }

        /// <summary>
        /// フォーム初期化処理
        /// </summary>
        private void FormMain_Load(object sender, System.EventArgs e)
        {
            textBoxSticky.Text = strSticky;

            string[] drives = System.IO.Directory.GetLogicalDrives();
            foreach( string drive in drives ) {
                comboBoxDrive.Items.Add(drive);
                // Logical drives come back as "D:\" and so on; only the first letter is compared,
                // and the setting is uppercased first, so "d" matches "D:\".
                if(null != strOutputDrive && 0 < strOutputDrive.Length && drive[0] == strOutputDrive.ToUpper()[0]) {
                    comboBoxDrive.SelectedText = drive;
                }
            }
            textBoxFolder.Text = strOutputFolder;

            int index = 0;

            // レジスト取得
            RegistryKey RegKey =  Registry.CurrentUser.OpenSubKey(@"Software\Rimarts\B2\Settings", false);
            // The settings key is opened read-only; if it or the values below are missing, the
            // folder list stays empty.
            if( null == RegKey ) {
                MessageBox.Show("Becky!のレジストリが読み取れませんでした。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            strDataDir = (string)RegKey.GetValue("DataDir");
            if(null == strDataDir || 0 == strDataDir.Length){
                MessageBox.Show("Becky!のデータフォルダが見つかりませんでした。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RegKey.Close();
                return;
            }
            strCurMBox = (string)RegKey.GetValue("CurMBox");

            // With no current mailbox recorded, the first *.mb subdirectory of the data directory
            // is used, keeping only its name for the Combine below.
            if(null == strCurMBox || 0 == strCurMBox.Length) {
                string[] mbDirs = System.IO.Directory.GetDirectories(strDataDir, "*.mb");
                if(0 == mbDirs.Length) {
                    MessageBox.Show("Becky!のメールボックスフォルダが見つかりませんでした。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    RegKey.Close();
                    return;
                }
                strCurMBox = System.IO.Path.GetFileName(mbDirs[0]);
            }

            if(null == strCurMBox || 0 == strCurMBox.Length) {
                MessageBox.Show("", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RegKey.Close();
                return;
            }
            RegKey.Close();

            string mboxDir = System.IO.Path.Combine(strDataDir, strCurMBox);

            // The inbox is a fixed-name subfolder of the mailbox directory, and only its direct
            // subfolders are listed below.
            string inboxFolderPath = System.IO.Path.Combine(mboxDir, @"!!!!Inbox");

            folderList = new ArrayList();
            FolderData folderData = new FolderData();
            folderData.index = index++;
            folderData.fullPath = inboxFolderPath;
            folderData.name = "受信箱";
            folderData.isCheck = false;
            folderList.Add(folderData);
            folderData = null;

            // "受信箱"
            CheckState checkState;
            // The same check state set from check_all is applied to the inbox and to every
            // subfolder item.
            if(false == isCheckAll)  {
                checkState = CheckState.Unchecked;
            }
            else {
                checkState = CheckState.Checked;
            }
            checkedListBoxDir.Items.Add("受信箱", checkState);
            checkedListBoxDir.Focus();
            // Item 0 exists here because the inbox was added just above.
            checkedListBoxDir.SetSelected(0, true);

            string[] inboxDirList = System.IO.Directory.GetDirectories(inboxFolderPath);
            foreach( string inboxDir in inboxDirList ) {
                string strFolderName = System.IO.Path.GetFileName(inboxDir);
                // The "#Attach" subfolder is left out of both lists together, which keeps
                // FolderData.index equal to the list item position.
                if(0 != strFolderName.CompareTo("#Attach")) {
                    folderData = new FolderData();
                    folderData.index = index++;
                    folderData.fullPath = inboxDir;
                    folderData.name = strFolderName;
                    folderData.isCheck = false;
                    folderList.Add(folderData);
                    checkedListBoxDir.Items.Add(strFolderName, checkState);
                }
            }
        }

        /// <summary>
        /// Parses a Folder.idx file into MailData entries appended to the caller's list and fills
        /// in each entry's end offset. It returns false on any exception, such as a missing file or
        /// a non-hex field.
        /// </summary>
        private bool readFolderIdx(string strMBoxFolder, string strMBoxFile, ArrayList mailDataList)
        {
            string strLine;
            string[] strFields;
            MailData mailData;
            DateTime dt;
            int i;

            try {
                // The index file is read as code page 932 text.
                using(StreamReader sr = new System.IO.StreamReader(strMBoxFile, System.Text.Encoding.GetEncoding(932))) {
                    while(sr.Peek() >= 0) {
                        strLine = sr.ReadLine();
                        strFields = strLine.Split(Convert.ToChar(0x01));
                        // Lines without field FIELD_MAX, the highest one read, are skipped
                        // without notice.
                        if(strFields.Length > FIELD_MAX) {
                            mailData = new MailData();
                            mailData.folderName = strMBoxFolder;
                            mailData.fileName = strFields[FIELD_FILE];
                            mailData.title = strFields[FIELD_TITLE];
                            mailData.from = strFields[FIELD_FROM];
                            dt = new DateTime(1970, 1, 1);
                            int sendSeconds = int.Parse(strFields[FIELD_SEND_TIME], System.Globalization.NumberStyles.HexNumber);
                            // The send time is hex seconds since the 1970 epoch, e.g. "5F5E1000"
                            // is 1,600,000,000 seconds; ToLocalTime treats the unspecified epoch
                            // value as UTC.
                            dt = dt.AddSeconds(sendSeconds).ToLocalTime();
                            mailData.sendTime = string.Format("{0:D4}年{1:D2}月{2:D2}日{3:D2}時{4:D2}分{5:D2}秒", 
                                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                            mailData.start = int.Parse(strFields[FIELD_ADDRESS], System.Globalization.NumberStyles.HexNumber);
                            mailData.size = int.Parse(strFields[FIELD_SIZE], System.Globalization.NumberStyles.HexNumber);
                            mailData.flag = strFields[FIELD_FLAG];
                            // Unread when bit 0 of the hex flag is clear, e.g. flag "3" gives 3 &
                            // 1 = 1, read; flag "2" gives 0, unread.
                            mailData.isUnread = !Convert.ToBoolean(int.Parse(strFields[FIELD_FLAG], System.Globalization.NumberStyles.HexNumber) & READ_FLAG);

                            mailDataList.Add(mailData);
                        }
                    }
                    sr.Close();
                }

                // Each message is taken to end where the next index entry starts. If the next entry
                // is in another .bmf file, or starts at 0 or before this one, start plus size is
                // used instead.
                for(i = 0; i < mailDataList.Count - 1; i++) {
                    MailData curMailData = (MailData)mailDataList[i];
                    MailData nextMailData = (MailData)mailDataList[i + 1];
                    curMailData.end = nextMailData.start;
                    // For example, entries starting at 0x100 and 0x500 in the same file give the
                    // first an end of 0x500. With a different next file, or a next start of 0 or
                    // below 0x100, the end is 0x100 plus the size.
                    if(0 == curMailData.end || curMailData.end < curMailData.start || curMailData.fileName != nextMailData.fileName) {
                        curMailData.end = curMailData.start + curMailData.size;
                    }
                }
                // The last entry has no following entry, so its end is always start plus size.
                if(mailDataList.Count > 0) {
                    mailData = (MailData)mailDataList[mailDataList.Count - 1];
                    mailData.end =  mailData.start + mailData.size;
                }
            }
            catch {
                return false;
            }
            return true;
        }

        private void buttonExit_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        private void buttonStart_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.AppStarting;
            buttonStart.Enabled = false;

            // Each checked folder is exported completely before the next; a failure shows a
            // message and stops the remaining folders.
            foreach(FolderData data in folderList) {
                if(checkedListBoxDir.GetItemChecked(data.index) == true) {
                    string strMBoxFolder = data.fullPath;
                    string strMBoxFile = System.IO.Path.Combine(data.fullPath, "Folder.idx");

                    // The output directory is drive text combined with folder text, e.g. "D:\" and
                    // "mail" give "D:\mail", created if absent.
                    string strOutputPath = System.IO.Path.Combine(comboBoxDrive.Text, textBoxFolder.Text);
                    if(false == System.IO.Directory.Exists(strOutputPath)) {
                        try {
                            System.IO.Directory.CreateDirectory(strOutputPath);
                        }
                        catch {
                            System.Windows.Forms.MessageBox.Show("保存先が作成できません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            buttonStart.Enabled = true;
                            return;
                        }
                    }
                    // The text file is named from the folder name without its extension, e.g.
                    // "abc.xyz" becomes "abc.txt" in the output directory.
                    string strExportPath =  System.IO.Path.Combine(strOutputPath, System.IO.Path.GetFileNameWithoutExtension(data.name) + ".txt");

                    mailDataList = new ArrayList();
                    if(false == readFolderIdx(strMBoxFolder, strMBoxFile, mailDataList)) {
                        System.Windows.Forms.MessageBox.Show("メールの読み込みに失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                        buttonStart.Enabled = true;
                        return;
                    }

                    // Each run overwrites the folder's text file in code page 932, starting with a
                    // line stamped with the current time.
                    using(StreamWriter sw = new StreamWriter(strExportPath, false, System.Text.Encoding.GetEncoding(932))) {
                        DateTime dt = DateTime.Now;
                        sw.WriteLine(string.Format("{0:D4}年{1:D2}月{2:D2}日{3:D2}時{4:D2}分 取得", 
                            dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute));
                        foreach(MailData mailData in mailDataList) {
                            bool bOK = true;
                            // With the unread option checked, entries whose read bit is set are
                            // skipped.
                            if(checkBoxUnread.Checked && false == mailData.isUnread) {
                                bOK = false;
                            }
                            if(true == bOK) {
                                string strFile = System.IO.Path.Combine(mailData.folderName, mailData.fileName) + ".bmf";
                                byte[] mailBytes;
                                using(FileStream fs = new System.IO.FileStream(
                                        strFile,
                                        System.IO.FileMode.Open,
                                        System.IO.FileAccess.Read,
                                        System.IO.FileShare.ReadWrite
                                    )) {
                                    fs.Seek(mailData.start, System.IO.SeekOrigin.Begin);
                                    // Only the bytes between start and end are read, so the buffer
                                    // holds exactly one message.
                                    mailBytes = new byte[mailData.end - mailData.start];
                                    fs.Read(mailBytes, 0, mailData.end - mailData.start);
                                }
                                MemoryStream ms = new MemoryStream(mailBytes);
                                if(checkBoxSticky.Checked) {
                                    sw.WriteLine(textBoxSticky.Text);
                                }
                                sw.WriteLine("From: " + mailData.from);
                                sw.WriteLine("送信日時: " + mailData.sendTime);
                                sw.WriteLine("Subject: " + mailData.title + "\r\n");

                                // The message bytes are decoded with code page 50222.
                                using(StreamReader sr = new System.IO.StreamReader(ms, System.Text.Encoding.GetEncoding(50222))) {
                                    bool isHeader = true;
                                    while(true) {
                                        string strLine = sr.ReadLine();
                                        // Reading stops at the end of the bytes or at a line
                                        // beginning with a NUL character.
                                        if(null == strLine || (0 < strLine.Length && 0 == strLine[0])) {
                                            break;
                                        }
                                        else {
                                            // Header lines are not copied; the first empty line
                                            // ends the header and is not written either.
                                            if(true == isHeader) {
                                                if(0 == strLine.Length) {
                                                    isHeader = false;
                                                }
                                                // A message declaring base64 transfer encoding in
                                                // its header gets the configured deleted-message
                                                // text instead of a body.
                                                if(0 == strLine.CompareTo("Content-Transfer-Encoding: base64")) {
                                                    sw.WriteLine(strMsgDeleted);
                                                    break;
                                                }
                                            }
                                            else {
                                                sw.WriteLine(strLine);
                                                // Each body line is flushed as soon as it is
                                                // written.
                                                sw.Flush();
                                            }
                                        }
                                    }
                                    sr.Close();
                                }
                                ms.Close();
                            }
                        }
                        sw.Close();
                    }
                }
            }
            // Reached after all checked folders are written; restores the cursor and the Start
            // button that were changed at the beginning.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            buttonStart.Enabled = true;
        }


    }
}
