/*
 * Takes a web server's time from the Date header of a HEAD request to its root page, stamping the
 * local clock just before and after the request.
 */
using System;
using System.Globalization;
using System.Net;

namespace UTime.Net {
  // HTP: the Date header of a web server's answer, in whole seconds.
  public class HtpClient : ClockClient {
    public int Timeout;
    public void Fetch(string server) {
      WebRequest request = WebRequest.Create("http://" + server + "/");
      request.Method = "HEAD";
      if (Timeout > 0) {
        request.Timeout = Timeout;
      }
      ClientTransmitTimestamp = DateTime.UtcNow;
      using (WebResponse response = request.GetResponse()) {
        ClientReceiveTimestamp = DateTime.UtcNow;
        // The header has whole-second resolution, so it serves as both server stamps.
        ServerReceiveTimestamp = ServerTransmitTimestamp = DateTime.ParseExact(response.Headers["Date"], "r",
          CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
      }
    }
  }
}
