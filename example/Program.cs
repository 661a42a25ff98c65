// The start: boots the stand-in game with the built plug-in as BepInEx would, enters a world, then runs one command a line
// from standard input (or from the file named as the argument). `--server` starts a dedicated server instead of a client.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        bool server = args.Contains("--server");
        string script = args.FirstOrDefault(a => !a.StartsWith("--"));
        string dir = Path.Combine(AppContext.BaseDirectory, "game");

        Game.Boot(dir, Path.Combine(AppContext.BaseDirectory, "Storehouse.dll"), server);
        foreach (var text in GUI.Texts.Distinct()) Say("[menu] " + text);
        Game.EnterWorld();
        Say(server ? "Dedicated server up, no local player." : "In the world: a flat meadow, the hammer in hand.");

        var input = script != null ? new StreamReader(script) : System.Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Say("> " + line);
            if (!Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) break;
            Engine.Frames(3);
        }
        Game.Quit();
        return 0;
    }

    // System's console: the game has a Console class of its own.
    static void Say(string text) => System.Console.WriteLine(text);

    // One command; false to stop.
    static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "pieces":
                foreach (var go in Vanilla.Hammer.m_pieces.Where(p => p))
                {
                    var piece = go.GetComponent<Piece>();
                    string recipe = string.Join(", ", piece.m_resources.Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")} x{r.m_amount}"));
                    string station = piece.m_craftingStation ? piece.m_craftingStation.name : "none";
                    Say($"{go.name,-40} {Localization.instance.Localize(piece.m_name),-28} {recipe,-50} {station}");
                }
                return true;
            case "build":
                float F(int i, float d) => w.Length > i ? float.Parse(w[i], CultureInfo.InvariantCulture) : d;
                if (w.Length < 2) { Say("build <prefab> [x z [yaw]]"); return true; }
                var (built, why) = Game.Build(w[1], F(2, 0f), F(3, 0f), F(4, 0f));
                Say(built ? $"built {w[1]}: id {Game.IdOf(built)} at {built.transform.position}" : $"refused: {why}");
                return true;
            case "list":
                foreach (var (id, go) in Game.World)
                    Say(go ? $"{id,3} {Utils.GetPrefabName(go),-40} at {go.transform.position}, yaw {go.transform.eulerAngles.y:0}" : $"{id,3} (gone)");
                return true;
            case "look":
                if (w.Length < 2 || !int.TryParse(w[1], out int lookId) || !Game.World.TryGetValue(lookId, out var target) || !target)
                { Say("look <id>: no such piece (see list)"); return true; }
                Game.Look(target);
                Say($"looking at {lookId} ({Utils.GetPrefabName(target)})");
                return true;
            case "hover":
                Say(Game.Hover() ?? "(nothing to hover)");
                return true;
            case "frames":
                Engine.Frames(w.Length > 1 && int.TryParse(w[1], out int n) ? n : 1);
                return true;
            case "relog":
                Game.Relog();
                Say($"relogged: {Game.World.Count} piece(s) back from their saved data");
                return true;
            case "quit":
                return false;
            default:
                Terminal.Run(string.Join(" ", w));
                return true;
        }
    }
}
