using System;
using System.Runtime.InteropServices;
using CP3APIDotNet;
using CP3APIDotNet.Utility;

namespace CP3APIExample
{
    /// <summary>
    /// Lists the probed scanners, chooses the one named on the command line (or the first one),
    /// scans a batch and prints each page's strings and each call's return code.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Kept in a field for as long as the SDK may call it (see CPAPISCANINFO.dwCallbackFunc).
        /// </summary>
        static PageScannedDelegate pageScanned = PageScanned;

        static int PageScanned(int nEvent, int param1, int param2, uint param3)
        {
            string[] strings = CP3APIUtil.GetStringsFromCPAPIIMAGEINFO(param1);
            Console.WriteLine("page {0}: {1}", param2, string.Join(" | ", strings));
            return 0;
        }

        static void Main(string[] args)
        {
            ScanPage scanPage = new ScanPage();
            Console.WriteLine("CPAPIInitialize: {0}", CP3API.CPAPIInitialize(IntPtr.Zero));
            scanPage.ScannerList.Clear();
            Console.WriteLine("CPAPIListProbedDevice: {0}", CP3API.CPAPIListProbedDevice(scanPage.scannerListDelegate));
            foreach (string name in scanPage.ScannerList)
            {
                Console.WriteLine("  scanner: {0}", name);
            }

            string scanner = args.Length > 0 ? args[0] : scanPage.ScannerList.Count > 0 ? scanPage.ScannerList[0] : null;
            Console.WriteLine("CPAPISetScanner({0}): {1}", scanner, CP3API.CPAPISetScanner(scanner));

            CPAPISCANINFO info = new CPAPISCANINFO();
            info.dwSize = Marshal.SizeOf(typeof(CPAPISCANINFO));
            info.nStartPage = 1;
            info.dwCallbackFunc = pageScanned;
            Console.WriteLine("CPAPISetScanParam4DotNet: {0}", CP3API.CPAPISetScanParam4DotNet(ref info));
            Console.WriteLine("CPAPIScanBatch: {0}", CP3API.CPAPIScanBatch());
            Console.WriteLine("CPAPIDone: {0}", CP3API.CPAPIDone());
        }
    }
}
