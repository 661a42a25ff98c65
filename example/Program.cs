// The start: boots the stand-in game with the built plug-in as BepInEx would, enters a world, then runs one command a line
// from standard input (or from the file named as the argument). `--server` starts a dedicated server instead of a client.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
            // Words in double quotes stay one word: config "7 - Performance (dev)" "Show contents" false
            if (!Run(Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray())) break;
            Engine.Frames(3);
            Notices();
            OnScreen();
        }
        Game.Quit();
        return 0;
    }

    static int Count(string[] w, int i, int d) => w.Length > i && int.TryParse(w[i], out int n) ? n : d;

    // The player's first stack of an item, by prefab name.
    static ItemDrop.ItemData Mine(string prefab) => Game.Player?.GetInventory().GetAllItems()
        .FirstOrDefault(i => i.m_dropPrefab && string.Equals(i.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase));

    // n of the stack split off into a free cell of the player's inventory; the stack itself when n is 0 or all of it.
    static ItemDrop.ItemData Split(ItemDrop.ItemData item, int n)
    {
        if (item == null || n <= 0 || n >= item.m_stack) return item;
        var inv = Game.Player.GetInventory();
        var part = item.Clone();
        part.m_stack = n;
        item.m_stack -= n;
        return inv.AddItem(part, inv.FindEmptySlot()) ? part : null;
    }

    // The open store's cells row by row: item and stack, a faded hint icon, hidden, or empty (.); +glow for the boss glow.
    static void Grid()
    {
        var gui = InventoryGui.instance;
        gui.Refresh();
        if (!gui.CurrentContainer) { Say("no store open"); return; }
        var inv = gui.CurrentContainer.GetInventory();
        var cells = gui.ContainerGrid.GetElements();
        var scroll = gui.ContainerGrid.GetComponent<UnityEngine.UI.ScrollRect>();
        Say($"{Localization.instance.Localize(gui.CurrentContainer.m_name)}: {inv.GetWidth()}x{inv.GetHeight()}, pitch {gui.ContainerGrid.m_elementSpace:0.#}, " +
            $"cell scale {(cells.Count > 0 ? cells[0].transform.localScale.x : 1f):0.###}, scroll {(scroll ? scroll.verticalNormalizedPosition : 1f):0.###}");
        foreach (var row in cells.GroupBy(e => e.Position.y))
            Say($"  row {row.Key}: " + string.Join(" | ", row.Select(e =>
                (!e.gameObject.activeSelf ? "(hidden)"
                : e.m_item != null ? $"{Utils.GetPrefabName(e.m_item.m_dropPrefab)} x{e.m_item.m_stack}"
                : e.m_icon.enabled && e.m_icon.sprite ? $"hint {e.m_icon.sprite.name} a{e.m_icon.color.a:0.##}" : ".")
                + (e.transform.Find("storehouse_boss") is { } glow && glow.gameObject.activeSelf ? " +glow" : ""))));
    }

    // The mod's notice text (its own copy of the game's centre text), printed when it is shown anew.
    static string noticeText;
    static float noticeAlpha;
    static void Notices()
    {
        if (GameObject.Find("storehouse_message_canvas")?.transform.Find("storehouse_message")?.GetComponent<TMPro.TMP_Text>() is not { } text) return;
        float alpha = text.canvasRenderer.GetAlpha();
        if (text.text.Length > 0 && (text.text != noticeText || alpha > noticeAlpha + 1e-4f)) Say("[notice] " + text.text);
        noticeText = text.text;
        noticeAlpha = alpha;
    }

    // What OnGUI drew in the last frame (the perf overlay's line), printed when it changed.
    static string screen = "";
    static void OnScreen()
    {
        string now = string.Join("\n", GUI.LastTexts.Distinct());
        if (now != screen) Say(now.Length > 0 ? "[screen] " + now : "[screen] (nothing drawn)");
        screen = now;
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
                    string icon = piece.m_icon ? $"{piece.m_icon.rect.width:0}x{piece.m_icon.rect.height:0}" : "none";
                    Say($"{go.name,-40} {Localization.instance.Localize(piece.m_name),-28} {recipe,-50} {station,-20} icon {icon}");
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
            case "reload":
                BepInEx.ScriptEngine.Install(Path.Combine(AppContext.BaseDirectory, "Storehouse.dll"));
                BepInEx.ScriptEngine.Reload();
                return true;
            case "frames":
                Engine.Frames(w.Length > 1 && int.TryParse(w[1], out int n) ? n : 1);
                return true;
            case "relog":
                Game.Relog();
                Say($"relogged: {Game.World.Count} piece(s) back from their saved data");
                return true;
            case "key":
                Input.Press(w[1].Split('+').Select(Enum.Parse<KeyCode>).ToArray());
                return true;
            case "config":
                BepInEx.Configuration.ConfigFile.EditFile(Path.Combine(BepInEx.Paths.ConfigPath, "com.quavatro.storehouse.cfg"), w[1], w[2], w[3]);
                Engine.Frames(70);   // the plug-in looks at the file once a second
                return true;
            case "draws":
                // The mod's own draw calls of the last frame (renderers, the frames themselves, are left out), by the piece
                // nearest the draw's matrix; a merged mesh sits at its store's matrix, so the centre and size of what it draws are shown too.
                foreach (var d in Graphics.Drawn.Where(d => d.by != "renderer"))
                {
                    var at = d.matrices[0].MultiplyPoint3x4(d.mesh.bounds.center);
                    var from = d.matrices[0].GetPosition();
                    int near = Game.World.Where(kv => kv.Value).OrderBy(kv => (kv.Value.transform.position - from).sqrMagnitude).Select(kv => kv.Key).FirstOrDefault();
                    Say($"{near,3} {d}, {d.mesh.vertexCount} vertices centred at {at}, size {d.mesh.bounds.size}");
                }
                return true;
            case "give":
                Say(Game.Give(w[1], Count(w, 2, 1)) is { } given ? $"gave {w[1]} x{Count(w, 2, 1)}" : $"could not give {w[1]}");
                return true;
            case "open":
                var aimed = Game.Player && Game.Player.GetHoverObject() ? Game.Player.GetHoverObject().GetComponentInParent<Container>() : null;
                Say(aimed && aimed.Interact(Game.Player, false, false) ? $"opened {Localization.instance.Localize(aimed.m_name)}" : "nothing to open (look at a store)");
                InventoryGui.instance.Refresh();
                return true;
            case "close":
                InventoryGui.instance.Hide();
                return true;
            case "put":
                // A shift-click; with n below the stack, n are split off first (as the player does before clicking).
                if (Split(Mine(w[1]), Count(w, 2, 0)) is not { } put) { Say($"no {w[1]} in the inventory"); return true; }
                InventoryGui.instance.ShiftClick(put);
                Say(Game.Player.GetInventory().ContainsItem(put) ? $"{w[1]} x{put.m_stack} stayed with the player" : $"{w[1]} moved into the store");
                return true;
            case "drop":
                if (Mine(w[1]) is not { } dragged) { Say($"no {w[1]} in the inventory"); return true; }
                bool dropped = InventoryGui.instance.Drag(dragged, Count(w, 4, dragged.m_stack), true, new Vector2i(int.Parse(w[2]), int.Parse(w[3])));
                Say(dropped ? $"dropped {w[1]} on ({w[2]}, {w[3]})" : $"drop of {w[1]} refused");
                return true;
            case "take":
                var store = InventoryGui.instance.CurrentContainer;
                if (!store || store.GetInventory().GetItemAt(int.Parse(w[1]), int.Parse(w[2])) is not { } taken) { Say("nothing there"); return true; }
                int had = taken.m_stack;
                InventoryGui.instance.ShiftClick(taken);
                Say(store.GetInventory().ContainsItem(taken) ? "stayed in the store" : $"took {Utils.GetPrefabName(taken.m_dropPrefab)} x{had}");
                return true;
            case "grid":
                Grid();
                return true;
            case "tooltip":
                var shown = Mine(w[1]) ?? ObjectDB.instance.GetItemPrefab(w[1])?.GetComponent<ItemDrop>()?.m_itemData;
                Say(shown == null ? $"no item {w[1]}" : ItemDrop.ItemData.GetTooltip(shown, shown.m_quality, false, shown.m_worldLevel));
                return true;
            case "sync":
                // As joining a server: its values for the admin-only settings are applied (not saved), then the sync event is raised.
                var cfg = BepInEx.Bootstrap.Chainloader.PluginInfos["com.quavatro.storehouse"].Instance.Config;
                Jotunn.Managers.SynchronizationManager.Synchronize(cfg, true, w.Length > 3 ? [(w[1], w[2], w[3])] : []);
                return true;
            case "quit":
                return false;
            default:
                Terminal.Run(string.Join(" ", w));
                return true;
        }
    }
}
