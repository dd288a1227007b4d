/*
 * Keeps a sorted list of folders to check and a destination folder, and hands them to a
 * CheckParameter dialog for a test run or a move run. Startup runs InitializeComponent, then
 * LoadFromConfig, which reads the shared Settings.Instance, restores the window placement and
 * options, and fills the list from CheckFolderList.txt through ListBoxTextLoad and
 * CheckListAddProc. Closing runs SaveToConfig and then ListBoxTextSave, so the options file and
 * the list file are written only when the window closes. Every step reports through WriteLog,
 * which needs TextBoxLog to exist before it is called.
 */
using Microsoft.WindowsAPICodePack.Dialogs;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace AITagChecker
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Must come first, because every later step writes to controls that
            // InitializeComponent creates, including TextBoxLog, which WriteLog uses.
            InitializeComponent();
            ButtonAdd.Focus();
            TextBoxLog.Text = string.Empty;
            ListBoxCheckList.Items.Clear();

            // Returns false when the settings are missing or unreadable, but the window still
            // opens with the values set in XAML.
            LoadFromConfig();
        }

        //
        // MainWindow.xamlの初期化
        // 設定ファイルからデータのロード
        //
        private bool LoadFromConfig()
        {
            // バージョン
            var info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string temp = info.ProductName + " ver " + info.FileVersion + "b";
            Settings.Instance.Version = temp;
            WriteLog(temp);

            // Setting ファイルの読込み
            string filename = Settings.GetConfigFilePath();
            // With no settings file, a fresh Settings object becomes the shared instance. The
            // folder list is not loaded on this path.
            if (!File.Exists(filename))
            {
                Settings.Instance = new Settings();
                WriteLog("settings not found: " + filename);
                return false;
            }

            // 設定データの読込み
            Settings config = Settings.ReadConfig();
            if (config == null)
            {
                WriteLog("Retry load settings: " + filename);
                // One retry after a blocking 500 ms wait on the UI thread, in case the file is
                // briefly unreadable. A second null result gives up and returns false.
                Task.Delay(500).Wait();
                config = Settings.ReadConfig();
                if (config == null)
                {
                    WriteLog("Restore settings: error");
                    WriteLog("Delete [AITagChecker.old] files <m(__)m>");
                    return false;
                }
            }
            // From here on, the loaded object replaces the shared Settings.Instance. Later code
            // that reads Settings.Instance sees these values.
            WriteLog("Restore settings...ok");


            // Settings とLocal値の初期化(基本パラメータ)
            Settings.Instance = config;

            // 画面位置/大きさの初期化
            if ((config.MainPosY >= 0) && (((config.MainPosY) + (config.MainHeight)) < SystemParameters.VirtualScreenHeight))
                this.Top = config.MainPosY;
            // Top and Left are applied only if the saved position is not negative and the window's
            // far edge stays inside the virtual screen. For example, X=1800 with width 300 on a
            // 1920-wide screen gives 2100, which is not less than 1920, so Left keeps its XAML
            // value.
            if ((config.MainPosX >= 0) && (((config.MainPosX) + (config.MainWidth)) < SystemParameters.VirtualScreenWidth))
                this.Left = config.MainPosX;
            // Height and width are used only if they are positive and no larger than the primary
            // work area. Otherwise the XAML size stays.
            if (config.MainHeight > 0)
                if (config.MainHeight <= SystemParameters.WorkArea.Height)
                    Height = config.MainHeight;
            if (config.MainWidth > 0)
                if (config.MainWidth <= SystemParameters.WorkArea.Width)
                    Width = config.MainWidth;

            Settings.Instance.LastDirectoryCheck = config.LastDirectoryCheck;
            // Copies the saved destination folder, save-prompt flag and subfolder flag into their
            // controls, so the controls match the settings.
            TextBoxMoveToDir.Text = Settings.Instance.LastDirectoryMoveTo = config.LastDirectoryMoveTo;
            Settings.Instance.IsWindowMaximized = config.IsWindowMaximized;
            Settings.Instance.IsUseDefaultTag = config.IsUseDefaultTag;
            CheckBoxUseSavePrompt.IsChecked = Settings.Instance.IsSaveParameters = config.IsSaveParameters;

            // [ ]サブフォルダー選択
            CheckBoxSubFolder.IsChecked = Settings.Instance.IsCheckSubFolder = config.IsCheckSubFolder;

            // Runs last, after the settings are in place. The list file is read from the
            // executable's folder, not from the settings.
            ListBoxTextLoad();
            return true;
        }


        //
        // 設定値の保存(ウインドの表示位置・大きさ)
        //  表示位置・ウインドの大きさ
        //  最大化ウインド
        //  デフォルトタグ
        //
        private void SaveToConfig()
        {
            // Switches to normal state before reading Top, Left, Height and Width, so the values
            // saved are those of the normal, non-maximized window.
            WindowState = WindowState.Normal;   // Prop save

            // 最大表示
            Settings.Instance.IsWindowMaximized
                = (WindowState == WindowState.Maximized) ? true : false;

            // These four values are what LoadFromConfig checks against the screen and work-area
            // size on the next start.
            Settings.Instance.MainPosY = Top;
            Settings.Instance.MainPosX = Left;
            Settings.Instance.MainHeight = Height;
            Settings.Instance.MainWidth = Width;

            // 普表示
            Settings.Instance.IsWindowMaximized
                = (WindowState == WindowState.Maximized) ? false : true;

            // [ ]デフォルト実装を用いる(標準タグを使用する)
            Settings.Instance.IsUseDefaultTag = true;

            // [ ]チェック条件を保存する
            Settings.Instance.IsSaveParameters = CheckBoxUseSavePrompt.IsChecked.Value;

            // [ ]サブフォルダー選択
            Settings.Instance.IsCheckSubFolder = CheckBoxSubFolder.IsChecked.Value;

            // Settingsファイルの保存
            Settings.WriteConfig();
            WriteLog("Option saved");
        }

        //
        // ウィンドクローズ時の処理
        //
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Settings are written first, then the folder list. Both happen on every close, with
            // no option to skip.
            SaveToConfig();
            ListBoxTextSave(ListBoxCheckList);
        }

        //
        // ファイルの保存先
        //
        private string GetFileName_CheckFolderList()
        {
            // 自身のファイル名 .exe .config
            string myEXEfile = Assembly.GetEntryAssembly().Location;

            //  CheckFolderList.txt ファイルの保存先
            string checkFolderListFile = Path.Combine(Path.GetDirectoryName(myEXEfile), "CheckFolderList.txt");
            // The list file always sits in the entry executable's own folder, whatever the
            // settings say.
            return checkFolderListFile;
        }

        //
        // [On Window Closing]Listboxの内容をテキストファイルに書込む
        //  CheckFolderList.txt
        //
        bool ListBoxTextSave(ListBox lb)
        {
            string checkFolderListFile = GetFileName_CheckFolderList();
            string temp = string.Empty;

            // Nothing to write and no old file, so it succeeds without touching the disk. An empty
            // list with an existing file goes on and overwrites that file with empty text, which
            // is how Clear or Delete becomes permanent.
            if (lb.Items.Count <= 0 && !File.Exists(checkFolderListFile)) return true;

            // CheckList のリストをファイル保存する
            foreach (string line in lb.Items)
                temp += line + Environment.NewLine;

            // Only UnauthorizedAccessException is caught here. Any other I/O exception leaves this
            // method uncaught.
            try
            {
                string dir = Path.GetDirectoryName(checkFolderListFile);
                if (!Directory.Exists(dir))
                {
                    // If the folder is missing, the user is asked first. Answering No logs the
                    // skip and returns false without writing anything.
                    if (MessageBox.Show("Make Folder？\n" + dir, "Question",
                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                    {
                        WriteLog("Skip Save File: " + checkFolderListFile);
                        return false;
                    }

                    DirectoryInfo info = new DirectoryInfo(dir);
                    info.Create();
                }

                // Deletes the old file, then writes one entry per line, each ending with
                // Environment.NewLine.
                if (File.Exists(checkFolderListFile))
                    File.Delete(checkFolderListFile);
                File.WriteAllText(checkFolderListFile, temp);
            }
            catch (UnauthorizedAccessException)
            {
                WriteLog("File Save Error: " + checkFolderListFile);
                return false;
            }

            return true;
        }

        //
        // [起動時]テキストファイルからListboxを作成する
        //  CheckFolderList.txt
        //
        void ListBoxTextLoad()
        {
            string checkFolderListFile = GetFileName_CheckFolderList();
            // Clears the list first, so loading twice does not leave stale entries.
            ListBoxCheckList.Items.Clear();
            WriteLog("ChekFolderList.txt...Load");

            try
            {
                if (!File.Exists(checkFolderListFile))
                {
                    WriteLog("File not found: " + checkFolderListFile);
                    return;
                }

                string txt = File.ReadAllText(checkFolderListFile);
                // Splits on Environment.NewLine and drops empty entries, so blank lines are
                // ignored. For example, "a\r\n\r\nb\r\n" gives ["a","b"] on Windows.
                string[] lines = txt.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                {
                    WriteLog("Data not found: " + checkFolderListFile);
                    return;
                }

                // ファイルからロードする
                foreach (string line in lines)
                {
                    // Each line goes through CheckListAddProc, so the loaded list ends up sorted
                    // and free of duplicates even if the file was not.
                    CheckListAddProc(line);
                }
            }
            catch (UnauthorizedAccessException)
            {
                WriteLog("Load error: " + checkFolderListFile);
            }

            // The "ok" message appears only when at least one folder was loaded.
            if (ListBoxCheckList.Items.Count > 0)
                WriteLog("ChekFolderList.txt...ok");
        }

        //
        // ログの表示
        //
        void WriteLog(string message)
        {
            DateTime dateTime = DateTime.Now;
            // Appends a timestamped line such as "2000/01/01 12:00:00: message" to the end of the
            // log box.
            TextBoxLog.Text += dateTime.ToString("yyyy/MM/dd HH:mm:ss") + ": " + message + "\n";
        }

        //
        // リストボックスに新しい文字列を挿入する(ソート付き)
        //
        void CheckListAddProc(string newdir)
        {
            // An empty list takes the new entry directly, since there is nothing to sort against
            // or duplicate.
            if (ListBoxCheckList.Items.Count < 1)
            {
                ListBoxCheckList.Items.Add(newdir);
                return;
            }

            // ソートして再登録
            List<string> list = new List<string>();
            // Rebuilds the whole list on each insert: the new entry plus all current items, sorted
            // with the default string comparer and then added back.
            list.Add(newdir);

            foreach (object obj in ListBoxCheckList.Items)
                list.Add(obj.ToString());

            list.Sort();
            ListBoxCheckList.Items.Clear();

            foreach (string obj in list)
            {
                // Skips any string already added. For example, adding "C:\b" to ["C:\b","C:\d"]
                // sorts to ["C:\b","C:\b","C:\d"] and re-adds only one "C:\b". The match is exact
                // and case-sensitive.
                if (ListBoxCheckList.Items.IndexOf(obj) <= -1)
                    ListBoxCheckList.Items.Add(obj);
            }
        }

        //
        // フォルダ選択ダイアログ[＋]
        //
        void CkeckFolderBrowserDialog()
        {
            string path = Settings.Instance.LastDirectoryCheck;
            // Paths shorter than four characters, such as "" or a bare drive root like "C:\", fall
            // back to the Pictures folder as the start location.
            string currentDir = path.Length < 4 ?
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) : path;

            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.Title = "Select Check Folder";
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = currentDir;

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Checks for duplicates before inserting, so a repeat pick only logs "Already
                    // included".
                    if (ListBoxCheckList.Items.IndexOf(dialog.FileName) < 0)
                    {
                        CheckListAddProc(dialog.FileName);
                    }
                    else
                        WriteLog("Already included: " + dialog.FileName);

                    // The picked folder is remembered even when it was a duplicate. It becomes the
                    // start location of the next dialog.
                    Settings.Instance.LastDirectoryCheck = dialog.FileName;
                }
            }
        }

        //
        // CHeckFolder の(+)ボタン
        //
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            CkeckFolderBrowserDialog();
        }

        //
        // CHeckFolder の(-) ボタン
        //  CheckListの項目を削除
        //
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so the button does nothing then. The
            // file changes only when the window closes.
            if (ListBoxCheckList.SelectedIndex >= 0)
                ListBoxCheckList.Items.RemoveAt(ListBoxCheckList.SelectedIndex);
        }

        //
        // CHeckFolder の(Clear) ボタン
        //  CheckListの項目を削除
        //
        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            // Empties only the on-screen list. ListBoxTextSave writes the empty file on close.
            ListBoxCheckList.Items.Clear();

        }

        //
        // ファイル移動先ディレクトリの選択
        //
        void MoveToFolderBrowserDialog()
        {
            string path = TextBoxMoveToDir.Text;
            // Same short-path rule as the check-folder dialog, but the fallback here is the user's
            // Documents folder.
            string currentDir = path.Length < 4 ?
                Environment.GetFolderPath(Environment.SpecialFolder.Personal) : path;

            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.Title = "Select Move to Destination  Folder";
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = currentDir;

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Updates both the text box and the setting. CheckParameters reads the text
                    // box, so typed edits count too.
                    TextBoxMoveToDir.Text = dialog.FileName;
                    Settings.Instance.LastDirectoryMoveTo = dialog.FileName;
                }
            }
        }

        //
        // MoveTo の＜＞ボタン(フォルダー選択)
        //
        private void ButtonSelectMoveToDir_Click(object sender, RoutedEventArgs e)
        {
            MoveToFolderBrowserDialog();
        }

        //
        // [Check]　ボタン
        //   検索開始(呼出し)
        //
        private void ButtonCheck_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("Check Parameter - Test");
            // false means a test run: the destination folder is not validated, but its text is
            // still passed on.
            CheckParameters(false);
        }

        //
        // [Check Move To] ボタン2
        //
        private void ButtonMoveTo_Click(object sender, RoutedEventArgs e)
        {
            WriteLog("Check Parameter - MoveTo");
            // true makes CheckParameters require an existing destination folder before anything
            // runs.
            CheckParameters(true);
        }

        //
        // Search呼出し ※(共通)
        //   パラメータのチェック
        //
        void CheckParameters(bool IsMoveTo)
        {
            string movetoDirectory = TextBoxMoveToDir.Text;
            if (IsMoveTo)
            {
                // A move run stops on an empty destination, a folder that does not exist, or any
                // exception while checking it. Each case writes its own log line.
                if (movetoDirectory.Length < 1)
                {
                    // error
                    WriteLog("-Interrupt: Please select a destination folder(Select button)");
                    return;
                }

                try
                {
                    if (!Directory.Exists(movetoDirectory))
                    {
                        WriteLog("-Interrupt: Folder not found. Please select a destination folder(Select button)");
                        return;
                    }
                }
                catch
                {
                    WriteLog("-Interrupt: Folder access error");
                    return;
                }
            }

            // Both modes stop when there are no folders to check.
            if (ListBoxCheckList.Items.Count < 1)
            {
                WriteLog("-Interrupt: Folder list is empty");
                return;
            }

            // チェック用フォルダ
            CheckParameter chkpara = new CheckParameter();

            // The mode, the destination text and the subfolder checkbox are copied into the dialog
            // before it is shown.
            chkpara.IsMoveTo = IsMoveTo;
            chkpara.movetoDirectory = movetoDirectory;
            chkpara.IsSubFolder = CheckBoxSubFolder.IsChecked.Value;

            // Every list entry is passed as a string, in the list's sorted order.
            foreach (string obj in ListBoxCheckList.Items)
            {
                chkpara.foldersLists.Add(obj);
            }
            // The result message is appended to the log only after ShowDialog returns.
            chkpara.ShowDialog();

            // チェック結果のログ表示
            TextBoxLog.Text += chkpara.message + "\n";
        }

        //
        // Window のダークモード対応
        //
        private void CheckBoxDarkmode_Checked(object sender, RoutedEventArgs e)
        {
            // 暗い背景・明るい文字
            Background = ListBoxCheckList.Background = TextBoxLog.Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
            // Sets light text on the window, the list, the log and the four checkboxes. The dark
            // background itself was set only on the window, the list and the log.
            foreach (Control c in new Control[] { this, ListBoxCheckList, TextBoxLog, CheckBoxSubFolder, CheckBoxDarkmode, CheckBoxUseDefParameters, CheckBoxUseSavePrompt })
                c.Foreground = Brushes.WhiteSmoke;
        }

        /// <summary>
        /// Undoes dark mode by removing the locally set brushes rather than by assigning new
        /// colors.
        /// </summary>
        private void CheckBoxDarkmode_Unchecked(object sender, RoutedEventArgs e)
        {
            // 標準の色に戻す
            foreach (Control c in new Control[] { this, ListBoxCheckList, TextBoxLog, CheckBoxSubFolder, CheckBoxDarkmode, CheckBoxUseDefParameters, CheckBoxUseSavePrompt })
            {
                // ClearValue drops the local value, so each control goes back to its style or
                // inherited brush. It clears Background on all seven controls, even the ones that
                // never got a dark background.
                c.ClearValue(BackgroundProperty);
                c.ClearValue(ForegroundProperty);
            }
        }

    }
}
