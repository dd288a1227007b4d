/*
 * Scans the folders the caller chose for PNG and JPEG files, decides for each one whether it
 * carries embedded text metadata, and can move the matching files through the Windows shell. The
 * caller fills foldersLists, IsSubFolder, IsMoveTo and movetoDirectory before showing the window.
 * The start handler lists files on the thread pool, tests each file with byte scans and a PNG
 * decoder check, and hands the hits to MoveToProc. IsInterrupt, set by the interrupt button, is
 * read between items in the listing, checking and verification loops. On closing, the final
 * counters are appended to message for the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System;
using System.ComponentModel;

using System.Linq;

/// <summary>
/// CheckParameter.xaml の相互作用ロジック
/// </summary>
namespace AITagChecker
{
    public partial class CheckParameter : Window
    {
        /// <summary>
        /// Cleared at each start and read only between items, so a click takes effect after the
        /// current folder or file finishes.
        /// </summary>
        private bool IsInterrupt = false;

        public List<string> foldersLists = new List<string>();
        /// <summary>
        /// filesLists and moveLists are cleared at every start; filesLists collects every candidate
        /// image and moveLists only the files that passed IsImgInfoExists.
        /// </summary>
        public List<string> filesLists = new List<string>();
        public List<string> moveLists = new List<string>();
        /// <summary>
        /// Collects the timestamped lines from WriteLog; the caller reads it after the window
        /// closes.
        /// </summary>
        public string message = string.Empty;

        public bool IsSubFolder = false;
        public bool IsMoveTo = false;
        public string movetoDirectory = string.Empty;


        // バッファーサイズ
        private const int BUFFER_PAD_32 = 32;
        private const int BUFFER_SIZE_4096 = 4096;
        /// <summary>
        /// Name suffixes combined with the chunk type names during the 4096-byte scan; the
        /// constructor fills this list.
        /// </summary>
        static private List<string> CheckTagList = new List<string>();

        // image file info tag
        const string DEF_TEXT = "tEXt";
        /// <summary>
        /// Chunk type name tried only when no tEXt-based pattern matches.
        /// </summary>
        const string DEF_TEXT_OLD_AUTOMATIC1111 = "iTXt";
        const string DEF_TEXT_EOT_IDAT = "IDAT";
        const int DEF_BUFF_MAX_SIZE = 65535;

        /// <summary>
        /// Only this many leading bytes are read for the JFIF, UNICODE and Adobe marker search.
        /// </summary>
        const int JFIF_CHECK_MAX_SIZE = 1024;
        const string DEF_JFIF = "JFIF";
        const string DEF_UNICODE = "UNICODE";

        /// <summary>
        /// Matched case-insensitively including its two leading spaces, so the line is found only
        /// when it is indented exactly this way in the embedded RDF text.
        /// </summary>
        const string DEF_ADOBE = "  <rdf:li xml:lang=\"x-default\">";

        public CheckParameter()
        {
            InitializeComponent();

            char[] delimiterChars = { ' ', ',', '.', ':', '\t' };
            // Splitting on the space, comma, period, colon and tab characters gives Parameters,
            // Description, Dream, sd-metadata and UNICODE; a hyphen is not a delimiter, so
            // sd-metadata stays whole.
            foreach (string tags in "Parameters,Description,Dream,sd-metadata,UNICODE".Split(delimiterChars))
            {
                CheckTagList.Add(tags);
            }
        }

        private void ButtonInterrupt_Click(object sender, RoutedEventArgs e)
        {
            IsInterrupt = true;
        }

        private void UpdateStatusCheckFolder(int now, int all)
        {
            CheckFolderStatus.Content = "( " + now.ToString() + "/ " + all.ToString() + ")";
        }

        private void UpdateStatusCheckFile(int now, int all)
        {
            CheckFileStatus.Content = "( " + now.ToString() + "/ " + all.ToString() + ")";
        }

        private void UpdateStatusMoveFile(int now, int all)
        {
            MoveFileStatus.Content = "( " + now.ToString() + "/ " + all.ToString() + ")";
        }
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            UpdateStatusCheckFolder(0, foldersLists.Count);

            // Without a move target, the move counters are dimmed and show "false" instead of a
            // count.
            if (!IsMoveTo)
            {
                MoveFileStatus.Content = "false";
                LabelMoveTo.IsEnabled = false;
                ProgressMove.IsEnabled = false;
                MoveFileStatus.IsEnabled = false;
            }

        }
        private void WriteLog(string mes)
        {
            DateTime dt = DateTime.Now;
            // Each call appends one line, prefixed with the local time in year/month/day
            // hour:minute:second form.
            message += dt.ToString("yyyy/MM/dd HH:mm:ss") + ": " + mes + "\n";
        }
        /// <summary>
        /// Runs however the window is closed. It records the last counter texts and tags the log
        /// with [Interrupt] if IsInterrupt is still set.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WriteLog("Check Folder Status: " + CheckFolderStatus.Content?.ToString());
            WriteLog("Check File Status: " + CheckFileStatus.Content?.ToString());
            WriteLog("Move File Status: " + MoveFileStatus.Content?.ToString());
            string st = IsInterrupt ? "[Interrupt]" : "[finish]";
            WriteLog(st);
        }
        /// <summary>
        /// Collects .png, .jpg and .jpeg paths in that order. Any exception, such as a missing or
        /// unreadable folder, ends the search and returns whatever was already collected.
        /// </summary>
        private List<string> GetFileListProc(string dir, bool isSub)
        {
            List<string> outList = new List<string>();

            try
            {
                SearchOption sOp = (isSub) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (string p in Directory.GetFiles(dir, "*.png", sOp))
                {
                    outList.Add(p);
                }
                foreach (string p in Directory.GetFiles(dir, "*.jpg", sOp))
                {
                    outList.Add(p);
                }
                foreach (string p in Directory.GetFiles(dir, "*.jpeg", sOp))
                {
                    outList.Add(p);
                }
            }
            catch
            {
            }
            return outList;
        }
        /// <summary>
        /// The directory walk runs on the thread pool, but the paths are appended after the await
        /// on the calling UI thread, so the shared list changes only there.
        /// </summary>
        private async Task GetFileList(List<string> sl, string dir, bool isSubFolder)
        {
            foreach (var v in await Task.Run(() => GetFileListProc(dir, isSubFolder)))
            {
                sl.Add(v);
            }
        }

        /// <summary>
        /// Compares bytes, each taken as one character, against tag without regard to case. A start
        /// position counts once at least the first tag.Length - 1 characters agree. The result lies
        /// one byte past the tag: "JFIF" at offset 6 gives 11. Returns -1 when nothing matches
        /// before bufsize - tag.Length - 1.
        /// </summary>
        static private int CheckParameterJFIF_Unicode(byte[] buf, string tag, int bufsize)
        {
            int index = -1;
            tag = tag.ToLower();
            int loopmax = bufsize - tag.Length - 1;
            for (int start = 0; start < loopmax; start++)
            {
                char[] tagChar = tag.ToCharArray();
                int i = 0;
                for (; i < tag.Length; i++)
                {
                    if (Char.ToLower((Char)buf[start + i]) != tagChar[i])
                        break;
                }

                if (i >= tag.Length - 1)
                {
                    index = start + tag.Length + 1;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Performs the same scan as CheckParameterJFIF_Unicode, but the result points directly
        /// after the tag; callers only test whether it is negative.
        /// </summary>
        private int CheckParameterXML_Adobe(byte[] buf, string tag, int bufsize)
        {
            int index = -1;
            tag = tag.ToLower();
            int loopmax = bufsize - tag.Length - 1;
            for (int start = 0; start < loopmax; start++)
            {
                char[] tagChar = tag.ToCharArray();
                int i = 0;
                for (; i < tag.Length; i++)
                {
                    if (Char.ToLower((Char)buf[start + i]) != tagChar[i])
                        break;
                }

                if (i >= tag.Length - 1)
                {
                    index = start + tag.Length;
                    break;
                }
            }
            return index;
        }

        private byte[,] UnicodeEofChar = { { 0x0f, 0xe3, 0x8c, 0x08 }, { 0xff, 0xdb, 0x00, 0x43 }, { 0xff, 0xc0, 0x00, 0x11 } };
        private int GetIndexOf_UnicodeEnd(byte[] buf, int startPos)
        {
            int index = -1;
            for (int loop = 0; loop < UnicodeEofChar.GetLength(0); loop++)
            {
                int loopmax = buf.Length - UnicodeEofChar.GetLength(1) - 1;
                loopmax = loopmax > DEF_BUFF_MAX_SIZE ? DEF_BUFF_MAX_SIZE : loopmax;
                for (int index1 = startPos; index1 < loopmax; index1++)
                {
                    int index2 = 0;
                    for (; index2 < UnicodeEofChar.GetLength(1); index2++)
                    {
                        if (buf[index1 + index2] != UnicodeEofChar[loop, index2])
                            break;
                    }
                    if (index2 >= UnicodeEofChar.GetLength(1))
                    {
                        index = index1;
                        break;
                    }
                }
                if (index >= 0)
                    break;
            }

            if (index < 0)
            {
                byte[] ch = { 0x0, 0x0 };
                int loopmax = buf.Length - ch.Length - 1;
                loopmax = loopmax > DEF_BUFF_MAX_SIZE ? DEF_BUFF_MAX_SIZE : loopmax;
                for (int index1 = startPos; index1 < loopmax; index1++)
                {
                    int index2 = 0;
                    for (; index2 < ch.Length; index2++)
                    {
                        if (buf[index1 + index2] != ch[index2])
                            break;
                    }
                    if (index2 >= ch.Length)
                    {
                        index = index1 - 4;
                        break;
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// Declared async but contains no await, so it completes synchronously. The checks run in
        /// order: markers in the first 1024 bytes, then the PNG decoder, then the chunk-name scan
        /// of the first 4096 bytes. The first definite answer is returned.
        /// </summary>
        async private Task<bool> IsImgInfoExists(string imgFilename)
        {
            // Get file exit
            try
            {
                if (!File.Exists(imgFilename))
                    return false;
            }
            catch
            {
                return false;
            }

            // Set file type
            String ext;
            ext = Path.GetExtension(imgFilename).ToLower();

            // check parameter by Unicode
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            {
                byte[] buf;
                int retsize;

                // open buffers of file
                try
                {
                    using (var fr = new FileStream(imgFilename, FileMode.Open, FileAccess.Read))
                    {
                        int size = (int)fr.Length;
                        buf = new byte[JFIF_CHECK_MAX_SIZE];
                        // retsize is the count actually read, which is below 1024 for a short
                        // file, and it bounds each scan that follows.
                        retsize = fr.Read(buf, 0, Math.Min(JFIF_CHECK_MAX_SIZE, size));
                    }
                }
                catch (IOException)
                {
                    return false;
                }

                // Both branches accept the same two markers, so a file passes here when UNICODE or
                // the Adobe line appears in its first 1024 bytes, whether JFIF is present or not.
                if (CheckParameterJFIF_Unicode(buf, DEF_JFIF, retsize) >= 0)
                {
                    if (CheckParameterJFIF_Unicode(buf, DEF_UNICODE, retsize) >= 0)
                    {
                        return true;
                    }
                    else if (CheckParameterXML_Adobe(buf, DEF_ADOBE, retsize) >= 0)
                    {
                        return true;
                    }
                }
                else if (CheckParameterJFIF_Unicode(buf, DEF_UNICODE, retsize) >= 0)
                {
                    return true;
                }
                else if (CheckParameterXML_Adobe(buf, DEF_ADOBE, retsize) >= 0)
                {
                    return true;
                }
            }

            // PNG decoder
            try
            {
                // If PngBitmapDecoder accepts the stream, the file is rejected when the codec is
                // not PNG or when the first frame or its metadata is missing. A decode exception,
                // as a JPEG causes, is swallowed and processing falls through to the chunk scan.
                using (var fileStream = new FileStream(imgFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        var img = new PngBitmapDecoder(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        if (!img.CodecInfo.FileExtensions.Contains("png"))
                            return false;
                        if (img.Frames[0] == null)
                            return false;
                        if (img.Frames[0].Metadata == null)
                            return false;
                    }
                    catch
                    {

                    }
                }
            }
            catch (IOException)
            {
                return false;
            }

            try
            {
                // Read info of image file by tag
                using (var fr = new FileStream(imgFilename, FileMode.Open, FileAccess.Read))
                {
                    int size = (int)fr.Length;
                    byte[] buf = new byte[size];
                    int retsize;
                    // Only the first 4096 bytes are read, so a text chunk that starts after them
                    // is not found.
                    retsize = fr.Read(buf, 0, Math.Min(BUFFER_SIZE_4096, size));

                    // by tag
                    if (IndexOfCheckParameter(buf, retsize, DEF_TEXT) < 0)
                    {
                        if (IndexOfCheckParameter(buf, retsize, DEF_TEXT_OLD_AUTOMATIC1111) < 0)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries each CheckTagList name appended to defText against the buffer, ignoring case; tEXt
        /// plus Parameters gives "textparameters". Scanning starts at offset 32 and stops before
        /// min(buffSize, 4096) minus the pattern length. A position counts once all but possibly
        /// the last character agree. The first matching name ends the search, and the result is one
        /// byte past the pattern.
        /// </summary>
        static private int IndexOfCheckParameter(byte[] buf, int buffSize, string defText)
        {
            int index = -1;

            foreach (string tag in CheckTagList)
            {
                string com_s = defText + tag;

                com_s = com_s.ToLower();

                int bufSize = (buffSize < BUFFER_SIZE_4096) ? buffSize : BUFFER_SIZE_4096;
                int loopmax = bufSize - com_s.Length;
                for (int start = BUFFER_PAD_32; start < loopmax; start++)
                {
                    char[] comChar = com_s.ToCharArray();
                    int i = 0;
                    for (; i < com_s.Length; i++)
                    {
                        if (Char.ToLower((Char)buf[start + i]) != comChar[i])
                            break;
                    }

                    if (i >= com_s.Length - 1)
                    {
                        index = start + com_s.Length + 1;
                        break;
                    }
                }
                if (index >= 0)
                    break;
            }
            return index;
        }

        /// <summary>
        /// Builds the list form SHFileOperation takes: each path ends with a null character and one
        /// more null closes the list, so sorted ["b", "a"] becomes "a\0b\0\0". The destination gets
        /// the same double terminator. Returns the shell's result, which is 0 on success, or -1
        /// when building or calling throws.
        /// </summary>
        private int MoveToProc(List<string> mList, string transDir)
        {
            try
            {
                mList.Sort();
                string filePath = "";
                foreach (string line in mList)
                {
                    filePath += line + "\0";
                }
                filePath += "\0";

                NativeMethods.SHFILEOPSTRUCT fileop = new NativeMethods.SHFILEOPSTRUCT();
                fileop.wFunc = NativeMethods.FileFuncFlags.FO_MOVE;
                fileop.pFrom = filePath;
                fileop.pTo = transDir + "\0\0";
                // No flag that suppresses the shell UI is set, so the shell may show its own
                // progress or confirmation dialogs while this synchronous call runs.
                fileop.fFlags = NativeMethods.FILEOP_FLAGS.FOF_ALLOWUNDO;
                fileop.ffAnyOperationsAborted = true;
                fileop.hNameMappings = IntPtr.Zero;
                fileop.lplpszProgressTitle = "MoveTo:";

                return NativeMethods.SHFileOperation(ref fileop);
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Runs up to three phases on the UI thread: listing files folder by folder, checking each
        /// file, and, when IsMoveTo is set, moving the hits and counting how many left their source
        /// paths. An interrupt during listing or checking restores the buttons and returns. Every
        /// other path ends with Start disabled and only Close available.
        /// </summary>
        async private void ButtonStert_Click(object sender, RoutedEventArgs e)
        {
            if (foldersLists.Count < 1)
            {
                LabelStatus.Content = "no folder";
                return;
            }

            //ループフラグFalse
            IsInterrupt = false;

            // 前回(中断)の一覧をクリア
            filesLists.Clear();
            moveLists.Clear();

            //ステータスを更新
            LabelStatus.Content = "Get List...";

            //ボタンを押せないようにする
            ButtonStert.IsEnabled = false;
            ButtonInterrupt.IsEnabled = true;
            ButtonClose.IsEnabled = false;

            // プログレスバーの状態をリセット
            ProgressFolder.Minimum = 0;
            ProgressFolder.Maximum = 100;
            ProgressFolder.Value = 0;

            ProgressFile.Minimum = 0;
            ProgressFile.Maximum = 100;
            ProgressFile.Value = 0;

            ProgressMove.Minimum = 0;
            ProgressMove.Maximum = 100;
            ProgressMove.Value = 0;

            //フォルダとファイル一覧の取得
            int loop = 0;
            foreach (string foldername in foldersLists)
            {
                await GetFileList(filesLists, foldername, IsSubFolder);

                // 確認中のディレクトリ位置
                UpdateStatusCheckFolder(++loop, foldersLists.Count);

                // 対象ファイル数
                UpdateStatusCheckFile(0, filesLists.Count);

                // プログレスバーを更新
                ProgressFolder.Value = (loop * 100) / foldersLists.Count;

                if (IsInterrupt)
                {
                    break;
                }
            }
            // status
            if (IsInterrupt)
            {
                LabelStatus.Content = "stop";
                ButtonStert.IsEnabled = true;
                ButtonInterrupt.IsEnabled = false;
                ButtonClose.IsEnabled = true;
                return;
            }

            // Yields once to the dispatcher so the labels updated above are drawn before the
            // checking phase starts.
            await Task.Delay(1);

            //最終状態の更新
            UpdateStatusCheckFolder(loop, foldersLists.Count);
            UpdateStatusCheckFile(0, filesLists.Count);
            // Integer percentage; for example, 2 of 3 folders gives 200 / 3 = 66.
            ProgressFolder.Value = (loop * 100) / foldersLists.Count;

            //移動するファイルの一覧作成
            LabelStatus.Content = "Image Check...";
            loop = 0;
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background);
            DateTime dt = DateTime.Now;
            int sec = dt.Second;
            timer.Start();
            int err_count = 0;
            foreach (string path in filesLists)
            {
                if (await IsImgInfoExists(path))
                {
                    moveLists.Add(path);
                }
                else
                {
                    // Every file that IsImgInfoExists rejects is counted here and later reported
                    // as Skip.
                    err_count++;
                }
                dt = DateTime.Now;
                // IsImgInfoExists completes synchronously, so without this delay the loop would
                // never return to the dispatcher. Yielding whenever the clock's second changes,
                // about once per second, lets the window repaint and lets the interrupt click be
                // handled.
                if (dt.Second != sec)
                {
                    sec = dt.Second;
                    await Task.Delay(1);
                }

                // 確認中のファイル位置更新
                UpdateStatusCheckFile(++loop, filesLists.Count);

                // 移動するファイル数
                UpdateStatusMoveFile(0, moveLists.Count);

                // プログレスバーを更新
                ProgressFile.Value = (loop * 100) / filesLists.Count;

                if (IsInterrupt)
                {
                    //タイマー停止
                    break;
                }
            }
            timer.Stop();

            if (IsInterrupt)
            {
                LabelStatus.Content = "stop";
                ButtonStert.IsEnabled = true;
                ButtonInterrupt.IsEnabled = false;
                ButtonClose.IsEnabled = true;
                return;
            }

            await Task.Delay(1);

            //最終状態の更新
            UpdateStatusCheckFile(loop, filesLists.Count);
            UpdateStatusMoveFile(0, moveLists.Count);

            //フォルダ移動
            if (IsMoveTo)
            {
                LabelStatus.Content = "Move Files...";
                // The skip count is shown alongside the move status; the final status repeats it.
                if (err_count > 0)
                {
                    LabelStatus.Content = LabelStatus.Content?.ToString() + "(Skip: " + err_count.ToString() + ")";//error count
                }
                // loop now holds the shell's return code. MoveToProc returns -1 when it throws,
                // and the check below treats that like an interrupt.
                loop = MoveToProc(moveLists, movetoDirectory);

                if (IsInterrupt || loop < 0)
                {
                    LabelStatus.Content = "stop";
                    ButtonStert.IsEnabled = true;
                    ButtonInterrupt.IsEnabled = false;
                    ButtonClose.IsEnabled = true;

                    LabelMoveTo.Content = "( -/ -)";
                }
                else
                {
                    // Stert check mooved file.
                    LabelStatus.Content = "Check Move List...";
                    timer.Start();
                    loop = 0;
                    // Counts a file as moved when its source path no longer exists, so the counter
                    // stays below moveLists.Count if some files remain. An exception for a single
                    // path is ignored, and the loop continues.
                    foreach (string s in moveLists)
                    {
                        try
                        {
                            if (!File.Exists(s))
                            {
                                UpdateStatusMoveFile(++loop, moveLists.Count);
                                ProgressMove.Value = (loop * 100) / moveLists.Count;
                            }
                            dt = DateTime.Now;
                            if (dt.Second != sec)
                            {
                                sec = dt.Second;
                                await Task.Delay(1);
                            }
                            if (IsInterrupt)
                            {
                                timer.Stop();
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    UpdateStatusMoveFile(loop, moveLists.Count);
                    timer.Stop();
                }
            }

            // Hit counts every file that passed the check, whether or not it was moved.
            LabelStatus.Content = "Finish: [Hit: " + moveLists.Count.ToString() + "/ Skip: " + err_count.ToString() + "]";

            // Start stays disabled even after a failed move or an interrupted verification,
            // leaving Close as the only action.
            ButtonStert.IsEnabled = false;
            ButtonInterrupt.IsEnabled = false;
            ButtonClose.IsEnabled = true;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
