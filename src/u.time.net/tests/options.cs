/*
 * Checks that OptionParser reads attached and separate values, long options with '=', combined
 * switches, repeated appended values and callbacks. It also checks that non-option words land in
 * Rest, that the same options can be parsed again, and that help is printed with groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UTime.Tests {
  public class OptionParserTests {
    [Fact]
    public void ParsesSwitchesValuesAndRest() {
      OptionParser p = new OptionParser();
      Option name = p.CreateOption("name", "-n", "--name");
      Option timeout = p.CreateOption("timeout", "-t");
      Option verbose = p.CreateOption("verbose", "-v");
      verbose.HasValue = false;
      Option sync = p.CreateOption("sync", "-s");
      sync.HasValue = false;
      Option add = p.CreateOption("add", OptionAction.APPEND, true, "add.", null, "-a");
      add.ValueList = new List<string>();
      string called = null;
      p.CreateOption("call", OptionAction.CALLBACK, true, "call.", (o, v) => called = o.Name + "=" + v, "-c");
      p.CreateOptionGroup("group", "Group line:");
      // "-vs" sets two switches at once. A lone "-" and "--=x" are not options and go to Rest
      // along with the server.
      p.Parse(new[] { "--name=x", "-t5", "-vs", "-", "--=x", "-a", "1", "-a2", "-cz", "server" });
      Assert.Equal("x", name.Value);
      Assert.Equal("5", timeout.Value);
      Assert.Equal(1, verbose.Count);
      Assert.Equal(1, sync.Count);
      Assert.Equal(new[] { "-", "--=x", "server" }, p.Rest);
      Assert.Equal(new[] { "1", "2" }, add.ValueList);
      Assert.Equal("call=z", called);
      p.Parse(new[] { "--name", "y" });
      Assert.Equal("y", name.Value);
      StringWriter help = new StringWriter();
      Console.SetOut(help);
      p.PrintHelp();
      // The value placeholder is the option name in upper case: NAME for name.
      Assert.Contains("\n  -n NAME, --name=NAME    .\n", help.ToString());
      Assert.Contains("\nGroup line:\n", help.ToString());
    }
  }
}
