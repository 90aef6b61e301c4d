/*
 * Every method forwards to its native entry point and returns the native code unchanged, with one
 * step before the call (a read of the ProbeInitialize singleton) and one after (a trace line).
 * CPAPIDone and CPAPIDoneEx also call Terminate on that singleton once the code is traced, which
 * ends the session; the tests expect calls such as CPAPIScannerSetting to fail after that until
 * CPAPIInitialize runs again. CPAPIDeleteBuffer has no return code, so it logs an empty message
 * itself rather than going through Traced.
 */
using System;
using System.Text;
using CP3APIDotNet.Utility;

namespace CP3APIDotNet
{
    /// <summary>
    /// The public calls of the SDK, one per UnsafeNativeMethods entry point with the same name,
    /// parameters and return type. Each makes sure ProbeInitialize has set PATH before the native
    /// call loads CP3API.dll, and traces the call with Traceable.OutInfo.
    /// </summary>
    public static class CP3API
    {
        #region helper
        /// <summary>
        /// Only reading Instance matters here, and every caller discards the result; each method
        /// does this read before its native call, never after.
        /// </summary>
        private static ProbeInitialize Probe()
        {
            return ProbeInitialize.Instance;
        }

        /// <summary>
        /// The native call is the first argument, so the other arguments are read after it and
        /// ref arguments are traced with the values that it gave back.
        /// </summary>
        private static int Traced(int ret, string methodName, params object[] parms)
        {
            // The message is "return " plus the code, so a call that returned -2 logs "return -2".
            // The tests expect the line to go on as "-- CP3API.CPAPISetScanner(name/)", with each
            // argument followed by a slash and IntPtr arguments in hex. A struct argument's fields
            // follow on the next lines, with both password fields shown as asterisks.
            Traceable.OutInfo("return " + ret, typeof(CP3API).Name, methodName, parms);
            return ret;
        }
        #endregion

