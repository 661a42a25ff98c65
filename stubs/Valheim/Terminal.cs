// Stand-in for Valheim's Terminal console commands (and its Console and Chat windows): commands register themselves,
// a typed line runs one, output goes to the process console (not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    // On once "devcommands" has been typed; cheat commands run only then.
    public static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("help", "shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret && (!c.IsCheat || m_cheat)).OrderBy(c => c.Command, StringComparer.Ordinal))
                args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            OnlyAdmin = onlyAdmin;
            this.action = action;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context) => !IsCheat || m_cheat;

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // Prints one line of output.
    public void AddString(string text) => System.Console.WriteLine(text);

    // Stubs-only: runs one typed line as the game console does. False when the line ran nothing.
    public static bool Run(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0) return false;
        Terminal context = global::Console.instance ? global::Console.instance : global::Console.Create();
        string name = line.Split(' ')[0];
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            context.AddString("Unknown command: " + name);
            return false;
        }
        if (!command.IsValid(context))
        {
            context.AddString(command.Command + " is a cheat: type devcommands first.");
            return false;
        }
        try { command.RunAction(new ConsoleEventArgs(line, context)); }
        catch (Exception e) { context.AddString(command.Command + " failed: " + e.GetType().Name + ": " + e.Message); }
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    // Stubs-only: whether the console window is open.
    public static bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && m_visible;

    // Stubs-only: a console object, made on first use when the boot has none.
    public static Console Create()
    {
        var go = new GameObject("Console");
        var console = go.AddComponent<Console>();
        instance = console;
        return console;
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    // Stubs-only: whether the chat input has focus.
    public bool m_hasFocus;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_hasFocus;
}
