// The start: runs the mod in the stand-in game host, joins one player, then carries out one
// player command a line from standard input and prints the event log lines each one produced.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

const string Help = @"commands (x y z are block coordinates, a face is north, east, south, west, up or down):
  place <code> <x> <y> <z>             set a block in the world, e.g. confession:bell-copper-small-north
  give <code> [quantity]               put items in the active hotbar slot
  slot <0-9>                           choose the active hotbar slot (an empty one is a free hand)
  keys [shift] [ctrl]                  hold these keys; keys alone lets all go
  mode survival|creative               set the game mode
  at <x> <y> <z>                       move the player and the camera
  rightclick <x> <y> <z> <face> [box]  click a face of a block, on selection box 0 (default) or 1
  hold <x> <y> <z> <face> [box]        press right-click there and keep it held
  release                              let go of right-click
  break <x> <y> <z>                    break a block
  wait <seconds>                       let the game run
  spawn <code> <x> <y> <z>             spawn a creature, e.g. game:drifter-normal
  fill <metal> <units> <temperature>   fill the held crucible (game:crucible-smelted) with molten metal
  look <x> <y> <z> [box]               name the block and list the help hints that apply now
  help                                 this list
Lines starting with # are skipped. Draws are counted, not listed.";

// The number parsing below follows the current culture, so fixing it to the invariant culture
// makes "0.5" read the same on every machine. Setting the thread default as well covers threads
// started later.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Walks up from the working directory until it finds a folder holding modinfo.json.
// Path.GetDirectoryName gives null above the file-system root, which ends the search with root
// null.
string root = Directory.GetCurrentDirectory();
while (root != null && !File.Exists(Path.Combine(root, "modinfo.json"))) root = Path.GetDirectoryName(root);
if (root == null)
{
    Console.Error.WriteLine("Run this inside the mod's folder (the one with modinfo.json).");
    // A nonzero exit code tells a calling script that no commands ran.
    return 1;
}

GameHost host = new GameHost(Path.Combine(root, "stubs", "VintagestoryAPI", "assets"));
host.LoadMod(root, Assembly.Load("SoundOfConfession"));
host.LoadAssets();
Player player = host.Join("player");
Console.WriteLine($"Loaded: {host.Server.Blocks.Count - 1} block types, {host.Server.Items.Count} item types. Type help for the commands.");
// Log entries before this index came from loading and joining. Each command prints only the
// entries added after it, and seen then moves past them.
int seen = host.Log.Count;

string line;
// Reads until end of input, so a script file can be piped in; the loop then ends and the program
// returns 0.
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries collapses runs of spaces, so a[1] is always the first argument. A line of
    // only spaces gives an empty array, which the next check skips.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    // Echoes the command as it was split, so each block of output follows the line that caused it.
    Console.WriteLine("> " + string.Join(" ", a));
    try
    {
        // Only the exceptions that bad input raises are caught: a missing argument gives
        // IndexOutOfRangeException from a[i], an unparsable number gives FormatException, and an
        // unknown command or face gives ArgumentException. The log lines are still printed after
        // an error, and any other exception ends the program.
        Run(a);
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
    {
        Console.WriteLine("  error: " + e.Message);
    }
    // Draw entries come from the client redrawing meshes and can be many, so they are summed into
    // one line while all other kinds are printed.
    int draws = 0;
    foreach (LogEntry entry in host.Log.Skip(seen))
    {
        if (entry.Kind == "draw") draws++;
        else Console.WriteLine("  " + entry);
    }
    if (draws > 0) Console.WriteLine($"  client drew {draws} meshes");
    seen = host.Log.Count;
}
return 0;

void Run(string[] a)
{
    // Each helper reads its values starting at index i, so for "place code 1 2 3", Pos(2) takes
    // a[2], a[3] and a[4]. A missing value throws IndexOutOfRangeException, which the loop
    // reports.
    BlockPos Pos(int i) => new BlockPos(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));
    Vec3d Vec(int i) => new Vec3d(double.Parse(a[i]), double.Parse(a[i + 1]), double.Parse(a[i + 2]));
    BlockFacing Face(int i) => BlockFacing.FromCode(a[i]) ?? throw new ArgumentException("no face " + a[i]);
    // For "rightclick 1 2 3 up", a has 5 entries, so Box(5) gives 0. For "rightclick 1 2 3 up 1",
    // it gives 1.
    int Box(int i) => a.Length > i ? int.Parse(a[i]) : 0;
    switch (a[0])
    {
        case "help": Console.WriteLine(Help); break;
        case "place": host.SetBlock(a[1], Pos(2)); break;
        // The quantity defaults to 1, so "give code" gives a single item and "give code 5" gives
        // five.
        case "give": host.Give(player, a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
        case "slot": host.SelectSlot(player, int.Parse(a[1])); break;
        // Contains matches whole words anywhere in the line, so "keys ctrl shift" equals "keys
        // shift ctrl", and "keys" alone passes false for both.
        case "keys": host.SetKeys(player, a.Contains("shift"), a.Contains("ctrl")); break;
        // The true makes the name case-insensitive, so Creative and creative both work; an unknown
        // name throws ArgumentException.
        case "mode": host.SetGameMode(player, Enum.Parse<EnumGameMode>(a[1], true)); break;
        case "at": Vec3d at = Vec(1); host.MoveTo(player, at.X, at.Y, at.Z); break;
        case "rightclick": host.Click(player, Pos(1), Face(4), Box(5)); break;
        case "hold": host.Press(player, Pos(1), Face(4), Box(5)); break;
        case "release": host.Release(player); break;
        case "break": host.Break(player, Pos(1)); break;
        case "wait": host.Wait(float.Parse(a[1])); break;
        case "spawn": host.Spawn(a[1], Vec(2)); break;
        case "fill": host.FillCrucible(player, a[1], int.Parse(a[2]), float.Parse(a[3])); break;
        case "look": Look(Pos(1), Box(4)); break;
        default: throw new ArgumentException("unknown command " + a[0] + ", try help");
    }
}

void Look(BlockPos pos, int box)
{
    // The block is read on the client side, so look shows what the client holds, which may differ
    // from the server's world.
    Block block = host.Client.GetBlock(pos);
    // The display name is looked up under domain:block-path, e.g.
    // confession:block-bell-copper-small-north.
    Console.WriteLine($"  {block.Code} ({Lang.Get(block.Code.Domain + ":block-" + block.Code.Path)}), in hand: {player.ActiveHotbarSlot.Itemstack?.ToString() ?? "nothing"}");
    foreach (var hint in host.Hints(player, pos, box))
    {
        // Shows the stacks a hint needs in hand. With null Itemstacks the null-conditional length
        // compares as false, so no suffix is added.
        string with = hint.Itemstacks?.Length > 0 ? " with " + string.Join(", ", hint.Itemstacks.Select(s => s.Collectible.Code)) : "";
        Console.WriteLine($"  hint: {(hint.HotKeyCode != null ? hint.HotKeyCode + "+" : "")}right-click{with}: {Lang.Get(hint.ActionLangCode)} [{hint.ActionLangCode}]");
    }
}
