using System;

namespace Calrira.Sessions
{
    /// <summary>
    /// Raised when a session is to be replaced while a sensor screen has it open.
    /// </summary>
    public class SessionInUseException : Exception
    {
        public SessionInUseException() : base()
        { }
        public SessionInUseException(string message) : base(message)
        { }
        public SessionInUseException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
