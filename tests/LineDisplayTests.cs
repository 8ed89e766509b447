/*
 * Tests the service object through the abstract base, on Linux only, since they rely on libc.so.6,
 * /proc/self/fd and stty. Each test gets a fresh temp directory holding an empty file named LPT1.
 * It finds the service object by its attribute, opens and claims it, and after enabling compares
 * the bytes that reached the device with sequences built from Cmd and Chars. Those bytes are read
 * from the LPT1 file, or from a pseudo-terminal master that plays the serial display. Sent drops
 * the start sequence that enabling writes, so most tests compare only what their own calls
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using Xunit;

namespace VelneVia.PointOfService.PriteNor.Tests
{
    // drives the service object as the host does and reads back the bytes that reached the device
    public class LineDisplayTests : IDisposable
    {
        /// <summary>
        /// These are Linux open flag values; O_NONBLOCK makes read on the master return -1 at once
        /// when nothing is waiting, which the idle loop in the COM test depends on.
        /// </summary>
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int O_NONBLOCK = 0x800;

        [DllImport("libc.so.6")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc.so.6")]
        private static extern int grantpt(int fd);
        [DllImport("libc.so.6")]
        private static extern int unlockpt(int fd);
        [DllImport("libc.so.6")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc.so.6")]
        private static extern int read(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6")]
        private static extern int close(int fd);

        // the hex digits of a Guid hold no COM, LPT or USB
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string lpt;

        public LineDisplayTests()
        {
            // The file starts empty, so every byte found in it later was written by the display;
            // the description test ties the LPT wording to a path with this name.
            lpt = Path.Combine(dir, "LPT1");
            File.WriteAllBytes(lpt, new byte[0]);
        }

        public void Dispose()
        {
            // Deleting recursively also removes the COM1 symbolic link, but not the terminal it
            // points to.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A command frame is the three-byte prefix, the command bytes, then a zero, so Cmd(0x11,
        /// 0xFF) gives 1B 04 05 11 FF 00.
        /// </summary>
        private static byte[] Cmd(params byte[] command)
        {
            return new byte[] { 0x1B, 0x04, 0x05 }.Concat(command).Append((byte)0).ToArray();
        }

        /// <summary>
        /// Each character keeps only its low byte, and a zero ends the text, so Chars("A") gives 41
        /// 00.
        /// </summary>
        private static byte[] Chars(string text)
        {
            return text.Select(c => (byte)c).Append((byte)0).ToArray();
        }

        // reset, set display, cursor off, brightness 100
        private static readonly byte[] Start = Cmd(0x14).Concat(Cmd(0x0A)).Concat(Cmd(0x09)).Concat(Cmd(0x11, 0xFF)).ToArray();

        // finds the service object by its attribute, creates it, gives it the path, opens and claims it
        private static LineDisplayBase Create(string devicePath)
        {
            // Single fails the test if no type, or more than one, carries a matching attribute;
            // the named class serves only to reach the assembly.
            Type type = typeof(MELTEMEXLineDisplay).Assembly.GetTypes().Single(t =>
                t.GetCustomAttribute<ServiceObjectAttribute>() is ServiceObjectAttribute so &&
                so.DeviceType == DeviceType.LineDisplay && so.Name == "PriteNor");
            LineDisplayBase display = (LineDisplayBase)Activator.CreateInstance(type);
            display.DevicePath = devicePath;
            display.Open();
            display.Claim(1000);
            return display;
        }

        private LineDisplayBase EnableLpt()
        {
            LineDisplayBase display = Create(lpt);
            display.DeviceEnabled = true;
            return display;
        }

        // what reached the LPT display after its start sequence
        private byte[] Sent()
        {
            // Start is four frames of 5, 5, 5 and 6 bytes, so the first 21 bytes are skipped.
            return File.ReadAllBytes(lpt).Skip(Start.Length).ToArray();
        }

        private bool HeldOpen(string path)
        {
            // Each entry in /proc/self/fd is a link to a file this process holds open; lpt is a
            // full path, so it can equal a link target exactly.
            return new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Any(fd => fd.LinkTarget == path);
        }

        [Fact]
        public void HostFindsCreatesAndEnablesOnLptWhichGetsTheStartSequence()
        {
            LineDisplayBase display = EnableLpt();

            Assert.True(display.DeviceEnabled);
            Assert.Equal(Start, File.ReadAllBytes(lpt));
            display.Close();
        }

        [Fact]
        public void EnableOnComSetsTheTerminalTo9600With8N1AndSendsTheStartSequence()
        {
            // The master end is kept by the test. grantpt and unlockpt let the slave be opened,
            // ptsname names it, and the COM1 link points there, so the service object opens the
            // slave as its serial port.
            int master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            grantpt(master);
            unlockpt(master);
            string terminal = Marshal.PtrToStringAnsi(ptsname(master));
            string com = Path.Combine(dir, "COM1");
            File.CreateSymbolicLink(com, terminal);
            try
            {
                LineDisplayBase display = Create(com);
                display.DeviceEnabled = true;

                List<byte> received = new List<byte>();
                byte[] buffer = new byte[256];
                // Reading stops after 10 empty reads in a row, about 200 ms of quiet at 20 ms
                // each; any byte resets the count, and Math.Max turns the -1 of an empty read into
                // taking nothing.
                for (int idle = 0; idle < 10; )
                {
                    int n = read(master, buffer, buffer.Length);
                    received.AddRange(buffer.Take(Math.Max(n, 0)));
                    idle = n > 0 ? 0 : idle + 1;
                    Thread.Sleep(20);
                }
                // stty -a prints the slave's line settings, which the asserts check for 9600 baud,
                // 8 data bits, no parity and one stop bit.
                Process sttyRun = Process.Start(new ProcessStartInfo("stty", "-a -F " + terminal) { RedirectStandardOutput = true });
                string stty = sttyRun.StandardOutput.ReadToEnd();
                // stty holds a copy of the master until it ends
                sttyRun.WaitForExit();
                // then the display is unplugged
                close(master);
                // Setting master to -1 turns the close in finally into a call that just fails,
                // rather than closing a descriptor number that may have been reused.
                master = -1;
                // With the master gone, the external health check answers with the error text and
                // writing text throws NoExist.
                string health = display.CheckHealth(HealthCheckLevel.External);
                PosControlException ex = Assert.Throws<PosControlException>(() => display.DisplayText("A"));
                display.Close();

                Assert.Equal(Start, received);
                Assert.Contains("speed 9600 baud", stty);
                Assert.Contains(" cs8 ", stty);
                Assert.Contains("-parenb", stty);
                Assert.Contains("-cstopb", stty);
                Assert.Equal("Error when send command to linedisplay", health);
                Assert.Equal(ErrorCode.NoExist, ex.ErrorCode);
            }
            finally
            {
                close(master);
            }
        }

        [Fact]
        public void EnableErrorsAreNoExistAndLeaveTheDeviceDisabled()
        {
            string plainCom = Path.Combine(dir, "COM2");
            File.WriteAllBytes(plainCom, new byte[0]);
            // These are a bare name, another word, a COM path with no file behind it, and a COM
            // path that is a plain file rather than a terminal; each must fail to enable with
            // NoExist.
            foreach (string path in new[] { "USB", "PORT", Path.Combine(dir, "COM3"), plainCom })
            {
                LineDisplayBase display = Create(path);

                PosControlException ex = Assert.Throws<PosControlException>(() => display.DeviceEnabled = true);
                Assert.Equal(ErrorCode.NoExist, ex.ErrorCode);
                Assert.False(display.DeviceEnabled);
                display.Close();
            }
        }

        [Fact]
        public void DisplayTextSelectsEachPlaceWritesItsCharacterMovesTheCursorThenStopsBlink()
        {
            LineDisplayBase display = EnableLpt();

            display.DisplayText("AB");
            display.Close();

            // After "AB" the cursor sits at place 2 (row 0, column 2). The same cursor frame
            // follows both characters, so the final cursor place is what gets sent after each one,
            // and each character goes after its own place frame of 0 and 1.
            byte[] cursor = Cmd(0x0F, 2);
            byte[] expected = Cmd(0x0F, 0).Concat(Chars("A")).Concat(cursor)
                .Concat(Cmd(0x0F, 1)).Concat(Chars("B")).Concat(cursor).Concat(Cmd(0x12)).ToArray();
            Assert.Equal(expected, Sent());
        }

        [Fact]
        public void BlinkTextSendsBlinkAndPlacesPast40AreSkipped()
        {
            LineDisplayBase display = EnableLpt();

            display.DisplayText(new string('x', 41), DisplayTextMode.Blink);
            display.Close();

            // the cursor ends past the screen, so it is not sent
            IEnumerable<byte> expected = new byte[0];
            // Forty-one characters from place 0 fill places 0 to 39 of the 20 by 2 screen. Place
            // 40 is dropped, and the final cursor at 41 (row 2, column 1) is off screen, so blink
            // text ends with 0x08 where normal text ends with 0x12.
            for (byte place = 0; place < 40; place++)
            {
                expected = expected.Concat(Cmd(0x0F, place)).Concat(Chars("x"));
            }
            Assert.Equal(expected.Concat(Cmd(0x08)).ToArray(), Sent());
        }

        /// <summary>
        /// Each case gives the brightness asked for, the brightness kept and the level byte sent; 0
        /// and 55 both come out as 20, with level 0x20.
        /// </summary>
        [Theory]
        [InlineData(0, 20, 0x20)]
        [InlineData(40, 40, 0x40)]
        [InlineData(60, 60, 0x60)]
        [InlineData(100, 100, 0xFF)]
        [InlineData(55, 20, 0x20)]
        public void BrightnessSendsItsLevel(int brightness, int taken, byte level)
        {
            LineDisplayBase display = EnableLpt();

            display.DeviceBrightness = brightness;

            Assert.Equal(taken, display.DeviceBrightness);
            Assert.Equal(Cmd(0x11, level), Sent());
            display.Close();
        }

        [Fact]
        public void CursorTypeSendsCursorOnOrOffOnlyWhenItChanges()
        {
            LineDisplayBase display = EnableLpt();

            display.CursorType = DisplayCursors.Underline;
            // Setting the same cursor type a second time sends nothing, so only one 0x1C and one
            // 0x09 reach the device.
            display.CursorType = DisplayCursors.Underline;
            display.CursorType = DisplayCursors.None;
            display.Close();

            Assert.Equal(Cmd(0x1C).Concat(Cmd(0x09)).ToArray(), Sent());
        }

        [Fact]
        public void CheckHealthAnswersAndIsRefusedUntilEnabled()
        {
            LineDisplayBase display = Create(lpt);
            // The check needs the device enabled; the external check then also writes "Logic
            // Control, Inc." at place 0, which is the only thing Sent should hold.
            Assert.Equal(ErrorCode.Disabled, Assert.Throws<PosControlException>(() => display.CheckHealth(HealthCheckLevel.Internal)).ErrorCode);
            display.DeviceEnabled = true;

            Assert.Equal("Ok", display.CheckHealth(HealthCheckLevel.Internal));
            Assert.Equal("OK", display.CheckHealth(HealthCheckLevel.External));
            Assert.Equal("OK", display.CheckHealthText);
            display.Close();

            Assert.Equal(Cmd(0x0F, 0).Concat(Chars("Logic Control, Inc.")).ToArray(), Sent());
        }

        [Fact]
        public void DirectIOReturnsItsDataAndObject()
        {
            LineDisplayBase display = Create(lpt);
            object obj = new object();

            // DirectIO is called on a device that is claimed but not enabled, and it echoes the
            // data and the same object back.
            DirectIOData result = display.DirectIO(1, 7, obj);

            Assert.Equal(7, result.Data);
            Assert.Same(obj, result.Object);
            display.Close();
        }

        [Fact]
        public void ReportsItsCapabilitiesScreenAndPortInTheDescription()
        {
            // The path is only text here, since nothing opens it before enabling; the description
            // follows DevicePath on each read, and lowercase lpt1 still counts as LPT.
            LineDisplayBase display = Create("COM1");

            Assert.True(display.Properties.CapBrightness && display.Properties.CapHMarquee && display.Properties.CapVMarquee);
            Assert.Equal(DisplayCursors.Underline, display.Properties.CapCursorType);
            Assert.Equal(new[] { 998 }, display.CharacterSetList);
            Assert.Equal((20, 2, 50), (display.DeviceColumns, display.DeviceRows, display.DeviceWindows));
            Assert.Equal("Service object for VelneVia LineDisplay Serial Port", display.ServiceObjectDescription);
            display.DevicePath = "lpt1";
            Assert.Equal("Service object for VelneVia LineDisplay LPT Port", display.ServiceObjectDescription);
            display.DevicePath = "USB";
            Assert.Equal("Service object for VelneVia LineDisplay", display.ServiceObjectDescription);
            display.Close();
        }

        [Fact]
        public void DisableAndCloseCloseTheHandleAndNothingMoreReachesTheDevice()
        {
            LineDisplayBase display = EnableLpt();

            display.DeviceEnabled = false;
            Assert.False(HeldOpen(lpt));
            display.DeviceEnabled = true;
            Assert.True(HeldOpen(lpt));
            display.Close();
            Assert.Equal(ErrorCode.Closed, Assert.Throws<PosControlException>(() => display.CheckHealthText).ErrorCode);
            // The base setter stores the value without any check, so the file ending as just Start
            // shows that the closed service object writes nothing.
            display.DeviceBrightness = 40;

            Assert.False(HeldOpen(lpt));
            Assert.Equal(Start, File.ReadAllBytes(lpt));
        }
    }
}
