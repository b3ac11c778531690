using System;

namespace VirtFsService.ErrorHandling
{
    /// <summary>
    /// Exception type for errors raised by this service.
    /// </summary>
    public class VirtFsException : Exception
    {
        public VirtFsException() { }

        public VirtFsException(string message)
            : base(message) { }

        public VirtFsException(string message, Exception inner)
            : base(message, inner) { }
    }
}
