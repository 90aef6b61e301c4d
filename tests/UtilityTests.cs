/*
 * These tests check Traceable's log format and level switch by reading back the shared daily trace
 * file. They also check CP3APIUtil's readers of native memory, first on a zero pointer and then on
 * a CPAPIIMAGEINFO written into memory mapped below 2 GiB, so that its address fits the int
 * parameter.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CP3APIDotNet;
using CP3APIDotNet.Utility;
using Xunit;

// Every test appends to the same daily trace file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CP3APIDotNet.Tests
{
    static class TraceLog
    {
        /// <summary>Reads the daily log file by the name that Traceable gives it.</summary>
        public static string Read()
        {
            // The name starts with a backslash, so the file sits at the root of the current drive,
            // one file per day.
            string file = @"\CP3APIDotNet_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // FileShare.ReadWrite lets the file open even while another handle still has it open
            // for writing.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                return reader.ReadToEnd();
            }
        }
    }

    public class UtilityTests
    {
        [DllImport("libc")]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        [Fact]
        public void OutInfoWritesTheCallWithPasswordsMaskedAndLevelsChooseWarningsAndErrors()
        {
            string mark = Guid.NewGuid().ToString("N");
            var info = new CPAPISCANINFO { lpszProfile = mark, lpszUserPassword = "user" + mark, lpszOwnerPassword = "owner" + mark };

            Traceable.OutInfo("info " + mark, "Caller", "Method", new object[] { 3, info });
            Traceable.OutWarning("warning " + mark);
            Traceable.OutError("error " + mark);
            // tSwitch is private, so reflection lowers its level to Error, and the finally block
            // sets it back to Info so that later tests are not filtered.
            var level = (System.Diagnostics.TraceSwitch)typeof(Traceable)
                .GetField("tSwitch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            level.Level = System.Diagnostics.TraceLevel.Error;
            try
            {
                Traceable.OutWarning("unwanted " + mark);
                Traceable.OutError("only " + mark);
            }
            finally
            {
                level.Level = System.Diagnostics.TraceLevel.Info;
            }

            string[] lines = TraceLog.Read().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int call = Array.FindIndex(lines, l => l.Contains("\tinfo " + mark + "-- Caller.Method(3/CP3APIDotNet.CPAPISCANINFO/)\t"));
            Assert.True(call >= 0);
            // The test expects each public field on its own line after the call line, in GetFields
            // order. The sixth field, lpszProfile, is therefore at call + 6, and the two passwords
            // follow it.
            string[] fields = typeof(CPAPISCANINFO).GetFields().Select(f => f.Name).ToArray();
            for (int i = 0; i < fields.Length; i++)
            {
                Assert.Contains("\t\t" + fields[i] + "[", lines[call + 1 + i]);
            }
            Assert.Contains("\t\tlpszProfile[String]:" + mark + "\t", lines[call + 6]);
            Assert.Contains("\t\tlpszUserPassword[String]:********\t", lines[call + 7]);
            Assert.Contains("\t\tlpszOwnerPassword[String]:********\t", lines[call + 8]);
            Assert.DoesNotContain(lines, l => l.Contains("user" + mark) || l.Contains("owner" + mark));
            Assert.Contains(lines, l => l.EndsWith("\twarning " + mark + "\t"));
            Assert.Contains(lines, l => l.EndsWith("\terror " + mark + "\t"));
            Assert.Contains(lines, l => l.EndsWith("\tonly " + mark + "\t"));
            Assert.DoesNotContain(lines, l => l.Contains("unwanted " + mark));
        }

        [Fact]
        public void ZeroPointerGivesEmptyStringDefaultStructAndNoStrings()
        {
            // A zero pointer gives an empty string, a default struct and a null array, so no
            // memory is read.
            Assert.Equal("", CP3APIUtil.GetStringFromMemory(0));
            CPAPIIMAGEINFO info = CP3APIUtil.GetImageFromMemory(0);
            Assert.Equal(0u, info.dwSize);
            Assert.Null(info.lpszFileName);
            Assert.Null(CP3APIUtil.GetStringsFromCPAPIIMAGEINFO(0));
        }

        [Fact]
        public void OcrLinesAreReadOnlyWhenDwSizeIsAtLeast88()
        {
            // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS: the int pointer needs memory below 2 GiB.
            IntPtr low = mmap(new IntPtr(0x30000000), (UIntPtr)4096, 3, 0x22, -1, IntPtr.Zero);
            Assert.InRange(low.ToInt64(), 1, int.MaxValue - 4096);
            // With dwSize at 84, below 88, the lpszOCRs strings are skipped even though two are
            // set, and indexes 4 onward come back null.
            var info = new CPAPIIMAGEINFO { dwSize = 84, lpszFileName = "page.tif", lpszBarcode = "4901234567894", lpszOCRs0 = "first", lpszOCRs7 = "last" };
            Marshal.StructureToPtr(info, low, false);

            string[] strings = CP3APIUtil.GetStringsFromCPAPIIMAGEINFO((int)low);
            Assert.Equal(new[] { "page.tif", "4901234567894", null, null }, strings.Take(4));
            Assert.All(strings.Skip(4), Assert.Null);

            // dwSize is the first field, so writing 88 at offset 0 changes only dwSize, and
            // indexes 4 and 11 are then read.
            Marshal.WriteInt32(low, 88);
            strings = CP3APIUtil.GetStringsFromCPAPIIMAGEINFO((int)low);
            Assert.Equal("first", strings[4]);
            Assert.Equal("last", strings[11]);
        }
    }
}
