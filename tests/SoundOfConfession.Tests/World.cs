using SoundOfConfession;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

namespace SoundOfConfession.Tests;

/// <summary>The mod started in the stand-in host, as the example starts it, with one player.</summary>
public class World
{
    public readonly GameHost Host;
    public readonly Player Alice;

    public World()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "modinfo.json"))) root = Path.GetDirectoryName(root)!;
        Host = new GameHost(Path.Combine(root, "stubs", "VintagestoryAPI", "assets"));
        Host.LoadMod(root, typeof(SoundOfConfessionModSystem).Assembly);
        Host.LoadAssets();
        Alice = Host.Join("alice");
    }

    public static BlockPos At(int x, int y, int z) => new BlockPos(x, y, z);
    public string Code(BlockPos pos) => Host.Server.GetBlock(pos).Code.ToString();
    public int Marker => Host.Log.Count;
    public List<LogEntry> Since(int marker, string side, string kind) => Host.Log.Skip(marker).Where(e => e.Side == side && e.Kind == kind).ToList();
    /// <summary>The client's strike chimes (their pitches) since the marker.</summary>
    public List<string> Chimes(int marker) => Since(marker, "client", "sound").Where(e => e.Text.Contains(" pitch ")).Select(e => e.Text.Split(' ').Last()).ToList();
    /// <summary>How many meshes the client's baked terrain holds for the block.</summary>
    public int Baked(BlockPos pos) => Host.MeshPool.TryGetValue(pos, out var meshes) ? meshes.Count : 0;
    public ItemStack? Hand(Player p) => p.ActiveHotbarSlot.Itemstack;
    public string[] Hints(Player p, BlockPos pos, int box = 0) => Host.Hints(p, pos, box).Select(h => h.ActionLangCode).ToArray();
}
