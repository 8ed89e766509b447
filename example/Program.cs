using System;
using System.Reflection;
using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;

namespace VelneVia.PointOfService.PriteNor.Example
{
    // the host's part: finds the service object by its ServiceObject attribute, as POS for .NET does,
    // then drives it as a POS application would
    //
    // args - the device path, then the text for each row
    //
    internal static class Program
    {
        private static int Main(string[] args)
        {
            LineDisplayBase display = null;
            // Every type in the assembly is checked, so with several matches the last one found is
            // created; with none, display stays null.
            foreach (Type type in Assembly.Load("PriteNor").GetTypes())
            {
                ServiceObjectAttribute so = type.GetCustomAttribute<ServiceObjectAttribute>();
                if (so != null && so.DeviceType == DeviceType.LineDisplay && so.Name == "PriteNor")
                {
                    display = (LineDisplayBase)Activator.CreateInstance(type);
                }
            }
            display.DevicePath = args[0];

            try
            {
                display.Open();
                display.Claim(1000);
                display.DeviceEnabled = true;
                // Arguments after the device path go to device rows from 0, so args[1] lands on
                // row 0, and each text starts at column 0.
                for (int row = 1; row < args.Length; row++)
                {
                    display.CursorDeviceRow = row - 1;
                    display.CursorDeviceColumn = 0;
                    display.DisplayText(args[row]);
                }
                display.Close();
            }
            catch (PosControlException ex)
            {
                Console.Error.WriteLine(ex.ErrorCode + ": " + ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
