// Stand-in for the ASCOM Platform's exceptions: the ones the drivers throw, with the constructors
// they call. A client catches DriverException for all of them.
using System;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message) { }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException() : base("The device is not connected.") { }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented in this driver.") { }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException() : base("This property is not implemented in this driver.") { }
        public PropertyNotImplementedException(string property) : base(property + " is not implemented in this driver.") { }
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base(property + (accessorSet ? " write" : " read") + " is not implemented in this driver.") { }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException() : base("The value is invalid.") { }
    }
}
