/*
 * Implements a POS for .NET LineDisplay service object that drives the display by writing raw byte
 * frames to a Win32 file handle. Open creates the MeltemexDevice wrapper, but no handle is opened
 * until DeviceEnabled is set true. Enabling resolves DevicePath to a driver path: COM and LPT
 * paths are used as given, and USB is looked up through WMI port captions. It then opens the
 * handle, applies serial settings to COM paths and sends an initialization sequence. DisplayData,
 * which LineDisplayBase invokes, turns each cell into a position-select frame plus one character
 * byte. Every write goes through sendCommand, which follows each payload with a single zero byte.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using System.Text;
using System.IO.Ports;

namespace VelneVia.PointOfService.PriteNor
{
    /// <summary>
    /// Registers the class with POS for .NET discovery as a LineDisplay service object named
    /// PriteNor.
    /// </summary>
    [ServiceObject(DeviceType.LineDisplay, "PriteNor", "Service object for VelneVia LineDisplay", 1, 8)]
    public class MELTEMEXLineDisplay : LineDisplayBase
    {
        /// <summary>
        /// CharacterSetList compares m_nPDType against this value to decide which character set
        /// list to report.
        /// </summary>
        private const int PD_TYPE_REGULAR = 0;

        // control commands
        private const Byte LCLD_C0 = 0x1B;
        /// <summary>
        /// LCLD_C0, LCLD_C1 and LCLD_C2 make up the three-byte prefix that MeltemexCommand and
        /// MeltemexCommandParam place before every command byte.
        /// </summary>
        private const Byte LCLD_C1 = 0x04;
        private const Byte LCLD_C2 = 0x05;
        private const Byte LCLD_SET_SCROLL = 0x07;

        /// <summary>
        /// Each of these goes in the fourth byte of a framed command. LCLD_SET_DISPLAY is sent once
        /// per enable by InitDevice, and LCLD_BRIGHTNESS is followed by a parameter byte chosen in
        /// the DeviceBrightness setter.
        /// </summary>
        private const Byte LCLD_SET_DISPLAY = 0x0A;
        private const Byte LCLD_BRIGHTNESS = 0x11;
        private const Byte LCLD_BACK_SPACE = 0x19;
        private const Byte LCLD_HORIZONTAL_TAB = 0x1D;
        private const Byte LCLD_LINE_FEED = 0x06;
        private const Byte LCLD_CARRIAGE_RETURN = 0x0C;

        /// <summary>
        /// LCLD_DIGIT_SELECT takes a parameter byte holding the linear cell index DeviceColumns *
        /// row + column, which DisplayCharCell and UpdateCursor compute.
        /// </summary>
        private const Byte LCLD_CURSOR_ON = 0x1C;
        private const Byte LCLD_CURSOR_OFF = 0x09;
        private const Byte LCLD_RESET = 0x14;
        private const Byte LCLD_DIGIT_SELECT = 0x0F;
        private const Byte LCLD_ALPHANUMERIC_MESSAGE_SCROLL = 0x16;

        /// <summary>
        /// These are sent exactly once at the end of each DisplayData call, so blinking is switched
        /// for the display as a whole rather than per cell.
        /// </summary>
        private const Byte LCLD_BLINK = 0x08;
        private const Byte LCLD_STOP_BLINK = 0x12;

        // port constants
        private const string PORT_PD3 = "\\\\.\\LCLD3\\";
        /// <summary>
        /// findExistedUsbPort returns one of these driver paths when a serial port's WMI caption
        /// contains it. Within one port they are tested in the order PD3, PD6, PD9, LD1.
        /// </summary>
        private const string PORT_PD6 = "\\\\.\\LCLD6\\";
        private const string PORT_PD9 = "\\\\.\\LCLD9\\";
        private const string PORT_LD1 = "\\\\.\\LCLD1\\";

        // integer representation of LD type
        // either 0-regular or 1-other
        private int m_nPDType;
        // physical connection
        private MeltemexDevice m_Device;
        /// <summary>
        /// Holds the result of the last CheckHealth call; Open resets it to an empty string and
        /// CheckHealthText returns it.
        /// </summary>
        private string checkhealthtext;
        /// <summary>
        /// Cleared at the start of every DisplayData call and set by DisplayCell when any cell in
        /// that batch carries the blinking attribute.
        /// </summary>
        private bool BlinkOn;

        /// <summary>
        /// Capabilities are filled in at construction, so they can be read before Open.
        /// </summary>
        public MELTEMEXLineDisplay()
            : base()
        {
            initLD();
        }

        ~MELTEMEXLineDisplay()
        {
            Dispose(false);
        }
        #region POS interface
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                if (disposing)
                {
                    base.Dispose(disposing);
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Each advertised capability matches what the overrides handle: brightness has a setter
        /// that sends a command, blinking is driven from cell attributes, and the underline cursor
        /// is switched by CursorType. With PD_TYPE_REGULAR, CharacterSetList reports only the ASCII
        /// set.
        /// </summary>
        private void initLD()
        {
            m_nPDType = PD_TYPE_REGULAR;

            Properties.CapBitmap = false;
            Properties.CapBlink = DisplayBlink.All;
            Properties.CapBlinkRate = false;
            Properties.CapBrightness = true;
            Properties.CapCharacterSet = CharacterSetCapability.Ascii;
            Properties.CapCursorType = DisplayCursors.Underline;
            Properties.CapCustomGlyph = false;
            Properties.CapDescriptors = false;
            Properties.CapHMarquee = true;
            Properties.CapICharWait = false;
            Properties.CapMapCharacterSet = false;
            Properties.CapPowerReporting = PowerReporting.None;
            Properties.CapReadBack = DisplayReadBack.None;
            Properties.CapReverse = DisplayReverse.None;
            Properties.CapUpdateFirmware = false;
            Properties.CapVMarquee = true;
        }
        /// <summary>
        /// Only the wrapper object is created here. Writes made before DeviceEnabled opens a handle
        /// return 0 and reach nothing, because WriteData checks for a zero handle.
        /// </summary>
        public override void Open()
        {
            base.Open();
            checkhealthtext = "";
            m_Device = new MeltemexDevice();
        }

        /// <summary>
        /// Disabling first closes the handle through the DeviceEnabled setter. The following
        /// CloseDevice call is harmless because CloseDevice does nothing once the handle is zero.
        /// </summary>
        public override void Close()
        {
            DeviceEnabled = false;
            this.Release();
            m_Device.CloseDevice();
            base.Close();
        }

        public override string CheckHealthText
        {
            get
            {
                // Both arguments are false, so the last health text can be read without claiming
                // or enabling the device.
                VerifyState(false, false);
                return checkhealthtext;
            }
        }

        /// <summary>
        /// Selects position 0 and writes a fixed text to the display. Any exception from either
        /// write, such as the PosControlException WriteData throws when WriteFile fails, produces
        /// the error text instead of "OK".
        /// </summary>
        private void checkExternalHealth()
        {
            // Send a simple command to see if we get an error
            string desc = "Logic Control, Inc.";
            char[] temp = desc.ToCharArray();
            byte[] bDesc = new byte[40];

            // Each char is narrowed to its low byte. Only temp.Length bytes are filled and later
            // sent, not the whole 40-byte buffer.
            for (int i = 0; i < temp.Length; i++)
            {
                bDesc[i] = (byte)temp[i];
            }
            try
            {
                this.MeltemexCommandParam(LCLD_DIGIT_SELECT, 0);

                this.sendCommand(bDesc, temp.Length);

                checkhealthtext = "OK";
            }
            catch (Exception)
            {
                checkhealthtext = "Error when send command to linedisplay";
            }

        }

        public override String CheckHealth(HealthCheckLevel level)
        {
            // The true arguments require the device to be claimed and enabled, so the handle is
            // open before the external check writes to it.
            VerifyState(true, true);

            // The internal level touches no hardware. Levels other than Internal and External
            // leave checkhealthtext as it was and return that older text.
            if (level == HealthCheckLevel.Internal)
            {
                checkhealthtext = "Ok";
            }
            else if (level == HealthCheckLevel.External)
            {
                this.checkExternalHealth();
            }

            return checkhealthtext;
        }

        /// <summary>
        /// The command number is not examined. The call writes nothing to the device and returns a
        /// DirectIOData built from the caller's data and obj.
        /// </summary>
        public override DirectIOData  DirectIO(int command,int data,object obj)
        {
            VerifyState(false, false);
            return new DirectIOData(data, obj);
        }
        #endregion

        #region device management

        /// <summary>
        /// Each cell costs two framed writes: a position select plus the character, then a position
        /// select for the cursor. The blink state is decided only after the whole batch. For
        /// example, three cells with one blinking produce a single LCLD_BLINK at the end, and a
        /// batch with none produces LCLD_STOP_BLINK.
        /// </summary>
        protected override void DisplayData(Cell[] cells)
        {
            BlinkOn = false;
            foreach (Cell cell in cells)
            {
                DisplayCell(cell);
                // Repositioning after every cell leaves the hardware position at the logical
                // cursor once the last cell is written.
                UpdateCursor();
            }
            if (BlinkOn)
            {
                this.MeltemexCommand(LCLD_BLINK);
            }
            else
            {
                this.MeltemexCommand(LCLD_STOP_BLINK);
            }
        }

        private void DisplayCell(Cell item)
        {
            DisplayCharCell(item);

            //retrieve Blinking information
            if ((item.Attribute & CellAttribute.Blinking) > 0)
            {
                // Only DisplayData resets this flag, so one blinking cell switches blink on for
                // the whole batch.
                BlinkOn = true;
            }
        }

        private void UpdateCursor()
        {
            // For example, with 20 columns, row 1 column 5 gives index 25. A cursor past the last
            // cell gives an index equal to DeviceColumns * DeviceRows, such as 40 on a 20 by 2
            // layout, and no select is sent.
            int i = DeviceColumns * CursorDeviceRow + CursorDeviceColumn;

            if (i >= DeviceColumns * DeviceRows)
            {
                return;
            }

            this.MeltemexCommandParam(LCLD_DIGIT_SELECT, (byte)i);
        }

        /// <summary>
        /// Writes one cell at its linear position. With 20 columns, row 0 column 19 maps to 19 and
        /// row 1 column 0 maps to 20. Cells outside the screen are skipped silently.
        /// </summary>
        private void DisplayCharCell(Cell item)
        {
            int ch = 0;


            if (item.Type == CellType.Text)
            {
                ch = item.Character;
            }
            else
            {
                // Non-text cells are shown as a blank so that their position is still overwritten.
                ch = 0x20;  // space
            }

            int i = DeviceColumns * item.Row + item.Column;

            if (i >= DeviceColumns * DeviceRows)
            {
                return;
            }

            this.MeltemexCommandParam(LCLD_DIGIT_SELECT, (byte)i);
            // Casting to byte keeps only the low 8 bits of the character code.
            this.MeltemexWriteChars((byte)ch);
        }

        /// <summary>
        /// Builds the frame prefix plus the command byte. Only the first four bytes of the array
        /// are passed on, so the fifth element is never sent.
        /// </summary>
        private void MeltemexCommand(byte command)
        {
            Byte[] cmd = new Byte[5];
            cmd[0] = LCLD_C0;
            cmd[1] = LCLD_C1;
            cmd[2] = LCLD_C2;
            cmd[3] = command;

            this.sendCommand(cmd, 4);
        }

        /// <summary>
        /// Same frame as MeltemexCommand with one parameter byte appended. The return value is the
        /// byte count WriteData reports for the five-byte frame, not counting the trailing zero
        /// byte.
        /// </summary>
        private int MeltemexCommandParam(byte command, byte param)
        {
            Byte[] cmd = new Byte[6];
            cmd[0] = LCLD_C0;
            cmd[1] = LCLD_C1;
            cmd[2] = LCLD_C2;
            cmd[3] = command;
            cmd[4] = param;

            return (this.sendCommand(cmd, 5));
        }
        /// <summary>
        /// Sends exactly one character byte, followed by the zero byte that sendCommand adds.
        /// </summary>
        private void MeltemexWriteChars(Byte ch)
        {
            byte[] buf = new byte[2];
            buf[0] = ch;
            this.sendCommand(buf, 1);
        }
        /// <summary>
        /// Every payload is followed by a separate one-byte write of zero. If the first write
        /// throws, the zero byte is not sent. While the handle is closed, both writes return 0 and
        /// the method returns 0.
        /// </summary>
        private int sendCommand(byte[] buffer, int len)
        {
            int ret = m_Device.WriteData(buffer, len);
            // Send a NULL string
            byte[] nullbuf = new byte[2];
            nullbuf[0] = 0;
            m_Device.WriteData(nullbuf, 1);

            return (ret);
        }

        #endregion

        #region Properties
        public override int[] CharacterSetList
        {
            get
            {
                VerifyState(false, false);
                int[] temp;

                // initLD sets m_nPDType to PD_TYPE_REGULAR, so with that value the returned array
                // holds only 998.
                if (m_nPDType == PD_TYPE_REGULAR)
                {
                    temp = new int[1];

                    //assign LD supported character sets
                    temp[0] = 998; // ASCII
                }
                else
                {
                    temp = new int[7];

                    //assign LD supported character sets
                    temp[0] = 998; // ASCII
                    temp[1] = 437;
                    temp[2] = 850;
                    temp[3] = 858;
                    temp[4] = 863;
                    temp[5] = 865;
                    temp[6] = 852;

                }
                return temp;
            }
        }

        public override String ServiceObjectDescription
        {
            get
            {
                // The match is a case-insensitive substring test. COM is tested before LPT, so a
                // path containing both reports Serial Port, and USB paths get the plain base
                // description.
                string checkPath = DevicePath;
                checkPath = checkPath.ToUpper();
                if (checkPath.IndexOf("COM") >= 0)
                {
                    // use for serial port
                    return base.ServiceObjectDescription + " Serial Port";
                }

                if (checkPath.IndexOf("LPT") >= 0)
                {
                    // use for printer port
                    return base.ServiceObjectDescription + " LPT Port";
                }

                return base.ServiceObjectDescription;
            }
        }
        protected override LineDisplayScreenMode[] LineDisplayScreenModes
        {
            get
            {
                // Exactly one mode is offered, built from the values 20, 2, 0, 0, so selecting a
                // screen mode has only this choice.
                LineDisplayScreenMode[] modes = new LineDisplayScreenMode[1];
                modes[0] = new LineDisplayScreenMode(20, 2, 0, 0);

                return modes;
            }
        }

        public override int DeviceBrightness
        {
            get
            {
                return base.DeviceBrightness;
            }
            set
            {
                // Only 0, 20, 40, 60 and 100 are recognised. For example, setting 50 stores 20 and
                // sends 0x20, and setting 100 stores 100 and sends 0xFF. The command is sent on
                // every assignment, even when the value is unchanged, which InitDevice relies on.
                Byte bits = 0;
                switch (value)
                {
                    case 0:
                    case 20:
                        base.DeviceBrightness = 20;
                        bits = 0x20;
                        break;
                    case 40:
                        base.DeviceBrightness = 40;
                        bits = 0x40;
                        break;
                    case 60:
                        base.DeviceBrightness = 60;
                        bits = 0x60;
                        break;
                    case 100:
                        base.DeviceBrightness = 100;
                        bits = 0xFF;
                        break;
                    default:
                        base.DeviceBrightness = 20;
                        bits = 0x20;
                        break;
                }
                MeltemexCommandParam(LCLD_BRIGHTNESS, bits);
            }
        }

        public override DisplayCursors CursorType
        {
            get
            {
                return base.CursorType;
            }

            set
            {
                // A command is sent only when the value changes. Values other than None and
                // Underline are stored but send nothing.
                if (base.CursorType != value)
                {
                    base.CursorType = value;

                    if (value == DisplayCursors.None)
                    {
                        this.MeltemexCommand(LCLD_CURSOR_OFF);
                    }
                    else if (value == DisplayCursors.Underline)
                    {
                        this.MeltemexCommand(LCLD_CURSOR_ON);
                    }
                }
            }
        }

        public override int DeviceWindows
        {
            get { return 50; } // Maximum supported windows
        }
        #endregion

        // get linedisplay driver port name
        // 
        // devicePath - device path that user define in opos control object.
        // 
        private string getMeltemexDeviceDriverName(string devicePath)
        {
            // if it's a com port return the original device path
            string checkPath = devicePath;
            // Checks run in the order COM, LPT, USB on an upper-cased copy. COM and LPT paths are
            // returned in their original case. An unmatched path yields an empty string, which the
            // DeviceEnabled setter turns into a NoExist PosControlException.
            checkPath = checkPath.ToUpper();
            if (checkPath.IndexOf("COM") >= 0)
            {
                return devicePath;
            }

            if (checkPath.IndexOf("LPT") >= 0)
            {
                return devicePath;
            }

            if (checkPath.IndexOf("USB") >= 0)
            {
                return findExistedUsbPort();
            }

            // failed to identify proper port, so return empty string.
            return "";
        }

        // Find the first existing USB port
        private string findExistedUsbPort()
        {
            // Scans serial ports in the order GetPortNames returns them. It returns the first
            // matching driver constant rather than the port name, and an empty string when no port
            // matches. Each GetSerialPortDescription call runs a full WMI query.
            string[] portnames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string port_name in portnames)
            {
                string desc = GetSerialPortDescription(port_name);
                if (desc.IndexOf(PORT_PD3) >= 0)
                {
                    return PORT_PD3;
                }
                
                if (desc.IndexOf(PORT_PD6) >= 0)
                {
                    return PORT_PD6;
                }

                if (desc.IndexOf(PORT_PD9) >= 0)
                {
                    return PORT_PD9;
                }

                if (desc.IndexOf(PORT_LD1) >= 0)
                {
                    return PORT_LD1;
                }
            }

            return "";
        }
        /// <summary>
        /// Get the serial port description
        /// </summary>
        /// <param name="portName">Serial port name</param>
        /// <returns>port description</returns>
        string GetSerialPortDescription(string portName)
        {
            // The parentheses make the match exact for one port. For example, "COM1" searches for
            // "(COM1)", which is not found inside "(COM10)".
            string descriptionOfPort = "(" + portName + ")";
            try
            {
                System.Management.ManagementObjectSearcher searchPNPEntity = new System.Management.ManagementObjectSearcher(
                "root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

                foreach (System.Management.ManagementObject obj in searchPNPEntity.Get())
                {
                    // Only captions that contain "(COM" are considered. The full caption is
                    // returned so the caller can search it for a driver path.
                    if (obj["Caption"].ToString().Contains("(COM"))
                    {
                        string caption = obj["Caption"].ToString();
                        //retrieve the port caption(description) 
                        if (caption.IndexOf(descriptionOfPort) >= 0)
                        {
                            return caption;
                        }
                    }
                }
            }
            catch (System.Management.ManagementException)
            {
                // failed to retrieve the description for input port.  default to empty string.
            }

            // A missing port or a swallowed ManagementException both give an empty string, which
            // contains none of the driver path constants.
            return "";
        }

        public override bool DeviceEnabled
        {
            get
            {
                return base.DeviceEnabled;
            }
            set
            {
                // Setting the current value again does nothing. The base value is set before
                // opening so that the catch block can revert it to false when opening fails.
                if (value != base.DeviceEnabled)
                {
                    base.DeviceEnabled = value;
                    if (!value)
                    {
                        // Disabling closes the handle; later writes then return 0 until the device
                        // is enabled again.
                        m_Device.CloseDevice();
                    }
                    else
                    {
                        try
                        {
                            // open the driver path
                            String driverpath = this.getMeltemexDeviceDriverName(DevicePath);
                            if (driverpath.Length <= 0)
                            {
                                string checkPath = DevicePath;
                                checkPath = checkPath.ToUpper();
                                // This exact comparison differs from the substring test used for
                                // resolution. For example, "USB1" still resolves through
                                // findExistedUsbPort, but if nothing is found it reports the
                                // generic message rather than the USB one.
                                if (checkPath.Equals("USB"))
                                {
                                    // if we found USB port but not use it, then means the USB line display is not existed..
                                    throw new Microsoft.PointOfService.PosControlException("The USB line display is not existed.", Microsoft.PointOfService.ErrorCode.NoExist);
                                }
                                else
                                {
                                    throw new Microsoft.PointOfService.PosControlException("Can not get line display port name.", Microsoft.PointOfService.ErrorCode.NoExist);
                                }
                            }

                            m_Device.OpenDevice(driverpath);
                            // Initialization runs only after the handle is open; earlier, its
                            // writes would be dropped by WriteData.
                            this.InitDevice();
                        }
                        catch (System.Exception ex)
                        {
                            base.DeviceEnabled = false;
                            // Exceptions that are already PosControlException pass through
                            // unchanged. Any other exception is wrapped with ErrorCode.NoExist and
                            // kept as the inner exception.
                            if (ex is Microsoft.PointOfService.PosControlException)
                            {
                                throw;
                            }

                            throw new Microsoft.PointOfService.PosControlException(
                                ex.Message, Microsoft.PointOfService.ErrorCode.NoExist, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends reset, then LCLD_SET_DISPLAY, then the cursor state, then the brightness. The
        /// cursor command is written directly because the CursorType setter sends nothing when the
        /// value is unchanged. The brightness self-assignment runs the setter, which always resends
        /// the command.
        /// </summary>
        private void InitDevice()
        {
            this.MeltemexCommand(LCLD_RESET);
            this.MeltemexCommand(LCLD_SET_DISPLAY);
            if (CursorType == DisplayCursors.None)
            {
                MeltemexCommand(LCLD_CURSOR_OFF);
            }
            else
            {
                MeltemexCommand(LCLD_CURSOR_ON);
            }
            DeviceBrightness = DeviceBrightness;
        }

        // general Win32 API functions 
        internal class NativeMethods
        {
            /// <summary>
            /// Win32 access, share and creation values passed to CreateFile in OpenDevice.
            /// </summary>
            internal const UInt32 GENERIC_READ = 0x80000000;
            internal const UInt32 GENERIC_WRITE = 0x40000000;
            internal const UInt32 FILE_SHARE_READ = 0x00000001;
            internal const UInt32 FILE_SHARE_WRITE = 0x00000002;
            internal const Int32 OPEN_EXISTING = 3;

            /// <summary>
            /// Serial line settings applied by SetSerialPortSetting; CBR_9600 is a plain baud
            /// value.
            /// </summary>
            internal const Int32 CBR_9600 = 9600;
            internal const Int32 NOPARITY = 0;
            internal const Int32 ODDPARITY = 1;
            internal const Int32 EVENPARITY = 2;
            internal const Int32 ONESTOPBIT = 0;

            internal const Int32 DTR_CONTROL_ENABLE = 1;
            internal const Int32 RTS_CONTROL_ENABLE = 1;

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern IntPtr CreateFile(
                String lpFileName,
                UInt32 dwDesiredAccess,
                UInt32 dwShareMode,
                IntPtr lpSecurityAttributes,
                UInt32 dwCreationDisposition,
                UInt32 dwFlagsAndAttributes,
                IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern Int32 WriteFile(
                IntPtr handle,
                Byte[] buffer,
                Int32 numBytesToWrite,
                ref Int32 numBytesWritten,
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern Int32 CloseHandle(IntPtr hObject);

            [DllImport("kernel32", SetLastError = true)]
            internal static extern bool GetCommState(IntPtr hFile, ref DCB lpDCB);

            [DllImport("kernel32")]
            internal static extern Int32 SetCommState(
                IntPtr hFile,
                ref DCB lpDCB);

            [DllImport("kernel32")]
            private static extern bool GetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

            [DllImport("kernel32")]
            private static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);

            /// <summary>
            /// The private constructor keeps this a holder of static helpers that cannot be
            /// instantiated.
            /// </summary>
            private NativeMethods()
            {
            }

            /// <summary>
            /// Field order and types must match the Win32 COMMTIMEOUTS layout for the struct to
            /// marshal correctly by reference.
            /// </summary>
            private struct COMMTIMEOUTS
            {
                public Int32 ReadIntervalTimeout;
                public Int32 ReadTotalTimeoutMultiplier;
                public Int32 ReadTotalTimeoutConstant;
                public Int32 WriteTotalTimeoutMultiplier;
                public Int32 WriteTotalTimeoutConstant;
            }

            /// <summary>
            /// Mirrors the Win32 DCB layout, with all of its bit fields packed into Flags and
            /// changed through SetDcbFlag.
            /// </summary>
            public struct DCB
            {
                public int DCBlength;
                public int BaudRate;
                public UInt32 Flags;
                public UInt16 wReserved;
                public UInt16 XonLim;
                public UInt16 XoffLim;
                public Byte ByteSize;
                public Byte Parity;
                public Byte StopBits;
                public Byte XonChar;
                public Byte XoffChar;
                public Byte ErrorChar;
                public Byte EofChar;
                public Byte EvtChar;
                public UInt16 wReserved1;
            }

            // pass handle 
            // nBaudrate need to pass 9600
            public static int SetSerialPortSetting(IntPtr nHandle, int nBaudrate)
            {
                // Reads the current state first so that fields not set here keep their existing
                // values. DCBlength must be set from Marshal.SizeOf before GetCommState.
                DCB dcb = new DCB();
                dcb.DCBlength = Marshal.SizeOf(dcb);
                bool fSuccess = NativeMethods.GetCommState(nHandle, ref dcb);
                if (!fSuccess)
                {
                    throw new Microsoft.PointOfService.PosControlException("Error when get serial port setting.", Microsoft.PointOfService.ErrorCode.NoExist);
                }

                dcb.BaudRate = CBR_9600;
                dcb.Parity = NOPARITY;
                dcb.ByteSize = 8;
                dcb.StopBits = ONESTOPBIT;

                // set dcb flags
                SetDcbFlag(2, 0, ref dcb); // ctsflowcontrol
                SetDcbFlag(3, 0, ref dcb); // dsrflowcontrol
                // DTR and RTS control are two-bit fields at bit positions 4 and 12, so SetDcbFlag
                // clears two bits there before writing the value 1.
                SetDcbFlag(4, DTR_CONTROL_ENABLE, ref dcb); // dtrcontrol
                SetDcbFlag(12, RTS_CONTROL_ENABLE, ref dcb);  // rtscontrol

                Int32 ret = NativeMethods.SetCommState(
                    nHandle,
                    ref dcb);

                // A failed SetCommState returns 0 and leaves the timeouts unchanged; OpenDevice
                // treats any result other than 1 as an error.
                if (ret == 0)
                {
                    return 0;
                }

                // Set port TimeOut
	
                NativeMethods.COMMTIMEOUTS comTime = new NativeMethods.COMMTIMEOUTS();
                NativeMethods.GetCommTimeouts(nHandle, ref comTime);

                comTime.ReadTotalTimeoutConstant = 0;
                comTime.ReadTotalTimeoutMultiplier = 0;
                // Write timeout is 10 ms per byte plus 100 ms. A five-byte parameter frame may
                // therefore take up to 150 ms before WriteFile gives up.
                comTime.WriteTotalTimeoutMultiplier = 10;
                comTime.WriteTotalTimeoutConstant = 100;

                NativeMethods.SetCommTimeouts(nHandle, ref comTime);

                return 1;
            }

            /// <summary>
            /// Shifts the setting into place, clears the field and ORs the new value in. For
            /// example, whichFlag 4 with setting 1 clears 0x30 in Flags and then sets 0x10. Flag 15
            /// clears the 17 bits from bit 15 upward.
            /// </summary>
            public static void SetDcbFlag(int whichFlag, int setting, ref DCB dcb)
            {
                // Convert Setting To Proper Value and Position
                setting = setting << whichFlag;

                // Create Mask to Zero-Out Unwanted Bit
                UInt32 mask;
                if ((whichFlag == 4) || (whichFlag == 12))
                {
                    mask = 0x3;
                }
                else if (whichFlag == 15)
                {
                    mask = 0x1ffff;
                }
                else
                {
                    mask = 0x1;
                }

                dcb.Flags = (dcb.Flags & (~(mask << whichFlag)));

                // Set The New Bit
                dcb.Flags = (dcb.Flags | (UInt32)setting);
            }
        }

        // basic operation for linedisplay
        //
        internal class MeltemexDevice
        {
            internal const int PORT_TYPE_USB = 0;
            internal const int PORT_TYPE_SERIAL = 1;
            private int m_nPortType;
            /// <summary>
            /// IntPtr.Zero marks the device as not open: WriteData returns 0 and CloseDevice does
            /// nothing in that state.
            /// </summary>
            private IntPtr m_PDHandle = IntPtr.Zero;
            private int m_serialPortNumber = 1;

            public MeltemexDevice()
            {
                this.m_nPortType = PORT_TYPE_SERIAL;// default to serial port
                this.m_PDHandle = IntPtr.Zero;
            }

            /// <summary>
            /// Releases any handle still open when the wrapper is finalized.
            /// </summary>
            ~MeltemexDevice()
            {
                this.CloseDevice();
            }
            public int OpenDevice(string devicePath)
            {
                int ret;

                try
                {
                    // Any earlier handle is closed first, so reopening never leaves two handles
                    // open.
                    this.CloseDevice();
                    // call driver for CreateFile
                    this.m_PDHandle = NativeMethods.CreateFile(
                        devicePath,
                        NativeMethods.GENERIC_WRITE,
                        NativeMethods.FILE_SHARE_WRITE,
                        IntPtr.Zero,
                        NativeMethods.OPEN_EXISTING,
                        0,
                        IntPtr.Zero);

                    // The error code is read immediately after CreateFile, before any other call
                    // could overwrite it.
                    int lasterr = Marshal.GetLastWin32Error();

                    // CreateFile signals failure with -1, which is reset to zero so the
                    // closed-state checks keep working.
                    if ((Int32)this.m_PDHandle == -1)
                    {
                        this.m_PDHandle = IntPtr.Zero;
                        throw new System.ComponentModel.Win32Exception(lasterr);
                    }

                    string tmpDevicePath = devicePath;
                    tmpDevicePath = tmpDevicePath.ToUpper();
                    // Serial settings are applied only to paths containing COM. LPT paths and the
                    // USB driver paths are opened without them.
                    if (tmpDevicePath.IndexOf("COM") >= 0)
                    {
                        if (1 != NativeMethods.SetSerialPortSetting(this.m_PDHandle, NativeMethods.CBR_9600))
                        {
                            throw new Microsoft.PointOfService.PosControlException("Error when setup serial port setting.", Microsoft.PointOfService.ErrorCode.NoExist);
                        }
                    }

                    ret = 1;
                }
                catch (System.Exception)
                {
                    // Any failure during opening closes the handle and is reported as the same
                    // PosControlException with ErrorCode.NoExist.
                    this.CloseDevice();
                    throw new Microsoft.PointOfService.PosControlException("An exception occurred while attempting to open the device.", Microsoft.PointOfService.ErrorCode.NoExist);
                }

                return ret;
            }

            public int SetSerialPortSetting()
            {
                // Reapplies the 9600 8N1 settings to the handle currently held.
                return NativeMethods.SetSerialPortSetting(m_PDHandle, NativeMethods.CBR_9600);
            }

            /// <summary>
            /// Can be called repeatedly, and returns 1 whether or not a handle was open.
            /// </summary>
            public int CloseDevice()
            {
                if (this.m_PDHandle != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(this.m_PDHandle);
                    this.m_PDHandle = IntPtr.Zero;
                }

                return 1;
            }

            /// <summary>
            /// Returns the byte count that WriteFile reports. A zero handle returns 0 without
            /// error, and a failed WriteFile becomes a PosControlException with ErrorCode.NoExist.
            /// </summary>
            public int WriteData(Byte[] data, int len)
            {
                if (this.m_PDHandle == IntPtr.Zero)
                {
                    return 0;
                }

                int ret = 0;

                try
                {
                    if (NativeMethods.WriteFile(m_PDHandle, data, len,
                        ref ret, IntPtr.Zero) == 0)
                    {
                        throw new System.ComponentModel.Win32Exception();
                    }
                }
                catch (System.Exception)
                {
                    throw new Microsoft.PointOfService.PosControlException("Exception occurred while writing data to the device",
                        Microsoft.PointOfService.ErrorCode.NoExist);
                }

                return ret;
            }
        }
    }
}
