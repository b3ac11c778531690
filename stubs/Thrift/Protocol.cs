// Stand-in for the Apache Thrift (sync) protocol classes that src/Appstream uses
// (Thrift.Protocol.TProtocol, TBinaryProtocol). Nothing is serialized: a protocol only carries
// its transport to the client, which checks that the transport is open.
using System;
using Thrift.Transport;

namespace Thrift.Protocol
{
    public abstract class TProtocol
    {
        protected TProtocol(TTransport transport)
        {
            if (transport == null)
            {
                throw new ArgumentNullException(nameof(transport));
            }

            Transport = transport;
        }

        public TTransport Transport { get; private set; }
    }

    public class TBinaryProtocol : TProtocol
    {
        public TBinaryProtocol(TTransport transport)
            : base(transport)
        {
        }
    }
}