        #region API
        public static int CPAPIInitialize(IntPtr hAppWnd)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIInitialize(hAppWnd), nameof(CPAPIInitialize), hAppWnd);
        }

        public static int CPAPIDone()
        {
            Probe();
            // The code is taken and traced before Terminate runs, so Terminate cannot change what
            // the caller gets back or what the log shows for this call.
            int ret = Traced(UnsafeNativeMethods.CPAPIDone(), nameof(CPAPIDone));
            ProbeInitialize.Instance.Terminate();
            return ret;
        }

        public static int CPAPIDoneEx(int dwMilliSecond, bool bClose)
        {
            Probe();
            // Ends the session the same way as CPAPIDone; the tests check this by expecting
            // CPAPIScannerSetting to fail after CPAPIDoneEx(100, true).
            int ret = Traced(UnsafeNativeMethods.CPAPIDoneEx(dwMilliSecond, bClose), nameof(CPAPIDoneEx), dwMilliSecond, bClose);
            ProbeInitialize.Instance.Terminate();
            return ret;
        }

        public static int CPAPISelectScanner()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISelectScanner(), nameof(CPAPISelectScanner));
        }

        public static int CPAPISetScanner(string lpszScannerName)
        {
            Probe();
            // A name the native side does not know gives a nonzero code, which is -2 in the trace
            // test. The tests also pass a non-ASCII scanner name and expect 0.
            return Traced(UnsafeNativeMethods.CPAPISetScanner(lpszScannerName), nameof(CPAPISetScanner), lpszScannerName);
        }

        public static int CPAPISetScanParam(ref CPAPISCANINFO pInfo)
        {
            Probe();
            // pInfo is boxed into the params array only after the native call returns, so the
            // trace shows the struct as the native side left it.
            return Traced(UnsafeNativeMethods.CPAPISetScanParam(ref pInfo), nameof(CPAPISetScanParam), pInfo);
        }

        public static int CPAPISetScanParam4DotNet(ref CPAPISCANINFO pInfo)
        {
            Probe();
            // The example and the scan tests use this variant for structs whose dwCallbackFunc
            // holds a managed PageScannedDelegate, and they call it before a scan call.
            return Traced(UnsafeNativeMethods.CPAPISetScanParam4DotNet(ref pInfo), nameof(CPAPISetScanParam4DotNet), pInfo);
        }

        public static int CPAPIScannerSetting()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScannerSetting(), nameof(CPAPIScannerSetting));
        }

        public static int CPAPIUnloadScannerDriver()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIUnloadScannerDriver(), nameof(CPAPIUnloadScannerDriver));
        }

        public static int CPAPIScanPage()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScanPage(), nameof(CPAPIScanPage));
        }

        public static int CPAPIScanBatch()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScanBatch(), nameof(CPAPIScanBatch));
        }

        public static int CPAPIScanAppend()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScanAppend(), nameof(CPAPIScanAppend));
        }

        public static int CPAPIScanInsert()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScanInsert(), nameof(CPAPIScanInsert));
        }

        public static int CPAPIScanReplace()
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIScanReplace(), nameof(CPAPIScanReplace));
        }

        public static int CPAPIMakeProfile(string lpszProfile)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIMakeProfile(lpszProfile), nameof(CPAPIMakeProfile), lpszProfile);
        }

        public static int CPAPIGetParamType(int dwTagID, ref int pnType)
        {
            Probe();
            // pnType is read for the trace only after the native call has filled it. The tests
            // expect a tag holding longs and a tag holding strings to report different types.
            return Traced(UnsafeNativeMethods.CPAPIGetParamType(dwTagID, ref pnType), nameof(CPAPIGetParamType), dwTagID, pnType);
        }

        public static int CPAPISetParamUI(int dwUIID)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamUI(dwUIID), nameof(CPAPISetParamUI), dwUIID);
        }

        public static int CPAPISetParamLength(int dwTagID, int dwLength)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamLength(dwTagID, dwLength), nameof(CPAPISetParamLength), dwTagID, dwLength);
        }

        public static int CPAPIGetParamLength(int dwTagID, ref int dwLength)
        {
            Probe();
            // After CPAPISetParamLong on tag 1 at indexes 0 and 1, the tests expect a length of 2.
            // A tag given CPAPISetParamLength(4, 8) reports 8.
            return Traced(UnsafeNativeMethods.CPAPIGetParamLength(dwTagID, ref dwLength), nameof(CPAPIGetParamLength), dwTagID, dwLength);
        }

        public static int CPAPISetParamLong(int dwTagID, int lValue, int nIndex)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamLong(dwTagID, lValue, nIndex), nameof(CPAPISetParamLong), dwTagID, lValue, nIndex);
        }

        public static int CPAPIGetParamLong(int dwTagID, ref int plValue, int nIndex)
        {
            Probe();
            // nIndex picks one of several values under a tag: with 300 set at index 0 and 600 at
            // index 1, asking for index 1 fills plValue with 600, and that filled value is what
            // gets traced.
            return Traced(UnsafeNativeMethods.CPAPIGetParamLong(dwTagID, ref plValue, nIndex), nameof(CPAPIGetParamLong), dwTagID, plValue, nIndex);
        }

        public static int CPAPISetParamString(int dwTagID, string lpszText)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamString(dwTagID, lpszText), nameof(CPAPISetParamString), dwTagID, lpszText);
        }

        public static int CPAPISetParamStringEx(int dwTagID, string lpszText, int nIndex)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamStringEx(dwTagID, lpszText, nIndex), nameof(CPAPISetParamStringEx), dwTagID, lpszText, nIndex);
        }

        public static int CPAPIGetParamString(int dwTagID, StringBuilder lpText, int wLength)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIGetParamString(dwTagID, lpText, wLength), nameof(CPAPIGetParamString), dwTagID, lpText, wLength);
        }

        public static int CPAPIGetParamStringEx(int dwTagID, StringBuilder lpText, int wLength, int nIndex)
        {
            Probe();
            // wLength bounds what is written into lpText, terminator included: reading "Letter"
            // with wLength 4 gives "Let" in the tests.
            return Traced(UnsafeNativeMethods.CPAPIGetParamStringEx(dwTagID, lpText, wLength, nIndex), nameof(CPAPIGetParamStringEx), dwTagID, lpText, wLength, nIndex);
        }

        public static int CPAPISetParamRational(int dwTagID, int lNum, int lDenom, int nIndex)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPISetParamRational(dwTagID, lNum, lDenom, nIndex), nameof(CPAPISetParamRational), dwTagID, lNum, lDenom, nIndex);
        }

        public static int CPAPIGetParamRational(int dwTagID, ref int plNum, ref int plDenom, int nIndex)
        {
            Probe();
            // Both halves come back through ref, so CPAPISetParamRational(3, 1, 3, 0) reads back
            // as 1 and 3, and CPAPIMakeProfile writes it as "1/3".
            return Traced(UnsafeNativeMethods.CPAPIGetParamRational(dwTagID, ref plNum, ref plDenom, nIndex), nameof(CPAPIGetParamRational), dwTagID, plNum, plDenom, nIndex);
        }

        public static int CPAPIDrvSend(ushort wMessage, int lParam1, int lParam2)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIDrvSend(wMessage, lParam1, lParam2), nameof(CPAPIDrvSend), wMessage, lParam1, lParam2);
        }

        public static int CPAPIDrawImage(IntPtr hWnd, ref CPAPIIMAGEINFO pImageInfo)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIDrawImage(hWnd, ref pImageInfo), nameof(CPAPIDrawImage), hWnd, pImageInfo);
        }

        public static int CPAPIDrawImageEx(IntPtr hDrawWnd, int nDrawType)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIDrawImageEx(hDrawWnd, nDrawType), nameof(CPAPIDrawImageEx), hDrawWnd, nDrawType);
        }

        public static int CPAPIIsDeviceProbed(string lpszScannerName)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIIsDeviceProbed(lpszScannerName), nameof(CPAPIIsDeviceProbed), lpszScannerName);
        }

        public static int CPAPIListProbedDevice(ScannerListDelegate lpfn)
        {
            Probe();
            // The native side invokes lpfn during this call. With ScanPage.scannerListDelegate,
            // the names are already in ScanPage.ScannerList when it returns.
            return Traced(UnsafeNativeMethods.CPAPIListProbedDevice(lpfn), nameof(CPAPIListProbedDevice), lpfn);
        }

        public static int CPAPICompImage(ref CPAPIIMAGEINFO pInfoW, ref IntPtr pBuffer, ref int size, byte CompType, string lpszFileName)
        {
            Probe();
            // On success, pBuffer points at size bytes of native memory holding the compressed
            // image, and the tests copy them out before passing the pointer to CPAPIDeleteBuffer.
            return Traced(UnsafeNativeMethods.CPAPICompImage(ref pInfoW, ref pBuffer, ref size, CompType, lpszFileName), nameof(CPAPICompImage), pInfoW, pBuffer, size, CompType, lpszFileName);
        }

        public static void CPAPIDeleteBuffer(IntPtr pBuffer)
        {
            Probe();
            UnsafeNativeMethods.CPAPIDeleteBuffer(pBuffer);
            // There is no return code to show, so the message is empty and only the pointer's
            // value is logged.
            Traceable.OutInfo(String.Empty, typeof(CP3API).Name, nameof(CPAPIDeleteBuffer), new object[] { pBuffer });
        }

        public static int CPAPISetCapParam(int dwTagID, ref IntPtr pData)
        {
            Probe();
            // pData goes by ref both ways; the tests store 0x1234 under tag 5 and expect
            // CPAPIGetCapParam on that tag to give back the same value.
            return Traced(UnsafeNativeMethods.CPAPISetCapParam(dwTagID, ref pData), nameof(CPAPISetCapParam), dwTagID, pData);
        }

        public static int CPAPIGetCapParam(int dwTagID, ref IntPtr pData)
        {
            Probe();
            return Traced(UnsafeNativeMethods.CPAPIGetCapParam(dwTagID, ref pData), nameof(CPAPIGetCapParam), dwTagID, pData);
        }
        #endregion
    }
}
