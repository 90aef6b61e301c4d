/*
 * Declares the managed view of a native scanning library: two sequential structs that mirror its
 * image and scan-setup records, two stdcall delegate types the library can call back through, and
 * the P/Invoke entry points in one static class. The structs and delegates are public, while the
 * imported methods are internal to the assembly. Image records that arrive as raw addresses are
 * turned into CPAPIIMAGEINFO copies by helpers in the Utility namespace, which also read dwSize to
 * decide how much of the record to trust.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CP3APIDotNet
{
    #region struct

    // うち側で定義したもの
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack=4)]
    public struct CPAPIIMAGEINFO
    {
        /// <summary>
        /// Declared as uint here but as int in CPAPISCANINFO; both are four bytes, so the layout is
        /// the same. CP3APIUtil reads this value back to decide whether the trailing OCR fields are
        /// filled in.
        /// </summary>
        public uint dwSize; // 構造体のバイト単位でのサイズ
        public int lWidth; // 水平方向の解像度（画素数）
        public int lLength; // 垂直方向の解像度（画素数）
        public int lBpl; // 1行の有効データバイト数
        public int lSpp; // 1画素当たりの有効ビット数
        public int lBps; // サンプルおのおの当たりの有効ビット数
        public int lDpi; // スキャナ解像度　CPAPIGET_IMGINF_RESOLUTION
        /// <summary>
        /// UnmanagedType.Bool marshals the flag as a four-byte Win32 BOOL, where zero is false and
        /// any nonzero value is true.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bBackFace; // 裏面フラグ CPAPIGET_IMGINF_FACE
        /// <summary>
        /// Kept as IntPtr, so PtrToStructure copies only the address and not the pixel bytes it
        /// points at.
        /// </summary>
        public IntPtr pBuffer; // イメージデータの先頭へのポインタ
        /// <summary>
        /// With CharSet.Auto, LPTStr marshals these as pointers to null-terminated wide strings on
        /// Windows NT-based systems, and reading the struct copies each pointed-to string into a
        /// new managed string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszFileName; // イメージファイル名
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszBarcode; // バーコードデータ
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCR; // OCRデータ
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszImprinter; // インプリンタデータ

        public int lStream; // ストリームエリア

        /// <summary>
        /// The eight lpszOCRs fields sit after lStream at the end of the struct. CP3APIUtil reads
        /// them only when dwSize is at least 88, so records with a smaller dwSize are treated as
        /// lacking them.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs0; // 欧文OCR1行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs1; // 欧文OCR2行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs2; // 欧文OCR3行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs3; // 欧文OCR4行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs4; // アジア文字OCR1行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs5; // アジア文字OCR2行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs6; // アジア文字OCR3行目
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOCRs7; // アジア文字OCR4行目
    };

    /// <summary>
    /// The sequential layout with Pack=4 must match the native scan-parameter record field by
    /// field. The struct is passed by reference to CPAPISetScanParam and CPAPISetScanParam4DotNet,
    /// so inserting, removing or reordering a field shifts every later offset the native side
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack=4)]
    public struct CPAPISCANINFO
    {
        public int dwSize; // 構造体のサイズ
        [MarshalAs(UnmanagedType.Bool)]
        public bool bOverWrite; // 新規スキャン時に確認メッセージを表示しないかどうか
        [MarshalAs(UnmanagedType.Bool)]
        public bool bScanContinue; // 自分側でスキャンストップさせるかどうか
        [MarshalAs(UnmanagedType.Bool)]
        public bool bShowDriver; // スキャナ設定画面を表示するかどうか
        public int nStartPage; // 画像ファイル名に付加するページ番号の開始番号
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszProfile; // スキャナ設定ファイル
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszUserPassword; // ユーザーパスワード
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszOwnerPassword; // オーナーパスワード
        public int dwAuthorityFlags; // スイッチに許可された機能フラグ
        /// <summary>
        /// Marshalled as a native function pointer to the delegate. The marshaller does not keep
        /// the delegate alive after the call returns, so the caller must hold a reference to it for
        /// as long as the library may still invoke it.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public PageScannedDelegate dwCallbackFunc; // 外部呼出し関数のエントリポイント型
        public int dwParam1; // 外部呼出し関数に渡すパラメータ
        public int nMaxScanPages; // スキャナに流す紙の最大枚数
    };
    #endregion

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int PageScannedDelegate(int nEvent, int param1, int param2, uint param3);

    /// <summary>
    /// Passed to CPAPIListProbedDevice. ScanPage.GetProbedDeviceFnc matches this signature and
    /// treats lParam as the address of a zero-terminated UTF-16 name.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ScannerListDelegate(int lParam);

    /// <summary>
    /// The declarations hold no managed logic. Each method forwards straight to the export named in
    /// EntryPoint, and all except CPAPIDeleteBuffer return the native int result unchanged.
    /// </summary>
    public static class UnsafeNativeMethods
    {
        #region define API
        /// <summary>
        /// The library is loaded by file name alone, so Windows must find it on its DLL search
        /// path. ProbeInitialize appends a directory read from the registry to the process PATH,
        /// which is one of the places searched.
        /// </summary>
        private const string lib_Path = "CP3API.dll";

        // CP3APIの関数です。（参照資料類 CAPPEL SDK API仕様書.pdf）

        [DllImport(lib_Path, EntryPoint = "CPAPIInitialize")]
        internal static extern int CPAPIInitialize(IntPtr hAppWnd);

        [DllImport(lib_Path, EntryPoint = "CPAPIDone")]
        internal static extern int CPAPIDone();

        [DllImport(lib_Path, EntryPoint = "CPAPIDoneEx")]
        internal static extern int CPAPIDoneEx(int dwMilliSecond, bool bClose);

        [DllImport(lib_Path, EntryPoint = "CPAPISelectScanner")]
        internal static extern int CPAPISelectScanner();

        [DllImport(lib_Path, EntryPoint = "CPAPISetScanner", CharSet = CharSet.Auto)]
        internal static extern int CPAPISetScanner(string lpszScannerName);

        [DllImport(lib_Path, EntryPoint = "CPAPISetScanParam", CharSet = CharSet.Auto)]
        internal static extern int CPAPISetScanParam(ref CPAPISCANINFO pInfo);

        [DllImport(lib_Path, EntryPoint = "CPAPISetScanParam4DotNet", CharSet = CharSet.Auto)]
        internal static extern int CPAPISetScanParam4DotNet(ref CPAPISCANINFO pInfo);    

        [DllImport(lib_Path, EntryPoint = "CPAPIScannerSetting")]
        internal static extern int CPAPIScannerSetting();

        [DllImport(lib_Path, EntryPoint = "CPAPIUnloadScannerDriver")]
        internal static extern int CPAPIUnloadScannerDriver();

        [DllImport(lib_Path, EntryPoint = "CPAPIScanPage")]
        internal static extern int CPAPIScanPage();

        [DllImport(lib_Path, EntryPoint = "CPAPIScanBatch")]
        internal static extern int CPAPIScanBatch();

        [DllImport(lib_Path, EntryPoint = "CPAPIScanAppend")]
        internal static extern int CPAPIScanAppend();

        [DllImport(lib_Path, EntryPoint = "CPAPIScanInsert")]
        internal static extern int CPAPIScanInsert();

        [DllImport(lib_Path, EntryPoint = "CPAPIScanReplace")]
        internal static extern int CPAPIScanReplace();

        [DllImport(lib_Path, EntryPoint = "CPAPIMakeProfile", CharSet = CharSet.Auto)]
        internal static extern int CPAPIMakeProfile(string lpszProfile);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamType")]
        internal static extern int CPAPIGetParamType(int dwTagID, ref int pnType);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamUI")]
        internal static extern int CPAPISetParamUI(int dwUIID);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamLength")]
        internal static extern int CPAPISetParamLength(int dwTagID, int dwLength);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamLength")]
        internal static extern int CPAPIGetParamLength(int dwTagID, ref int dwLength);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamLong")]
        internal static extern int CPAPISetParamLong(int dwTagID, int lValue, int nIndex);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamLong")]
        internal static extern int CPAPIGetParamLong(int dwTagID, ref int plValue, int nIndex);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamString", CharSet = CharSet.Auto)]
        internal static extern int CPAPISetParamString(int dwTagID, string lpszText);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamStringEx", CharSet = CharSet.Auto)]
        internal static extern int CPAPISetParamStringEx(int dwTagID, string lpszText, int nIndex);


        /// <summary>
        /// The StringBuilder is marshalled as a writable buffer of its capacity, and wLength tells
        /// native code how large that buffer is. The caller must therefore give the builder at
        /// least wLength capacity before the call.
        /// </summary>
        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamString", CharSet = CharSet.Auto)]
        internal static extern int CPAPIGetParamString(int dwTagID,
                [MarshalAs(UnmanagedType.LPTStr)]StringBuilder lpText,
                int wLength);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamStringEx", CharSet = CharSet.Auto)]
        internal static extern int CPAPIGetParamStringEx(int dwTagID,
                [MarshalAs(UnmanagedType.LPTStr)]StringBuilder lpText,
                int wLength, int nIndex);

        [DllImport(lib_Path, EntryPoint = "CPAPISetParamRational")]
        internal static extern int CPAPISetParamRational(int dwTagID, int lNum, int lDenom, int nIndex);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetParamRational")]
        internal static extern int CPAPIGetParamRational(int dwTagID, ref int plNum, ref int plDenom, int nIndex);

        [DllImport(lib_Path, EntryPoint = "CPAPIDrvSend")]
        internal static extern int CPAPIDrvSend(ushort wMessage, int lParam1, int lParam2);

        /// <summary>
        /// pImageInfo goes by reference, so the whole CPAPIIMAGEINFO, string pointers included, is
        /// marshalled to native memory for the call and copied back afterwards.
        /// </summary>
        [DllImport(lib_Path, EntryPoint = "CPAPIDrawImage")]
        internal static extern int CPAPIDrawImage(IntPtr hWnd, ref CPAPIIMAGEINFO pImageInfo);

        [DllImport(lib_Path, EntryPoint = "CPAPIDrawImageEx")]
        internal static extern int CPAPIDrawImageEx(IntPtr hDrawWnd, int nDrawType);

        [DllImport(lib_Path, EntryPoint = "CPAPIIsDeviceProbed", CharSet = CharSet.Auto)]
        internal static extern int CPAPIIsDeviceProbed(string lpszScannerName);

        [DllImport(lib_Path, EntryPoint = "CPAPIListProbedDevice", CharSet = CharSet.Auto)]
        internal static extern int CPAPIListProbedDevice(
            [MarshalAs(UnmanagedType.FunctionPtr)] ScannerListDelegate lpfn);

        /// <summary>
        /// pBuffer and size are passed by reference, so the library can write a buffer address and
        /// a length back into the caller's variables.
        /// </summary>
        [DllImport(lib_Path, EntryPoint = "CPAPICompImage", CharSet = CharSet.Auto)]
        internal static extern int CPAPICompImage(ref CPAPIIMAGEINFO pInfoW,
            ref IntPtr pBuffer,
            ref int size,
            byte CompType,
            string lpszFileName
            );

        [DllImport(lib_Path, EntryPoint = "CPAPIDeleteBuffer")]
        internal static extern void CPAPIDeleteBuffer(IntPtr pBuffer);

        [DllImport(lib_Path, EntryPoint = "CPAPISetCapParam")]
        internal static extern int CPAPISetCapParam(int dwTagID, ref IntPtr pData);

        [DllImport(lib_Path, EntryPoint = "CPAPIGetCapParam")]
        internal static extern int CPAPIGetCapParam(int dwTagID, ref IntPtr pData);
        #endregion
    }
}
