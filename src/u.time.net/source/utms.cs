/*
 * Small command-line option parser: callers register Option objects with their switch strings,
 * call Parse, and then read each option's Count, Value or ValueList and the leftover arguments in
 * Rest. Parse walks the arguments once and looks each switch up in a map from switch text to
 * Option. Each match goes to DoAction, which applies the option's Action. Non-switch arguments are
 * collected in order. PrintHelp lays out the registered options in two columns, and the help and
 * version options call it or PrintVersion during parsing.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace UTime {
  /// <summary>
  /// Receives the matched option and its value, which is null for options without a value.
  /// </summary>
  public delegate void OptionCallback(Option opt, string val);
  /// <summary>
  /// Decides what DoAction does on each match; SET is the first member, so it is the Action of an
  /// Option created without one.
  /// </summary>
  public enum OptionAction {
    SET,
    APPEND,
    CALLBACK,
    HELP,
    VERSION,
    GROUP
  }
  public class OptionParserException : Exception {
    public OptionParserException(string msg) : base(msg) {
    }
    /// <summary>
    /// Formats the message with the arguments, e.g. ("Undefined option {0}.", "-x") gives
    /// "Undefined option -x.".
    /// </summary>
    public OptionParserException(string msg, params string[] args) : base(String.Format(msg, args)) {
    }
  }
  public class Option {
    private string name;
    private List<string> switches;
    public string Name { get { return name; } }
    /// <summary>
    /// Returns a new array each time, so changing it does not alter the registered switches.
    /// </summary>
    public string[] Switches { get { return switches.ToArray(); } }
    public OptionAction Action;
    /// <summary>
    /// When true, the switch takes a value, either attached to it or from the next argument.
    /// </summary>
    public bool HasValue = true;
    public string Help = ".";
    public OptionCallback Callback;
    /// <summary>
    /// Incremented on every occurrence, flags included; "-v -v" gives 2.
    /// </summary>
    public int Count;
    /// <summary>
    /// For SET options, each repeat of the switch overwrites this, so the last value wins.
    /// </summary>
    public string Value;
    /// <summary>
    /// Must be assigned before parsing an APPEND option, or DoAction throws.
    /// </summary>
    public IList<string> ValueList;
    public Option(string name, params string[] switches) {
      this.name = name;
      this.switches = new List<string>(switches);
    }
    public Option(string name, OptionAction action, bool hasValue, string help,
    OptionCallback callback, params string[] switches) {
      this.name = name;
      this.switches = new List<string>(switches);
      this.Action = action;
      this.HasValue = hasValue;
      this.Help = help;
      this.Callback = callback;
    }
  }
  public class OptionParser {
    private string program;
    private string version;
    private int minArgs;
    /// <summary>
    /// optList keeps registration order for help output, and optMap finds an option by any of its
    /// switches.
    /// </summary>
    private List<Option> optList = new List<Option>();
    private Dictionary<string, Option> optMap = new Dictionary<string, Option>();
    private List<string> rest = new List<string>();
    private string help = "{0} [options]... [arguments]...";
    public IEnumerable<Option> Options {
      get {
        foreach (Option opt in optList) yield return opt;
      }
    }
    public string[] Rest {
      get { return rest.ToArray(); }
    }
    /// <summary>
    /// Without a set name, uses the file name of the executable path, prefixed with "mono " when
    /// the Mono.Runtime type is present.
    /// </summary>
    public string Program {
      get {
        if (program == null) {
          string p = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
          if (Type.GetType("Mono.Runtime") != null) {
            return String.Format("mono {0}", p);
          }
          return p;
        }
        return program;
      }
      set {
        program = value;
      }
    }
    /// <summary>
    /// Without a set version, uses the executing assembly's version.
    /// </summary>
    public string Version {
      get {
        if (version == null) {
          return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        return version;
      }
      set {
        version = value;
      }
    }
    public string Help {
      get { return help; }
      set { help = value; }
    }
    /// <summary>
    /// The check in Parse counts every argument from start onward, switches and values included.
    /// </summary>
    public int MinArgs {
      get { return minArgs; }
      set { minArgs = value; }
    }
    /// <summary>
    /// A switch registered twice maps to the later option, but both options stay in the list and in
    /// the help output.
    /// </summary>
    public Option AddOption(Option opt) {
      optList.Add(opt);
      foreach (string sw in opt.Switches) {
        optMap[sw] = opt;
      }
      return opt;
    }
    public Option CreateOption(string name, params string[] switches) {
      return AddOption(new Option(name, switches));
    }
    public Option CreateOption(string name, OptionAction action, bool hasValue, string help,
    OptionCallback callback, params string[] switches) {
      return AddOption(new Option(name, action, hasValue, help, callback, switches));
    }
    /// <summary>
    /// A group has no switches, so Parse never matches it; PrintHelp prints its Help as a heading
    /// line.
    /// </summary>
    public Option CreateOptionGroup(string name, string help) {
      return CreateOption(name, OptionAction.GROUP, false, help, null);
    }
    public Option CreateHelp() {
      return CreateOption("__help__", OptionAction.HELP, false, "print this help.", null, "-h", "--help");
    }
    public Option CreateVersion() {
      return CreateOption("__version__", OptionAction.VERSION, false, "print version information.", null, "--version");
    }
    /// <summary>
    /// Count is raised before the action, so HELP and VERSION print only on the first occurrence
    /// and parsing then continues; GROUP has no case here and only counts.
    /// </summary>
    public void DoAction(Option opt, string val) {
      opt.Count++;
      switch (opt.Action) {
        case OptionAction.SET: {
            opt.Value = val;
            break;
          }
        case OptionAction.APPEND: {
            if (opt.ValueList != null) {
              opt.ValueList.Add(val);
            } else {
              throw new OptionParserException("ValueList not initialized.");
            }
            break;
          }
        case OptionAction.CALLBACK: {
            opt.Callback(opt, val);
            break;
          }
        case OptionAction.HELP: {
            if (opt.Count == 1) {
              PrintHelp();
            }
            break;
          }
        case OptionAction.VERSION: {
            if (opt.Count == 1) {
              PrintVersion();
            }
            break;
          }
      }
    }
    public void PrintHelp() {
      Console.WriteLine(Help, Program, Version);
      Console.WriteLine("Available options:");
      foreach (Option opt in optList) {
        if (opt.Action == OptionAction.GROUP) {
          Console.WriteLine(opt.Help);
        } else {
          string[] switches = new string[opt.Switches.Length];
          for (int i = 0; i < opt.Switches.Length; i++) {
            if (opt.HasValue) {
              if (opt.Switches[i].StartsWith("--")) {
                switches[i] = String.Format("{0}={1}", opt.Switches[i], opt.Name.ToUpper());
              } else {
                switches[i] = String.Format("{0} {1}", opt.Switches[i], opt.Name.ToUpper());
              }
            } else {
              switches[i] = opt.Switches[i];
            }
          }
          string sw = String.Join(", ", switches);
          // A list starting with "--" has no short form, so it is shifted four spaces to line up
          // with long forms that follow "-x, "; "--version" becomes "    --version".
          if (sw.StartsWith("--")) {
            sw = String.Format("    {0}", sw);
          }
          // Help text starts at column 26. A switch column shorter than 22 characters, such as
          // "-v, --verbose", shares the line. A longer one, such as "-t TIMEOUT,
          // --timeout=TIMEOUT", gets its own line, and the help goes on the next line.
          int indent = 24;
          string[] hlp = opt.Help.Split('\n');
          if (sw.Length < indent - 2) {
            Console.Write("  {0}", sw.PadRight(indent - 2));
            Console.WriteLine("  {0}", hlp[0]);
          } else {
            Console.WriteLine("  {0}", sw);
            Console.Write("".PadRight(indent));
            Console.WriteLine("  {0}", hlp[0]);
          }
          // Help lines after the first '\n' are indented to the same column as the first.
          if (hlp.Length > 1) {
            for (int i = 1; i < hlp.Length; i++) {
              Console.Write("".PadRight(indent));
              Console.WriteLine("  {0}", hlp[i]);
            }
          }
        }
      }
    }
    public void PrintVersion() {
      Console.WriteLine(Version);
    }

    /// <summary>
    /// Arguments before start are ignored; too few arguments from start onward throws before
    /// anything is parsed.
    /// </summary>
    public void Parse(string[] args, int start) {
      if (args.Length - start < minArgs) {
        throw new OptionParserException("Not enough arguments.");
      }
      for (int i = start; i < args.Length; i++) {
        string arg = args[i], sw, val;
        Option opt;
        int p;
        if (arg.StartsWith("--")) {
          p = arg.IndexOf('=');
          if (p > 0) {
            // "--=value" has an empty switch name and is kept as a plain argument.
            if (p == 2) { //--=XXX
              this.rest.Add(arg);
            } else {
              sw = arg.Substring(0, p);
              if (optMap.ContainsKey(sw)) {
                opt = optMap[sw];
                if (opt.HasValue) {
                  val = arg.Substring(p + 1);
                  DoAction(opt, val);
                } else {
                  // A flag written as "--verbose=x" is rejected instead of ignoring the value.
                  throw new OptionParserException("Option {0} requires no value.", sw);
                }
              } else {
                throw new OptionParserException("Undefined option {0}.", sw);
              }
            }
          } else {
            sw = arg;
            if (optMap.ContainsKey(sw)) {
              opt = optMap[sw];
              if (opt.HasValue) {
                if (i < args.Length - 1) {
                  // The next argument is taken as the value by position, even if it starts with
                  // "-".
                  val = args[++i];
                } else {
                  throw new OptionParserException("Option {0} requires a value.", sw);
                }
              } else {
                val = null;
              }
              DoAction(opt, val);
            } else {
              throw new OptionParserException("Undefined option {0}.", sw);
            }
          }
        } else if (arg.StartsWith("-")) {
          // A cluster such as "-vs" is read as -v then -s; a value-taking switch uses the rest of
          // the cluster ("-t5" gives "5") or else the next argument ("-t 5").
          if (arg.Length > 1) {
            for (int j = 1; j < arg.Length; j++) {
              sw = "-" + arg.Substring(j, 1);
              if (optMap.ContainsKey(sw)) {
                opt = optMap[sw];
                if (opt.HasValue) {
                  if (j < arg.Length - 1) {
                    val = arg.Substring(j + 1, arg.Length - j - 1);
                  } else if (i < args.Length - 1) {
                    val = args[++i];
                  } else {
                    throw new OptionParserException("Option {0} requires a value.", sw);
                  }
                  // Ends the cluster after a value so that the remaining characters are not read
                  // as switches.
                  j = arg.Length;
                } else {
                  val = null;
                }
                DoAction(opt, val);
              } else {
                throw new OptionParserException("Undefined option {0}.", sw);
              }
            }
          } else {
            // A lone "-" is kept as a plain argument.
            this.rest.Add(arg);
          }
        } else {
          // Rest is never cleared, so repeated Parse calls add to it.
          this.rest.Add(arg);
        }
      }
    }
    public void Parse(string[] args) {
      Parse(args, 0);
    }

    public void Parse(int start) {
      Parse(Environment.GetCommandLineArgs(), start);
    }

    public void Parse() {
      // Index 0 of the command-line args is the executable path, so parsing starts at 1.
      Parse(Environment.GetCommandLineArgs(), 1);
    }
  }
}
