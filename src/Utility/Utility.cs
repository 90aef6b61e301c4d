/*
 * Supports the interop layer. ProbeInitialize is a lazily created singleton whose construction
 * appends a registry-supplied directory to the process PATH. CP3APIUtil turns raw addresses
 * received in callbacks into managed strings and CPAPIIMAGEINFO copies. Traceable writes
 * timestamped, level-filtered lines to a per-day log file in the user's TMP folder: OutError,
 * OutWarning and OutInfo check a TraceSwitch, build the line with CreateLine and hand it to Out,
 * which appends it. OutInfo can expand struct arguments field by field through reflection, masking
 * any field whose name contains Password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CP3APIDotNet.Utility
{
    /// <summary>
    /// CP3API初期化用クラス
    /// </summary>
    class ProbeInitialize : IDisposable
    {
        #region Properties
        /// <summary>
        /// シングルトンインスタンス
        /// </summary>
        private static ProbeInitialize _instance;
        /// <summary>
        /// The first read builds the instance and so runs SetEnvironment; later reads return the
        /// stored object without touching PATH again.
        /// </summary>
        public static ProbeInitialize Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ProbeInitialize();
                }
                return _instance;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// コンストラクタ
        /// </summary>
        private ProbeInitialize()
        {
            // 初期化用
            SetEnvironment();
        }

        /// <summary>
        /// 明示的にDisposeを呼んだ時の処理
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool) is empty, so Dispose, Terminate and the finalizer change nothing:
            // _instance keeps its object and PATH is not restored.
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose後始末
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public void Terminate()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose漏れの時用
        /// </summary>
        ~ProbeInitialize()
        {
            this.Dispose(false);
        }
            
        /// <summary>
        /// 環境変数にCAPPEL SDKのパス設定
        /// </summary>
        private void SetEnvironment()
        {
            // Stays empty when the App Paths value is missing. Since every string contains the
            // empty string, the check below then leaves PATH unchanged instead of appending a bare
            // semicolon.
            string directory = String.Empty;

            // Cappe31.exeのレジストリ情報からパスを取得
            string keyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Cappe31.EXE";
            Object value = Microsoft.Win32.Registry.GetValue(keyPath, "Path", null);
            if (value != null)
            {
                directory = value.ToString();
            }

            // 環境変数のPathを取得
            string env = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);

            // 環境変数にまだセットしていなければ追加
            if (false == env.Contains(directory))
            {
                // 末尾に追加
                env = env + ";" + directory;
                // The Process target changes only this process's environment block, which child
                // processes started later inherit. The user and machine PATH are untouched, and
                // Windows consults the process PATH when it searches for a DLL.
                Environment.SetEnvironmentVariable("PATH", env, EnvironmentVariableTarget.Process);
            }
        }
        #endregion
    }

    public class CP3APIUtil
    {
        /// <summary>
        /// メモリ上にある文字列のポインタから、
        /// C#で使用できる文字列を取得する
        /// </summary>
        /// <param name="ptrTarget">文字列が格納されているポインタ</param>
        public static unsafe string GetStringFromMemory(int ptrTarget)
        {
            List<byte> memData = new List<byte>();
            string strResult = string.Empty;

            // Zero and negative addresses yield an empty string. The loop copies two bytes per
            // step and stops at the first aligned pair of zero bytes, the UTF-16 terminator. For
            // example, bytes 41 00 42 00 00 00 give "AB".
            if (ptrTarget > 0)
            {
                for (byte* pC = (byte*)ptrTarget; *pC != 0 || *(pC + 1) != 0; pC += 2)
                {
                    memData.Add(*pC);
                    memData.Add(*(pC + 1));
                }
                strResult = System.Text.Encoding.Unicode.GetString(memData.ToArray());
            }
            return strResult;
        }

        public static CPAPIIMAGEINFO GetImageFromMemory(int ptrImage)
        {
            // A zero address gives a default struct, with dwSize 0, null strings and IntPtr.Zero
            // for pBuffer, instead of an exception.
            if (ptrImage == 0) return new CPAPIIMAGEINFO();
            // PtrToStructure builds the copy using the struct's marshalling attributes, so each
            // LPTStr field becomes a new managed string; it does not free the source memory.
            return (CPAPIIMAGEINFO)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)ptrImage, typeof(CPAPIIMAGEINFO));
        }

        public static string[] GetStringsFromCPAPIIMAGEINFO(int ptrImage) {
            // Slots 0 to 3 hold the file name, barcode, OCR and imprinter text, and slots 4 to 11
            // hold the eight lpszOCRs strings in order. A zero address returns null rather than an
            // array.
            string[] retStr = new string[12];
            if ( ptrImage == 0 ) return null;
            CPAPIIMAGEINFO info = (CPAPIIMAGEINFO)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)ptrImage, typeof(CPAPIIMAGEINFO));
            retStr[ 0] = info.lpszFileName;
            retStr[ 1] = info.lpszBarcode;
            retStr[ 2] = info.lpszOCR;
            retStr[ 3] = info.lpszImprinter;
            // When dwSize is below 88, slots 4 to 11 stay null.
            if (info.dwSize >= 88)
            {
                retStr[ 4] = info.lpszOCRs0;
                retStr[ 5] = info.lpszOCRs1;
                retStr[ 6] = info.lpszOCRs2;
                retStr[ 7] = info.lpszOCRs3;
                retStr[ 8] = info.lpszOCRs4;
                retStr[ 9] = info.lpszOCRs5;
                retStr[10] = info.lpszOCRs6;
                retStr[11] = info.lpszOCRs7;
            }
            return retStr;
        }
    }

    /// <summary>
    /// トレース用クラス
    /// </summary>
    public class Traceable : IDisposable
    {

        /// <summary>
        /// トレース出力レベルを取得するスイッチ
        /// 呼び出し元でトレース出力したいかしたくないかを区別する
        /// </summary>
        static TraceSwitch  tSwitch = new TraceSwitch("TraceSwitchCp3Api", "TraceSwitchCp3Api");
        
        /// <summary>
        /// ファイル名取得
        /// </summary>
        private static String GetFileNm()
        {
            // ユーザーの一時フォルダ取得
            String directory = System.Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User);
            // One file per calendar day: each call names the file from the current date as
            // yyyy-MM-dd, so writes after midnight go to a new file.
            return directory + @"\CP3APIDotNet_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log";
        }

        #region publicメソッド
        /// <summary>
        /// デストラクタ
        /// </summary>
        public void Dispose()
        {
            System.Diagnostics.Trace.Close();
        }

        /// <summary>
        /// トレース出力
        /// </summary>
        /// <param name="msg">トレースに出力する内容</param>
        public static void Out(string msg)
        {
            // トレースファイル取得
            String traceFile = GetFileNm();

            // FileMode.Append creates the file when it is missing, and FileShare.ReadWrite lets
            // other handles read and write it meanwhile. Any exception from opening or writing is
            // caught and dropped, so a failed log write does not reach the caller.
            try
            {
                // トレースファイル出力
                using (System.IO.FileStream fs = new System.IO.FileStream(traceFile,
                                                                          System.IO.FileMode.Append,
                                                                          System.IO.FileAccess.Write,
                                                                          System.IO.FileShare.ReadWrite))
                {
                    System.Diagnostics.TextWriterTraceListener writer
                        = new System.Diagnostics.TextWriterTraceListener(fs);

                    // The listener exists for this one write only. Trace.WriteLine also reaches
                    // every other registered listener; only this one is closed.
                    System.Diagnostics.Trace.Listeners.Add(writer);
                    System.Diagnostics.Trace.WriteLine(msg);
                    System.Diagnostics.Trace.Flush();
                    // Closing the listener closes its writer and fs with it, so the later Dispose
                    // of the stream by the using block does nothing more.
                    writer.Close();
                    System.Diagnostics.Trace.Listeners.Remove(writer);
                }
            }
            catch ( Exception ) {
            }
        }

        /// <summary>
        /// エラー用トレース出力
        /// </summary>
        /// <param name="msg">渡されてきた文言をそのまま吐く</param>
        public static void OutError(string msg)
        {
            String sRet = String.Empty;

            // Writes at switch levels Error, Warning, Info and Verbose. When the switch is Off
            // sRet stays empty, and Out is still called with it.
            switch (tSwitch.Level)
            {
                case System.Diagnostics.TraceLevel.Error:
                case System.Diagnostics.TraceLevel.Warning:
                case System.Diagnostics.TraceLevel.Info:
                case System.Diagnostics.TraceLevel.Verbose:
                    // Besides the formatted line that Out sends, the raw message also goes to
                    // every registered listener here; the warning and info paths do not do this.
                    System.Diagnostics.Trace.WriteLine(msg);
                    sRet = CreateLine(msg, System.Diagnostics.TraceLevel.Error);
                    break;
            }

            Out(sRet);
        }

        /// <summary>
        /// 警告用トレース出力
        /// </summary>
        /// <param name="msg">渡されてきた文言をそのまま吐く</param>
        public static void OutWarning(string msg)
        {
            String sRet = String.Empty;
            switch (tSwitch.Level)
            {
                // Written at switch levels Warning, Info and Verbose. Error skips warnings.
                case System.Diagnostics.TraceLevel.Warning:
                case System.Diagnostics.TraceLevel.Info:
                case System.Diagnostics.TraceLevel.Verbose:
                    sRet = CreateLine(msg, System.Diagnostics.TraceLevel.Warning);
                    break;
            }
            Out(sRet);
        }

        /// <summary>
        /// 情報用トレース出力
        /// </summary>
        /// <param name="msg">渡されてきた文言をそのまま吐く</param>
        public static void OutInfo(string msg, string className, string methodName, object[] parms)
        {
            String sRet = String.Empty;
            // Info lines are built only at switch levels Info and Verbose. parms must not be null,
            // because CreateLine iterates over it.
            switch (tSwitch.Level)
            {
                case System.Diagnostics.TraceLevel.Info:
                case System.Diagnostics.TraceLevel.Verbose:
                    sRet = CreateLine(msg, className, methodName, parms, System.Diagnostics.TraceLevel.Info);
                    break;
            }

            Out(sRet);
        }

        /// <summary>
        /// パラメータ付きの出力文言を作成する
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="level"></param>
        /// <returns>出力文言</returns>
        private static string CreateLine(string msg, string className, string methodName, object[] parms, System.Diagnostics.TraceLevel level)
        {
            // パラメータ付きの文言
            string paramMsg = msg + "-- " + className + "." + methodName + "(";
            // Holds the field lines for a struct argument. A later struct argument replaces an
            // earlier one's lines, so only the last struct's fields are appended.
            List<String> info = new List<string>();

            foreach (object param in parms)
            {
                if (param != null)
                {
                    if (param.GetType() == typeof(IntPtr))
                    {
                        paramMsg += string.Format("{0:X}", ((IntPtr)param).ToInt64()) + "/";
                    }
                    else {
                        paramMsg += param.ToString() + "/";
                        if (param.GetType() == typeof(CPAPISCANINFO)
                            || param.GetType() == typeof(CPAPIIMAGEINFO))
                        {
                            info = FormatStructParams(param, level);
                        }
                    }
                }
            }
            // For msg "Scan", class "Scanner", method "Run" and parms {5, null, IntPtr 0x1A2B},
            // paramMsg becomes "Scan-- Scanner.Run(5/1A2B/)". Null arguments are skipped, IntPtr
            // values print as unprefixed hex, and every other argument gets a trailing slash.
            paramMsg += ")";

            // 出力文言作成 パラメータ付き
            string sRetParam = CreateLine(paramMsg, level);
            foreach (string paramString in info)
            {
                sRetParam += Environment.NewLine + paramString;
            }

            return sRetParam;
        }


        /// <summary>
        /// 通常の出力文言を作成する
        /// </summary>
        /// <param name="msg">出力文言</param>
        /// <param name="level">トレースレベル</param>
        /// <returns></returns>
        private static string CreateLine(string msg, TraceLevel level)
        {
            DateTime nowDate = DateTime.Now;
            string nowDateString = nowDate.ToString("yyyy/MM/dd");
            string nowTimeString = nowDate.ToString("HH:mm:ss.fff");

            string[] args = new string[]
            {
                nowDateString,  // 要素番号0 [{0}] 日付出力
                nowTimeString,  // 要素番号1 [{1}] 時間出力
                msg,            // 要素番号2 [{2}] パラメータ付きトレース出力文章
                level.ToString()// 要素番号3 トレースレベル
            };

            // Produces date, tab, time to the millisecond, tab, message, tab. Each struct field
            // line from FormatStructParams gets the same prefix.
            string sRet =
                string.Format("{0}\t{1}\t{2}\t", args);

            return sRet;
        }

        private static List<string> FormatStructParams(object info, TraceLevel level)
        {
            List<string> sRets = new List<String>();
            string msg = String.Empty;
            Type objType = info.GetType();
            // GetFields with no flags returns only public fields, and every field of the two
            // interop structs is public.
            System.Reflection.FieldInfo[] fields = objType.GetFields();

            for (int i = 0; i < fields.Length; i++)
            {
                object value = fields[i].GetValue(info);
                string valueString = (value == null) ? String.Empty : value.ToString();
                // The match on the field name ignores case, so lpszUserPassword and
                // lpszOwnerPassword print as asterisks whatever they hold, null included.
                if (fields[i].Name.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    valueString = "********";
                }
                // Each line reads tab, field name, CLR type name in brackets, colon, then the
                // value. A null string prints as nothing.
                msg = string.Format("\t{0}[{1}]:{2}",
                        fields[i].Name,
                        fields[i].FieldType.Name,
                        valueString);
                sRets.Add(CreateLine(msg, level));
            }
            return sRets;
        }
        #endregion
    }
}
