// Stand-in for the Apache Thrift (sync) transport classes that src/Appstream uses
// (Thrift.Transport.TTransport and the named-pipe client transport). No pipe is opened: the
// AppStream catalog client (stubs/AppStream) answers from memory, so the transport only tracks
// whether it is open.
using System;

namespace Thrift.Transport
{
    public abstract class TTransport
    {
        public abstract bool IsOpen { get; }

        public abstract void Open();

        public abstract void Close();
    }

    /// <summary>
    /// Named-pipe client transport. The pipe name is kept for logging; Open and Close only change
    /// IsOpen.
    /// </summary>
    public class TNamedPipeClientTransport : TTransport
    {
        private bool _isOpen;

        public TNamedPipeClientTransport(string pipe)
        {
            if (string.IsNullOrEmpty(pipe))
            {
                throw new ArgumentException("A pipe name is required.", nameof(pipe));
            }

            PipeName = pipe;
        }

        public string PipeName { get; private set; }

        public override bool IsOpen
        {
            get { return _isOpen; }
        }

        public override void Open()
        {
            if (_isOpen)
            {
                throw new InvalidOperationException("The transport is already open.");
            }

            _isOpen = true;
        }

        public override void Close()
        {
            _isOpen = false;
        }
    }
}
