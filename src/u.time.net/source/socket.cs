using System;
using System.IO;
using System.Net.Sockets;

namespace UTime.Net {
  public abstract class SocketClient : ClockClient, IDisposable {
    public readonly Socket Client;
    protected SocketClient(ProtocolType protocol) {
      // IPv4 only; any protocol but TCP gets a datagram socket.
      Client = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocol);
    }
    // Over UDP sends the request and returns the one datagram of the reply;
    // over TCP returns all that the server sends until it closes.
    protected byte[] Exchange(byte[] request) {
      byte[] buffer = new byte[1024];
      if (Client.SocketType == SocketType.Dgram) {
        Client.Send(request);
        // One Receive yields one datagram, cut to the bytes received.
        return buffer[..Client.Receive(buffer)];
      }
      MemoryStream data = new MemoryStream();
      // Receive gives 0 only when the server closes, which ends the reply.
      for (int n; (n = Client.Receive(buffer)) > 0;) {
        data.Write(buffer, 0, n);
      }
      return data.ToArray();
    }
    public void Dispose() {
      Client.Close();
    }
  }
}
