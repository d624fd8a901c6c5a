/*
 * Defines the exceptions configuration values put into faulted tasks: no proxy to talk to, a new
 * value equal to the current one, and a value that fails validation. Each adds only the
 * parameterless and message constructors.
 */
using System;

namespace teldaBex.DeviceConfiguration
{
    public class ProxyNotPresentException : Exception
    {
        public ProxyNotPresentException()
        {
        }

        public ProxyNotPresentException(string message)
            : base(message)
        {
            
        }
    }
    
    public class ValueUnchangedException : Exception
    {
        public ValueUnchangedException()
        {
        }

        public ValueUnchangedException(string message)
            : base(message)
        {
            
        }
    }
    
    public class InvalidValueException : Exception
    {
        public InvalidValueException()
        {
        }

        public InvalidValueException(string message)
            : base(message)
        {
            
        }
    }
}
