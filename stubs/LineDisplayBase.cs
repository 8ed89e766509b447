// Stand-in for POS for .NET's Microsoft.PointOfService.BaseServiceObjects namespace: the base class
// that the host gives a line display service object, and the types it hands to it. Only the members
// that the service object, the example and the tests use.
using System;
using System.Reflection;

namespace Microsoft.PointOfService.BaseServiceObjects
{
    [Flags]
    public enum CellAttribute
    {
        None = 0,
        Blinking = 1
    }

    public enum CellType
    {
        Text
    }

    // one character at its place on the screen
    public struct Cell
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public char Character { get; set; }
        public CellAttribute Attribute { get; set; }
        public CellType Type { get; set; }
    }

    public class LineDisplayScreenMode
    {
        public LineDisplayScreenMode(int columns, int rows, int height, int width)
        {
            Columns = columns;
            Rows = rows;
        }

        public int Columns { get; }
        public int Rows { get; }
    }

    public class LineDisplayProperties
    {
        public bool CapBitmap { get; set; }
        public DisplayBlink CapBlink { get; set; }
        public bool CapBlinkRate { get; set; }
        public bool CapBrightness { get; set; }
        public CharacterSetCapability CapCharacterSet { get; set; }
        public DisplayCursors CapCursorType { get; set; }
        public bool CapCustomGlyph { get; set; }
        public bool CapDescriptors { get; set; }
        public bool CapHMarquee { get; set; }
        public bool CapICharWait { get; set; }
        public bool CapMapCharacterSet { get; set; }
        public PowerReporting CapPowerReporting { get; set; }
        public DisplayReadBack CapReadBack { get; set; }
        public DisplayReverse CapReverse { get; set; }
        public bool CapUpdateFirmware { get; set; }
        public bool CapVMarquee { get; set; }
    }

    public abstract class LineDisplayBase
    {
        private bool open;
        private bool claimed;
        private bool enabled;
        private int brightness = 100;
        private DisplayCursors cursorType;

        public LineDisplayProperties Properties { get; } = new LineDisplayProperties();

        // set by the host from its configuration
        public string DevicePath { get; set; } = "";

        // where the next character goes
        public int CursorDeviceRow { get; set; }
        public int CursorDeviceColumn { get; set; }

        public virtual void Open()
        {
            open = true;
        }

        /// <summary>
        /// Close in this stub only marks the device closed and leaves claimed and enabled as they
        /// were, whereas POS for .NET also disables and releases a claimed device when it is
        /// closed.
        /// </summary>
        public virtual void Close()
        {
            open = false;
        }

        /// <summary>
        /// The timeout is ignored and the claim is granted at once whenever the device is open; POS
        /// for .NET instead waits up to the timeout for another holder to release the device.
        /// </summary>
        public void Claim(int timeout)
        {
            VerifyState(false, false);
            claimed = true;
        }

        public void Release()
        {
            enabled = false;
            claimed = false;
        }

        protected void VerifyState(bool mustBeClaimed, bool mustBeEnabled)
        {
            if (!open)
            {
                throw new PosControlException("The device is not open.", ErrorCode.Closed);
            }
            if (mustBeClaimed && !claimed)
            {
                throw new PosControlException("The device is not claimed.", ErrorCode.NotClaimed);
            }
            if (mustBeEnabled && !enabled)
            {
                throw new PosControlException("The device is not enabled.", ErrorCode.Disabled);
            }
        }

        public virtual bool DeviceEnabled
        {
            get { return enabled; }
            set
            {
                VerifyState(true, false);
                enabled = value;
            }
        }

        public virtual int DeviceBrightness
        {
            get { return brightness; }
            set { brightness = value; }
        }

        public virtual DisplayCursors CursorType
        {
            get { return cursorType; }
            set { cursorType = value; }
        }

        public virtual string ServiceObjectDescription
        {
            get { return GetType().GetCustomAttribute<ServiceObjectAttribute>().Description; }
        }

        public int DeviceColumns
        {
            get { return LineDisplayScreenModes[0].Columns; }
        }

        public int DeviceRows
        {
            get { return LineDisplayScreenModes[0].Rows; }
        }

        public void DisplayText(string data)
        {
            DisplayText(data, DisplayTextMode.Normal);
        }

        // one cell per character from the cursor on, row after row; the cursor moves past the text
        public void DisplayText(string data, DisplayTextMode attribute)
        {
            VerifyState(true, true);
            Cell[] cells = new Cell[data.Length];
            int place = CursorDeviceRow * DeviceColumns + CursorDeviceColumn;
            for (int i = 0; i < data.Length; i++, place++)
            {
                cells[i].Row = place / DeviceColumns;
                cells[i].Column = place % DeviceColumns;
                cells[i].Character = data[i];
                cells[i].Attribute = attribute == DisplayTextMode.Blink ? CellAttribute.Blinking : CellAttribute.None;
                cells[i].Type = CellType.Text;
            }
            CursorDeviceRow = place / DeviceColumns;
            CursorDeviceColumn = place % DeviceColumns;
            DisplayData(cells);
        }

        protected abstract void DisplayData(Cell[] cells);

        protected abstract LineDisplayScreenMode[] LineDisplayScreenModes { get; }

        public abstract int DeviceWindows { get; }

        public abstract int[] CharacterSetList { get; }

        public abstract string CheckHealthText { get; }

        public abstract string CheckHealth(HealthCheckLevel level);

        public abstract DirectIOData DirectIO(int command, int data, object obj);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
