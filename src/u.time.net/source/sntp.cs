/*
 * Sends a 48-byte client request to UDP port 123 carrying the local transmit time, and keeps the
 * reply. The server stamps are read from that reply, and so are all fields for GetDetails, which
 * therefore needs a completed Fetch.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UTime.Net {
  // SNTP v4, RFC 4330, over UDP.
  public class SntpClient : SocketClient {
    private byte[] reply;
    public SntpClient() : base(ProtocolType.Udp) {
    }
    public void Fetch(string server) {
      byte[] request = new byte[48];
      request[0] = 0x23; // leap indicator 0, version 4, mode 3 (client)
      Client.Connect(server, 123);
      ClientTransmitTimestamp = DateTime.UtcNow;
      long ticks = (ClientTransmitTimestamp - Epoch).Ticks;
      BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(40), (uint)(ticks / TimeSpan.TicksPerSecond));
      // The fraction is the tick remainder scaled to 2^32 per second: 5000000 ticks, half a
      // second, gives 2147483648.
      BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(44), (uint)((ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond));
      reply = Exchange(request);
      ClientReceiveTimestamp = DateTime.UtcNow;
      ServerReceiveTimestamp = Timestamp(32);
      ServerTransmitTimestamp = Timestamp(40);
    }
    // An NTP timestamp of the reply: seconds since 1900 in 32.32 fixed point.
    private DateTime Timestamp(int i) {
      // This is the reverse scaling: a fraction of 2147483648 gives 5000000 ticks, and the shift
      // drops any sub-tick rest.
      return Epoch.AddTicks(BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(i)) * TimeSpan.TicksPerSecond
        + (BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(i + 4)) * TimeSpan.TicksPerSecond >> 32));
    }
    public string GetDetails() {
      // Strata 0 and 1 carry a short ASCII code in the reference identifier, and higher strata
      // carry an IPv4 address.
      string reference = reply[1] < 2 ? Encoding.ASCII.GetString(reply, 12, 4).TrimEnd('\0') : new IPAddress(reply.AsSpan(12, 4)).ToString();
      // Byte 0 splits into 2 leap bits, 3 version bits and 3 mode bits. Poll and precision are
      // signed exponents. Root delay and dispersion are 16.16 fixed-point seconds, shown in ms.
      return String.Format("Leap Indicator: {0}\nVersion Number: {1}\nMode: {2}\nStratum: {3}\nPoll Interval: {4}\nPrecision: {5}"
        + "\nRoot Delay (ms): {6}\nRoot Dispersion (ms): {7}\nReference Identifier: {8}"
        + "\nReference Timestamp (UTC): {9:yyyy-MM-dd HH:mm:ss.fff}\nOriginate Timestamp (UTC): {10:yyyy-MM-dd HH:mm:ss.fff}"
        + "\nReceive Timestamp (UTC): {11:yyyy-MM-dd HH:mm:ss.fff}\nTransmit Timestamp (UTC): {12:yyyy-MM-dd HH:mm:ss.fff}"
        + "\nLocal Clock Offset (ms): {13}\nRound Trip Delay (ms): {14}",
        reply[0] >> 6, reply[0] >> 3 & 7, reply[0] & 7, reply[1], (sbyte)reply[2], (sbyte)reply[3],
        BinaryPrimitives.ReadInt32BigEndian(reply.AsSpan(4)) * 1000.0 / 65536, BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(8)) * 1000.0 / 65536,
        reference, Timestamp(16), Timestamp(24), ServerReceiveTimestamp, ServerTransmitTimestamp, LocalClockOffset, RoundTripDelay);
    }
  }
}
