using System;
using System.Runtime.InteropServices;

/// <summary >
/// ###SHFileOperationに使用する<c >NativeMethods</c >クラス ####
/// </summary >
public class NativeMethods
{ 
    #region "SHFILEOPSTRUCTの定義"
    /// <summary>
    /// Sequential Unicode layout must mirror the shell's wide-character structure, so field order
    /// and marshalling types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        //Handle to the window that the function uses to display progress information.
        //This member is used only if wFunc is set to FO_COPY, FO_DELETE, FO_MOVE, or FO_RENAME.
        public IntPtr hwnd;

        //ValueType of the transfer to perform.
        [MarshalAs(UnmanagedType.U4)]
        public FileFuncFlags wFunc;

        //The source path and file name of one or more existing files. Wildcards are not supported.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pFrom;

        //The destination path or the name(s) in the case of rename operations. Wildcards are not supported.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pTo;

        //Flags to control the copy operation.
        [MarshalAs(UnmanagedType.U2)]
        public FILEOP_FLAGS fFlags;

        //return values.
        [MarshalAs(UnmanagedType.Bool)]
        public bool ffAnyOperationsAborted;

        /// <summary>
        /// Filled by the shell only when FOF_WANTMAPPINGHANDLE is set, and left zero otherwise.
        /// </summary>
        public IntPtr hNameMappings;

        //Pointer to the title of a progress dialog box. This member is used
        //only if fFlags includes FOF_SIMPLEPROGRESS.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lplpszProgressTitle;
    }

    /// <summary>
    /// These are the shell's operation codes, passed through wFunc as a 32-bit value.
    /// </summary>
    public enum FileFuncFlags : int
    {
        FO_MOVE = 0x0001,
        FO_COPY = 0x0002,
        FO_DELETE = 0x0003,
        FO_RENAME = 0x0004
    }

    [Flags]
    public enum FILEOP_FLAGS : short
    {
        FOF_MULTIDESTFILES = 0x01,                  // 複数の移動、コピー先の指定を許可
        FOF_CONFIRMMOUSE = 0x02,                    // 使われていない
        FOF_SILENT = 0x04,                          // UI を表示しない
        FOF_RENAMEONCOLLISION = 0x08,               // 元のファイル名から異なる名前を作る
        FOF_NOCONFIRMATION = 0x10,                  // ユーザーの承認をスキップ
        FOF_WANTMAPPINGHANDLE = 0x20,               // Fill in SHFILEOPSTRUCT.hNameMappings
        FOF_ALLOWUNDO = 0x40,                       // ごみ箱に移動するならyesを設定
        FOF_FILESONLY = 0x80,                       // "*.*"  をコピーする時、ファイルのみを対象とする
        FOF_SIMPLEPROGRESS = 0x100,                 // 簡単なアニメーションを表示
        FOF_NOCONFIRMMKDIR = 0x200,                 // 必要ならディレクトリを作る(ユーザーからの確認はない)
        FOF_NOERRORUI = 0x400,                      // ユーザーに報告しない
        FOF_NOCOPYSECURITYATTRIBS = 0x800,          // ファイルのセキュリティ属性をコピーしない
        FOF_NORECURSION = 0x1000,                   // サブディレクトリを処理しない
        FOF_NO_CONNECTED_ELEMENTS = 0x2000,         // 使われていない
        FOF_WANTNUKEWARNING = 0x4000,               // 完全に削除するときに警告する
        FOF_NO_UI = (FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_NOCONFIRMMKDIR) // UI を表示しない
    }
    #endregion

    /// <summary>
    /// Returns 0 on success and a nonzero error code otherwise.
    /// </summary>
    [DllImportAttribute("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int SHFileOperation([In] ref SHFILEOPSTRUCT lpFileOp);
}
