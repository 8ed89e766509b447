// Stand-in for POS for .NET's Microsoft.PointOfService namespace (the host of the service object),
// with only the members that the service object, the example and the tests use.
using System;

namespace Microsoft.PointOfService
{
    public enum DeviceType
    {
        LineDisplay
    }

    public enum ErrorCode
    {
        Closed,
        NotClaimed,
        Disabled,
        NoExist
    }

    public enum HealthCheckLevel
    {
        Internal,
        External
    }

    public enum DisplayTextMode
    {
        Normal,
        Blink
    }

    public enum DisplayBlink
    {
        All
    }

    public enum CharacterSetCapability
    {
        Ascii
    }

    public enum DisplayCursors
    {
        None,
        Underline
    }

    public enum PowerReporting
    {
        None
    }

    public enum DisplayReadBack
    {
        None
    }

    public enum DisplayReverse
    {
        None
    }

    // marks a class as a service object that the host can find and create
    public class ServiceObjectAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the version numbers; POS for .NET's attribute keeps them as MajorVersion
        /// and MinorVersion.
        /// </summary>
        public ServiceObjectAttribute(DeviceType deviceType, string name, string description, int majorVersion, int minorVersion)
        {
            DeviceType = deviceType;
            Name = name;
            Description = description;
        }

        public DeviceType DeviceType { get; }
        public string Name { get; }
        public string Description { get; }
    }

    public class PosControlException : Exception
    {
        public PosControlException(string message, ErrorCode errorCode)
            : this(message, errorCode, null)
        {
        }

        public PosControlException(string message, ErrorCode errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }
    }

    public class DirectIOData
    {
        public DirectIOData(int data, object obj)
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; }
        public object Object { get; }
    }
}
