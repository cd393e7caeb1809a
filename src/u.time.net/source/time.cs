/*
 * Reads the server's answer on port 37 as one big-endian count of whole seconds since 1900. The
 * transmit stamp is taken before connecting, so connection setup counts toward the round trip
 * delay.
 */
using System;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace UTime.Net {
  // TIME, RFC 868: the server's clock in whole seconds since 1900.
  public class TimeClient : SocketClient {
    public TimeClient(ProtocolType protocol) : base(protocol) {
    }
    public void Fetch(string server) {
      ClientTransmitTimestamp = DateTime.UtcNow;
      Client.Connect(server, 37);
      byte[] reply = Exchange(new byte[0]);
      ClientReceiveTimestamp = DateTime.UtcNow;
      ServerReceiveTimestamp = ServerTransmitTimestamp = Epoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(reply));
    }
  }
}
