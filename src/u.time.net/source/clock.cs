/*
 * Holds the four timestamps of one exchange with a time server and derives the local clock's
 * offset and the round trip delay from them. Subclasses fill the timestamps in their Fetch
 * methods. Set then applies the offset through the operating system, so it is meaningful only
 * after a fetch.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace UTime.Net {
  // The four timestamps of an exchange with a time server, and what they tell of the local clock.
  public abstract class ClockClient {
    protected static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public DateTime ClientTransmitTimestamp;
    protected DateTime ServerReceiveTimestamp;
    public DateTime ServerTransmitTimestamp;
    public DateTime ClientReceiveTimestamp;
    public double LocalClockOffset {
      get {
        // This is the average of the two one-way differences, in ms. For T1=0, T2=3661010,
        // T3=3661020 and T4=40 it is (3661010+3660980)/2 = 3660995.
        return ((ServerReceiveTimestamp - ClientTransmitTimestamp) + (ServerTransmitTimestamp - ClientReceiveTimestamp)).TotalMilliseconds / 2;
      }
    }
    public double RoundTripDelay {
      get {
        // Time away minus the server's own holding time: with the stamps above, 40 - 10 = 30 ms.
        return ((ClientReceiveTimestamp - ClientTransmitTimestamp) - (ServerTransmitTimestamp - ServerReceiveTimestamp)).TotalMilliseconds;
      }
    }
    public void Set() {
      DateTime t = DateTime.UtcNow.AddMilliseconds(LocalClockOffset);
      bool done;
      if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
        done = SetSystemTime(new ushort[] { (ushort)t.Year, (ushort)t.Month, (ushort)t.DayOfWeek, (ushort)t.Day,
          (ushort)t.Hour, (ushort)t.Minute, (ushort)t.Second, (ushort)t.Millisecond });
      } else {
        long ticks = (t - DateTime.UnixEpoch).Ticks;
        // Clock 0 is CLOCK_REALTIME, and the array is its seconds and nanoseconds. One tick is 100
        // ns, so a remainder of 2500000 ticks becomes 250000000 ns.
        done = clock_settime(0, new long[] { ticks / TimeSpan.TicksPerSecond, ticks % TimeSpan.TicksPerSecond * 100 }) == 0;
      }
      if (!done) {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }
    }
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetSystemTime(ushort[] time);
    [DllImport("libc", SetLastError = true)]
    private static extern int clock_settime(int clock, long[] time);
  }
}
