/*
 * Command-line network time client that registers options on an OptionParser, parses the
 * arguments, and then queries each server in turn with the chosen protocol. Options must be
 * created before Parse is called, and their Value and Count are read only after it. The protocol
 * string selects one switch case per server. The SNTP, TIME and HTP clients report
 * LocalClockOffset and RoundTripDelay after Fetch and can set the local clock, while DAYTIME only
 * echoes the server's text. Every failure path returns exit code 1, and success returns 0.
 */
using System;
using System.Net.Sockets;
using UTime;
using UTime.Net;
namespace UTime
{
    class UTimeConsole
    {
        /// <summary>
        /// Returns the process exit code: 1 for an option error, no server, a bad timeout, an
        /// unknown protocol or any exception during a query, and 0 once every server has been
        /// queried.
        /// </summary>
        public static int Main(string[] args)
        {
            //Workflow:
            //Parse Arguments
            OptionParser p = new OptionParser();
            // The {0} and {1} placeholders are filled by PrintHelp with the program name and
            // version, so this text is a format string and any literal braces in it would break
            // help output.
            p.Help = "U.Time - A Multi-Protocol Network Time Client";
            p.Help += "\nAuthor: Jan Novak <jan.novak@mail.example>";
            p.Help += "\nVersion: {1}";
            p.Help += "\nUsage: {0} [options] server";
            // Options take a value by default (HasValue is true), so this needs an argument, as in
            // "-p time/tcp" or "--protocol=time/tcp".
            Option proto = p.CreateOption("protocol", "-p", "--protocol");
            proto.Help = "network time protocol,";
            proto.Help += "\n[SNTP|TIME[/UDP|/TCP]|DAYTIME[/UDP|/TCP]|HTP],";
            proto.Help += "\ndefault to SNTP.";
            Option timeout = p.CreateOption("timeout", "-t", "--timeout");
            timeout.Help = "timeout in seconds.";
            // Flag options take no value; the parser only raises Count on each occurrence, which
            // is why verbose and sync are tested with Count>0 below.
            Option verbose = p.CreateOption("verbose", "-v", "--verbose");
            verbose.HasValue = false;
            verbose.Help = "print verbose information.";
            Option sync = p.CreateOption("sync","-s","--sync");
            sync.HasValue = false;
            sync.Help = "synchronize the local clock.";
            // Help and version are registered last, so they are listed at the end of the help
            // output; they print during Parse but do not end the program.
            p.CreateHelp();
            p.CreateVersion();
            try {
                // Main's args does not include the executable path, so parsing starts at index 0;
                // arguments that are not switches go to Rest and are treated as server names.
                p.Parse(args);
            } catch (OptionParserException ex) {
                Console.Error.WriteLine(ex.Message);
                return 1;
            } //Parse
            // Several servers may be given; they are queried in the order they appear.
            string[] servers = p.Rest;
            if (servers.Length==0) {
                Console.Error.WriteLine("No Server Specified.");
                return 1;
            } //no server
            // Default when -p is absent or empty; the given value is lower-cased, so "SNTP" and
            // "sntp" select the same case.
            string protocol = "sntp";
            if (!string.IsNullOrEmpty(proto.Value))
            {
                protocol = proto.Value.ToLower();
            }
            int timeoutValue = 0;
            if (!string.IsNullOrEmpty(timeout.Value))
            {
                try
                {
                    // The option is in seconds and ReceiveTimeout is in milliseconds, so "-t 5"
                    // becomes 5000; a non-numeric value such as "-t five" throws and ends with
                    // exit code 1.
                    timeoutValue = 1000 * int.Parse(timeout.Value);
                }
                catch
                {
                    Console.Error.Write("Invalid Timeout: {0}.", timeout.Value);
                    return 1;
                }
            }
            // The protocol is only checked inside the loop, so an unknown protocol is reported on
            // the first server; any exception ends the loop, so later servers are not queried.
            try {
                foreach (string server in servers) {
                    switch (protocol) {
                        ///////////////
                        // SNTP/NTPv4 /
                        ///////////////
                        case "sntp":
                        case "ntp": {
                            // The using block disposes the client after each server, so every
                            // server gets a new client.
                            using (SntpClient c = new SntpClient()) {
                                if (timeoutValue > 0) {
                                    // ReceiveTimeout is set only for a positive value; with no -t
                                    // option the socket keeps its default.
                                    c.Client.ReceiveTimeout = timeoutValue;
                                } //timeout
                                c.Fetch(server);
                                // Verbose output replaces the two summary lines with the client's
                                // own detail text.
                                if (verbose.Count>0) {
                                    Console.WriteLine(c.GetDetails());
                                } //verbose
                                else {
                                    Console.WriteLine("Local Clock Offset (ms): {0}", c.LocalClockOffset);
                                    Console.WriteLine("Round Trip Delay (ms): {0}", c.RoundTripDelay);
                                } //basic
                                if (sync.Count>0) {
                                    // Set is called only after Fetch has filled in the result, and
                                    // DateTime.Now is read after Set returns.
                                    c.Set();
                                    Console.WriteLine("Set Local Clock: {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now);
                                }
                                // This break leaves the switch from inside the using block, and
                                // the client is disposed on the way out.
                                break;
                            }
                        }
                        //////////////
                        //Time/UDP //
                        /////////////
                        case "time":
                        case "time/udp": {
                            // A bare "time" selects UDP, the same as "time/udp".
                            using (TimeClient c = new TimeClient(ProtocolType.Udp)) {
                                if (timeoutValue > 0) {
                                    c.Client.ReceiveTimeout = timeoutValue;
                                } //timeout
                                c.Fetch(server);
                                if (verbose.Count > 0) {
                                    // Verbose mode adds the three timestamps in front of the
                                    // offset and delay lines rather than replacing them.
                                    Console.WriteLine("Server Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ServerTransmitTimestamp);
                                    Console.WriteLine("Client Transmit Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientTransmitTimestamp);
                                    Console.WriteLine("Client Receive Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientReceiveTimestamp);
                                } //verbose
                                Console.WriteLine("Local Clock Offset (ms): {0}", c.LocalClockOffset);
                                Console.WriteLine("Round Trip Delay (ms): {0}", c.RoundTripDelay);
                                if (sync.Count > 0) {
                                    c.Set();
                                    Console.WriteLine("Set Local Clock: {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now);
                                }
                                break;
                            }
                        }//time/udp
                        //////////////
                        //Time/TCP //
                        /////////////
                        case "time/tcp": {
                            // Same steps as the UDP case, with the TCP transport.
                            using (TimeClient c = new TimeClient(ProtocolType.Tcp)) {
                                if (timeoutValue > 0) {
                                    c.Client.ReceiveTimeout = timeoutValue;
                                } //timeout
                                c.Fetch(server);
                                if (verbose.Count > 0) {
                                    Console.WriteLine("Server Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ServerTransmitTimestamp);
                                    Console.WriteLine("Client Transmit Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientTransmitTimestamp);
                                    Console.WriteLine("Client Receive Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientReceiveTimestamp);
                                } //verbose
                                Console.WriteLine("Local Clock Offset (ms): {0}", c.LocalClockOffset);
                                Console.WriteLine("Round Trip Delay (ms): {0}", c.RoundTripDelay);
                                if (sync.Count > 0) {
                                    c.Set();
                                    Console.WriteLine("Set Local Clock: {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now);
                                }
                                break;
                            }
                        }//time/tcp
                        ///////////////
                        // Daytime/UDP/
                        ///////////////
                        case "daytime": 
                        case "daytime/udp":{
                                // Daytime returns only a text reply and nothing is computed from
                                // it; the local time is printed next to it for comparison by eye.
                                using (DaytimeClient c=new DaytimeClient(ProtocolType.Udp)) {
                                    if (timeoutValue > 0) {
                                        c.Client.ReceiveTimeout = timeoutValue;
                                    } //timeout
                                    c.Fetch(server);
                                    Console.WriteLine("Local Clock: {0}", DateTime.Now);
                                    Console.WriteLine("Server Response: {0}", c.Message);
                                    if (sync.Count>0) {
                                        // The reply text is not parsed, so --sync only prints a
                                        // notice here.
                                        Console.WriteLine("Local Clock Should Be Set Manually.");
                                    }
                                    break;
                                }
                        }
                        ///////////////
                        // Daytime/TCP/
                        ///////////////
                        case "daytime/tcp": {
                                using (DaytimeClient c = new DaytimeClient(ProtocolType.Tcp)) {
                                    if (timeoutValue > 0) {
                                        c.Client.ReceiveTimeout = timeoutValue;
                                    } //timeout
                                    c.Fetch(server);
                                    // Unlike the UDP case, the local clock is printed with an
                                    // explicit date format and UTC offset.
                                    Console.WriteLine("Local Clock: {0:yyyy-MM-dd HH:mm:ss zz}", DateTime.Now);
                                    Console.WriteLine("Server Response: {0}", c.Message);
                                    if (sync.Count > 0) {
                                        Console.WriteLine("Local Clock Should Be Set Manually.");
                                    }
                                    break;
                                }
                        }
                        ///////////////
                        // HTP/TCP   /
                        ///////////////
                        case "htp": {
                                // HtpClient takes its timeout through its own Timeout property
                                // instead of a socket, and is given timeoutValue as is, including
                                // 0 when -t is absent.
                                HtpClient c = new HtpClient();
                                c.Timeout = timeoutValue;
                                c.Fetch(server);
                                if (verbose.Count>0) {
                                    Console.WriteLine("Server Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ServerTransmitTimestamp);
                                    Console.WriteLine("Client Transmit Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientTransmitTimestamp);
                                    Console.WriteLine("Client Receive Timestamp (UTC): {0:yyyy-MM-dd HH:mm:ss.fff}", c.ClientReceiveTimestamp);
                                }
                                Console.WriteLine("Local Clock Offset (ms): {0}", c.LocalClockOffset);
                                Console.WriteLine("Round Trip Delay (ms): {0}", c.RoundTripDelay);
                                if (sync.Count>0) {
                                    c.Set();
                                    Console.WriteLine("Set Local Clock: {0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now);
                                }
                                break;
                            }
                        // An unrecognised protocol, such as "-p ftp", prints an error and returns
                        // 1 on the first server.
                        default: {
                                Console.Error.WriteLine("Invalid Protocol: {0}.", protocol);
                                return 1;
                            }
                    }//switch protocol
                }//foreach server
            }
            catch (System.Net.Sockets.SocketException ex) {
                // Socket errors, including a receive that exceeds ReceiveTimeout, print the
                // message and return 1.
                Console.Error.WriteLine(ex.Message);
                return 1;
            } catch (System.Net.WebException ex) {
                // This and the general catch below handle errors the same way as socket errors:
                // print the message and return 1.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            // Reached only when every server was queried without an exception.
            return 0;
        }//Main
    }//Class
}//namespace
