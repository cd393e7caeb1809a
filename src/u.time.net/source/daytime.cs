using System.Net.Sockets;
using System.Text;

namespace UTime.Net {
  // DAYTIME, RFC 867: the server's date and time as a line of text.
  public class DaytimeClient : SocketClient {
    public string Message;
    public DaytimeClient(ProtocolType protocol) : base(protocol) {
    }
    public void Fetch(string server) {
      Client.Connect(server, 13);
      // Over UDP the empty datagram asks for the reply; over TCP the server sends and closes.
      Message = Encoding.ASCII.GetString(Exchange(new byte[0])).TrimEnd('\r', '\n');
    }
  }
}
