/*
 * These tests run the CP3API wrapper against a native library that StubFixture configures once per
 * run through two environment variables and an App Paths registry value. All the tests share that
 * fixture through the "CP3API" collection. Each test opens a session with CPAPIInitialize, works
 * one area of the SDK (session lifetime, scanner listing, tag parameters, page callbacks, image
 * output, PATH setup or tracing), checks return codes and outputs, and closes with CPAPIDone.
 * StartScan holds the setup shared by the scan tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CP3APIDotNet;
using CP3APIDotNet.Utility;
using Microsoft.Win32;
using Xunit;

namespace CP3APIDotNet.Tests
{
    /// <summary>
    /// Sets up the stand-in's scanners and feeder, and the SDK folder in the registry, before the
    /// first CP3API call of the run.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Cappe31.EXE";
        /// <summary>
        /// A random folder under the temp path keeps each run's feeder, SDK folder and written
        /// files apart, and Dispose deletes it with everything inside.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string Feeder { get { return Path.Combine(Root, "feeder"); } }
        public string SdkFolder { get { return Path.Combine(Root, "sdk"); } }

        public StubFixture()
        {
            Directory.CreateDirectory(Feeder);
            // Each sheet file holds one string per line. The scan tests expect these strings back,
            // in order, after the sheet's path, and expect the two-line second sheet to leave the
            // later strings null.
            File.WriteAllText(Path.Combine(Feeder, "1.txt"), "BC1\nOCR1\nIMP1\nL0\nL1\nL2\nL3\nL4\nL5\nL6\nL7\n");
            File.WriteAllText(Path.Combine(Feeder, "2.txt"), "BC2\nOCR2\n");
            // The listing test expects exactly these two names in this order. The second name is
            // non-ASCII, so listing and CPAPISetScanner also check that names survive the trip
            // between managed and native strings.
            Environment.SetEnvironmentVariable("CP3API_STUB_SCANNERS", "Scanner A;スキャナB");
            Environment.SetEnvironmentVariable("CP3API_STUB_FEEDER", Feeder);
            // FirstCallAppendsTheRegisteredSdkFolderToPath expects PATH to end with this folder
            // after the first call, so the value is written here, before any test runs.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + AppPaths, "Path", SdkFolder);
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AppPaths, true))
            {
                // Passing false keeps DeleteValue from throwing when the value is already gone.
                key.DeleteValue("Path", false);
            }
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit builds one StubFixture before the first test of this collection and disposes it after
    /// the last.
    /// </summary>
    [CollectionDefinition("CP3API")]
    public class StubCollection : ICollectionFixture<StubFixture> { }

    [Collection("CP3API")]
    public class CP3APITests
    {
        readonly StubFixture fixture;

        public CP3APITests(StubFixture fixture)
        {
            this.fixture = fixture;
        }

        static void StartScan(PageScannedDelegate callback)
        {
            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            Assert.Equal(0, CP3API.CPAPISetScanner("Scanner A"));
            // These values come back in the callbacks: param3 is 7 on every page, and the two
            // sheets are numbered 5 and 6.
            var info = new CPAPISCANINFO { dwSize = Marshal.SizeOf(typeof(CPAPISCANINFO)), dwCallbackFunc = callback, dwParam1 = 7, nStartPage = 5 };
            Assert.Equal(0, CP3API.CPAPISetScanParam4DotNet(ref info));
        }

        [Fact]
        public void InitializeStartsAndDoneEndsTheSession()
        {
            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            Assert.Equal(0, CP3API.CPAPIScannerSetting());
            Assert.Equal(0, CP3API.CPAPIDone());
            // Once CPAPIDone has ended the session, a call that needs it returns nonzero. The
            // second half checks that CPAPIDoneEx ends it the same way.
            Assert.NotEqual(0, CP3API.CPAPIScannerSetting());

            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            Assert.Equal(0, CP3API.CPAPIDoneEx(100, true));
            Assert.NotEqual(0, CP3API.CPAPIScannerSetting());
        }

        [Fact]
        public void ProbedScannersAreListedAndChosen()
        {
            var scanPage = new ScanPage();
            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            // The delegate adds each probed name to ScanPage.ScannerList while the native call
            // runs, so the list can be checked as soon as it returns.
            Assert.Equal(0, CP3API.CPAPIListProbedDevice(scanPage.scannerListDelegate));
            Assert.Equal(new[] { "Scanner A", "スキャナB" }, scanPage.ScannerList);

            Assert.Equal(0, CP3API.CPAPIIsDeviceProbed("スキャナB"));
            Assert.Equal(0, CP3API.CPAPISetScanner("スキャナB"));
            Assert.Equal(0, CP3API.CPAPISelectScanner());
            Assert.Equal(0, CP3API.CPAPIScannerSetting());
            Assert.Equal(0, CP3API.CPAPIUnloadScannerDriver());
            Assert.Equal(0, CP3API.CPAPIDone());
        }

        [Fact]
        public void ScanSettingsAndTagParametersAreKept()
        {
            string profile = Path.Combine(fixture.Root, "settings.prf");
            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            var info = new CPAPISCANINFO { nStartPage = 1, nMaxScanPages = 10, lpszProfile = profile, lpszUserPassword = "u", lpszOwnerPassword = "o" };
            Assert.Equal(0, CP3API.CPAPISetScanParam(ref info));
            Assert.Equal(0, CP3API.CPAPISetScanParam4DotNet(ref info));

            // The reads below depend on what is set here: tag 1 gets longs at indexes 0 and 1, so
            // its length is 2 and index 1 gives 600. Tag 2 gets "Letter" at index 1.
            Assert.Equal(0, CP3API.CPAPISetParamLong(1, 300, 0));
            Assert.Equal(0, CP3API.CPAPISetParamLong(1, 600, 1));
            Assert.Equal(0, CP3API.CPAPISetParamString(2, "A4"));
            Assert.Equal(0, CP3API.CPAPISetParamStringEx(2, "Letter", 1));
            Assert.Equal(0, CP3API.CPAPISetParamRational(3, 1, 3, 0));
            Assert.Equal(0, CP3API.CPAPISetParamLength(4, 8));
            Assert.Equal(0, CP3API.CPAPISetParamUI(0));

            int value = 0, num = 0, denom = 0, length = 0, type1 = 0, type2 = 0;
            Assert.Equal(0, CP3API.CPAPIGetParamLong(1, ref value, 1));
            Assert.Equal(600, value);
            Assert.Equal(0, CP3API.CPAPIGetParamRational(3, ref num, ref denom, 0));
            Assert.Equal(new[] { 1, 3 }, new[] { num, denom });
            Assert.Equal(0, CP3API.CPAPIGetParamLength(1, ref length));
            Assert.Equal(2, length);
            Assert.Equal(0, CP3API.CPAPIGetParamLength(4, ref length));
            Assert.Equal(8, length);
            Assert.Equal(0, CP3API.CPAPIGetParamType(1, ref type1));
            Assert.Equal(0, CP3API.CPAPIGetParamType(2, ref type2));
            Assert.NotEqual(type1, type2);

            var text = new StringBuilder(16);
            Assert.Equal(0, CP3API.CPAPIGetParamString(2, text, 16));
            Assert.Equal("A4", text.ToString());
            // A length of 4 leaves room for three characters and the terminator, so only "Let" of
            // "Letter" comes back.
            Assert.Equal(0, CP3API.CPAPIGetParamStringEx(2, text, 4, 1));
            Assert.Equal("Let", text.ToString());

            IntPtr cap = new IntPtr(0x1234), read = IntPtr.Zero;
            Assert.Equal(0, CP3API.CPAPISetCapParam(5, ref cap));
            Assert.Equal(0, CP3API.CPAPIGetCapParam(5, ref read));
            Assert.Equal(cap, read);
            Assert.Equal(0, CP3API.CPAPIDrvSend(1, 2, 3));

            Assert.Equal(0, CP3API.CPAPIMakeProfile(profile));
            string written = File.ReadAllText(profile);
            // The profile has one tab-separated line per value (tag, index, value), with a
            // rational written as num/denom. So 1/3 at index 0 of tag 3 becomes "3\t0\t1/3".
            Assert.Contains("1\t1\t600\n", written);
            Assert.Contains("2\t1\tLetter\n", written);
            Assert.Contains("3\t0\t1/3\n", written);
            Assert.Equal(0, CP3API.CPAPIDone());
        }

        [Fact]
        public void EachScanCallFeedsSheetsToThePageCallback()
        {
            var pages = new List<string[]>();
            var numbers = new List<int>();
            PageScannedDelegate callback = (nEvent, param1, param2, param3) =>
            {
                // param1 points at the page's CPAPIIMAGEINFO in native memory, which is read here
                // both as a struct and as strings.
                Assert.Equal(7u, param3);
                Assert.Equal(140u, CP3APIUtil.GetImageFromMemory(param1).dwSize);
                pages.Add(CP3APIUtil.GetStringsFromCPAPIIMAGEINFO(param1));
                numbers.Add(param2);
                return 0;
            };
            StartScan(callback);
            Assert.Equal(0, CP3API.CPAPIScanBatch());
            Assert.Equal(new[] { 5, 6 }, numbers);
            // Index 0 is the sheet file's path and the file's lines follow. Sheet 1's eleven lines
            // fill indexes 1 to 11, while sheet 2 fills indexes 1 and 2 and leaves 3 and 4 null.
            Assert.Equal(Path.Combine(fixture.Feeder, "1.txt"), pages[0][0]);
            Assert.Equal(new[] { "BC1", "OCR1", "IMP1", "L0", "L1", "L2", "L3", "L4", "L5", "L6", "L7" }, new ArraySegment<string>(pages[0], 1, 11));
            Assert.Equal(new[] { "BC2", "OCR2", null, null }, new ArraySegment<string>(pages[1], 1, 4));

            // StartScan runs again before each variant. CPAPIScanPage is expected to deliver one
            // sheet and the others both; the delegate comparison with the method group picks which
            // count applies.
            foreach (Func<int> scan in new Func<int>[] { CP3API.CPAPIScanPage, CP3API.CPAPIScanAppend, CP3API.CPAPIScanInsert, CP3API.CPAPIScanReplace })
            {
                pages.Clear();
                StartScan(callback);
                Assert.Equal(0, scan());
                Assert.Equal(scan == CP3API.CPAPIScanPage ? 1 : 2, pages.Count);
            }
            Assert.Equal(0, CP3API.CPAPIDone());
            // Keeps the lambda reachable until after CPAPIDone, so the garbage collector cannot
            // reclaim it while the native side may still call it through dwCallbackFunc.
            GC.KeepAlive(callback);
        }

        [Fact]
        public void PageImagesAreDrawnAndCompressed()
        {
            var images = new List<CPAPIIMAGEINFO>();
            PageScannedDelegate callback = (nEvent, param1, param2, param3) =>
            {
                images.Add(CP3APIUtil.GetImageFromMemory(param1));
                return 0;
            };
            StartScan(callback);
            Assert.Equal(0, CP3API.CPAPIScanBatch());
            Assert.Equal(0, CP3API.CPAPIDrawImageEx(IntPtr.Zero, 0));
            Assert.Equal(2, images.Count);
            foreach (CPAPIIMAGEINFO page in images)
            {
                CPAPIIMAGEINFO image = page;
                IntPtr buffer = IntPtr.Zero;
                int size = 0;
                string file = Path.Combine(fixture.Root, "page.out");
                Assert.Equal(0, CP3API.CPAPIDrawImage(IntPtr.Zero, ref image));
                // The compressed bytes must match the sheet file named in the image info and also
                // page.out, which is overwritten for each page. The buffer is copied into a
                // managed array before it goes to CPAPIDeleteBuffer.
                Assert.Equal(0, CP3API.CPAPICompImage(ref image, ref buffer, ref size, 0, file));
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                CP3API.CPAPIDeleteBuffer(buffer);
                Assert.Equal(File.ReadAllBytes(image.lpszFileName), bytes);
                Assert.Equal(bytes, File.ReadAllBytes(file));
            }
            Assert.Equal(0, CP3API.CPAPIDone());
            GC.KeepAlive(callback);
        }

        [Fact]
        public void FirstCallAppendsTheRegisteredSdkFolderToPath()
        {
            Assert.Equal(0, CP3API.CPAPIInitialize(IntPtr.Zero));
            Assert.Equal(0, CP3API.CPAPIDone());
            // Only the end of PATH is checked, because the folder is expected after whatever PATH
            // already held.
            Assert.EndsWith(fixture.SdkFolder, Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void TracedCallLogsArgumentsStructFieldsAndHandlesInHex()
        {
            // A fresh GUID, plus a random handle of at least 0x10000 logged in hex, makes these
            // lines unique in the daily log that other tests and runs also append to.
            string mark = Guid.NewGuid().ToString("N");
            var info = new CPAPISCANINFO { lpszProfile = mark, lpszUserPassword = "user" + mark, lpszOwnerPassword = "owner" + mark };
            long handle = new Random().Next(0x10000, int.MaxValue);
            Assert.Equal(0, CP3API.CPAPIInitialize(new IntPtr(handle)));
            Assert.Equal(0, CP3API.CPAPISetScanParam(ref info));
            // The unknown name is refused, and the log must show code -2 with the name as the
            // argument.
            Assert.NotEqual(0, CP3API.CPAPISetScanner(mark));
            Assert.Equal(0, CP3API.CPAPIDone());

            string log = TraceLog.Read();
            Assert.Contains("\treturn 0-- CP3API.CPAPIInitialize(" + handle.ToString("X") + "/)\t", log);
            Assert.Contains("\treturn 0-- CP3API.CPAPISetScanParam(CP3APIDotNet.CPAPISCANINFO/)\t", log);
            Assert.Contains("\t\tlpszProfile[String]:" + mark + "\t", log);
            Assert.Contains("\t\tlpszUserPassword[String]:********\t", log);
            Assert.Contains("\t\tlpszOwnerPassword[String]:********\t", log);
            Assert.DoesNotContain("user" + mark, log);
            Assert.DoesNotContain("owner" + mark, log);
            Assert.Contains("\treturn -2-- CP3API.CPAPISetScanner(" + mark + "/)\t", log);
        }
    }
}
