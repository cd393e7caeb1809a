/*
 * Starts the built utime.dll through sh with each set of arguments and checks its exit code,
 * standard output and standard error. Values and Stamp pull numbers and UTC times from the printed
 * labels, and the offsets are checked against the known lead of the test servers. Sync tests run
 * either under strace, which fakes a successful clock change, or under unshare, where the system
 * refuses it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace UTime.Tests {
  // Runs utime as a user does, against the servers that .ci/servers starts 3661 s ahead of this clock.
  public class ConsoleTests {
    /// <summary>
    /// The servers' lead in ms: 3661 s, which is one hour, one minute and one second.
    /// </summary>
    const double Skew = 3661000;
    /// <summary>
    /// This prefix traces only clock_settime and settimeofday and makes each return 0 without
    /// reaching the kernel. It prints the calls to standard error, so sync can be checked without
    /// changing the host clock.
    /// </summary>
    const string Skip = "strace -f -qq -e signal=none -e trace=clock_settime,settimeofday -e inject=clock_settime,settimeofday:retval=0 ";

    static (int Code, string Out, string Err) Run(string command) {
      ProcessStartInfo info = new ProcessStartInfo("sh", new[] { "-c", command }) {
        RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
      };
      using Process p = Process.Start(info);
      string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
      p.WaitForExit();
      return (p.ExitCode, output, error);
    }

    static (int Code, string Out, string Err) Utime(string args, string wrapper = "") {
      return Run(wrapper + "dotnet ./utime.dll " + args);
    }

    /// <summary>
    /// Collects every value printed after the label, parsed as a number.
    /// </summary>
    static double[] Values(string output, string name) {
      return Regex.Matches(output, Regex.Escape(name) + @": (\S+)").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
    }

    /// <summary>
    /// Parses the first time printed after the label and its "(UTC):" suffix.
    /// </summary>
    static DateTime Stamp(string output, string name) {
      return DateTime.Parse(Regex.Match(output, Regex.Escape(name) + @" \(UTC\): (.+)").Groups[1].Value);
    }

    [Fact]
    public void HelpAndVersion() {
      var r = Utime("-h");
      Assert.Contains("Version: 1.0.0.0\nUsage: utime.dll [options] server\n", r.Out);
      Assert.Contains("  -p PROTOCOL, --protocol=PROTOCOL\n", r.Out);
      Assert.Contains("[SNTP|TIME[/UDP|/TCP]|DAYTIME[/UDP|/TCP]|HTP],\n", r.Out);
      Assert.Contains("  -t TIMEOUT, --timeout=TIMEOUT\n", r.Out);
      Assert.Contains("  -v, --verbose           print verbose information.\n", r.Out);
      Assert.Contains("  -s, --sync              synchronize the local clock.\n", r.Out);
      Assert.Contains("  -h, --help              print this help.\n", r.Out);
      Assert.Contains("      --version           print version information.\n", r.Out);
      Assert.Equal("1.0.0.0\n", Utime("--version").Out);
    }

    [Theory]
    [InlineData("-x 127.0.0.1", "Undefined option -x.")]
    [InlineData("-p", "Option -p requires a value.")]
    [InlineData("-t x 127.0.0.1", "Invalid Timeout: x.")]
    [InlineData("", "No Server Specified.")]
    [InlineData("-p nntp 127.0.0.1", "Invalid Protocol: nntp.")]
    [InlineData("127.0.0.2", "Connection refused")]
    [InlineData("-p htp 127.0.0.2", "Connection refused")]
    public void MistakesExitWithMessage(string args, string message) {
      var r = Utime(args);
      Assert.Equal(1, r.Code);
      Assert.Contains(message, r.Err);
    }

    [Fact]
    public void SntpOffsetForEachServer() {
      var r = Utime("127.0.0.1 localhost");
      Assert.Equal(0, r.Code);
      // Two servers on the command line give two results.
      Assert.Equal(2, Values(r.Out, "Local Clock Offset (ms)").Length);
      Assert.All(Values(r.Out, "Local Clock Offset (ms)"), o => Assert.InRange(o, Skew - 1000, Skew + 1000));
      Assert.All(Values(r.Out, "Round Trip Delay (ms)"), d => Assert.InRange(d, 0, 1000));
    }

    [Fact]
    public void NtpDetails() {
      var r = Utime("-v -p ntp 127.0.0.1");
      Assert.Contains("Version Number: 4\nMode: 4\nStratum: 10\n", r.Out);
      // The stamp is printed before the test reads its own clock, so the lower bound allows one
      // more second.
      Assert.InRange((Stamp(r.Out, "Transmit Timestamp") - DateTime.UtcNow).TotalMilliseconds, Skew - 2000, Skew + 1000);
      Assert.InRange(Values(r.Out, "Local Clock Offset (ms)").Single(), Skew - 1000, Skew + 1000);
    }

    [Theory]
    [InlineData("time")]
    [InlineData("time/tcp")]
    [InlineData("htp")]
    public void WholeSecondOffset(string protocol) {
      var r = Utime("-v -p " + protocol + " 127.0.0.1");
      Assert.Equal(0, r.Code);
      // Whole-second replies lose the fraction, so the margin is two seconds.
      Assert.InRange(Values(r.Out, "Local Clock Offset (ms)").Single(), Skew - 2000, Skew + 2000);
      Assert.InRange(Values(r.Out, "Round Trip Delay (ms)").Single(), 0, 1000);
      double ahead = (Stamp(r.Out, "Server Timestamp") - Stamp(r.Out, "Client Transmit Timestamp")).TotalMilliseconds;
      Assert.InRange(ahead, Skew - 2000, Skew + 2000);
      Assert.True(Stamp(r.Out, "Client Receive Timestamp") >= Stamp(r.Out, "Client Transmit Timestamp"));
    }

    [Theory]
    [InlineData("daytime")]
    [InlineData("daytime/tcp")]
    public void DaytimeIsShownNotSet(string protocol) {
      var r = Utime("-s -p " + protocol + " 127.0.0.1", Skip);
      Assert.Equal(0, r.Code);
      string line = Regex.Match(r.Out, "Server Response: (.+)\n").Groups[1].Value;
      DateTime server = DateTime.ParseExact(line, "dd MMM yyyy HH:mm:ss 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
      Assert.InRange((server - DateTime.UtcNow).TotalMilliseconds, Skew - 2000, Skew + 2000);
      Assert.Contains("Local Clock Should Be Set Manually.", r.Out);
      // DAYTIME gives no usable timestamps. Even with -s, no clock_settime call may appear in the
      // strace output.
      Assert.DoesNotContain("clock_settime", r.Err);
    }

    [Fact]
    public void TimeoutOnSilentServer() {
      // This listener accepts connections but never sends, so the client's receive can end only by
      // the one-second timeout.
      TcpListener silent = new TcpListener(IPAddress.Parse("127.0.0.3"), 37);
      silent.Start();
      Stopwatch watch = Stopwatch.StartNew();
      var r = Utime("-t 1 -p time/tcp 127.0.0.3");
      silent.Stop();
      Assert.Equal(1, r.Code);
      Assert.Contains("timed out", r.Err);
      // At least the timeout must have passed, and the upper bound leaves room for process
      // startup.
      Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
    }

    [Fact]
    public void SyncPassesServerTime() {
      var r = Utime("-s -p time 127.0.0.1", Skip);
      // This is read after the run, so it is no earlier than the moment utime set the clock.
      double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
      Assert.Equal(0, r.Code);
      Assert.Contains("Set Local Clock: ", r.Out);
      double set = double.Parse(Regex.Match(r.Err, @"clock_settime\(CLOCK_REALTIME, \{tv_sec=(\d+)").Groups[1].Value);
      // tv_sec drops the fraction and now is taken later, so the accepted range is shifted down to
      // 3658 to 3663 s.
      Assert.InRange(set - now, 3661 - 3, 3661 + 2);
    }

    [Fact]
    public void SyncRefusedBySystem() {
      // unshare -U -r runs utime as root in a new user namespace. That namespace has no right to
      // set the host clock, so the call fails with EPERM.
      var r = Utime("-s 127.0.0.1", "unshare -U -r ");
      Assert.Equal(1, r.Code);
      Assert.Contains("Operation not permitted", r.Err);
    }
  }
}
