/*
 * Tests a small tin-bronze bell placed at (0,1,0), driven through the World host: players press
 * and release it, the server switches ringing on and off, strikes hit nearby creatures, and a land
 * claim blocks it. Each test reads the chimes, draw records and Baked values logged after a
 * marker. Baked is expected to read 4 at rest and 1 while the bell swings.
 */
using Vintagestory.API.MathTools;
using Xunit;
using static SoundOfConfession.Tests.World;

namespace SoundOfConfession.Tests;

public class BellTests
{
    readonly World w = new World();
    readonly BlockPos bell = At(0, 1, 0);

    public BellTests() => w.Host.SetBlock("confession:bell-tinbronze-small-north", bell);

    [Fact]
    public void HoldingSwingsTheBellWithAlternateChimesAndReleaseBringsItToRest()
    {
        w.Host.Wait(0.1f);
        Assert.Equal(4, w.Baked(bell));
        int start = w.Marker;
        w.Host.Press(w.Alice, bell, BlockFacing.SOUTH);
        w.Host.Wait(6);

        List<string> chimes = w.Chimes(start);
        Assert.True(chimes.Count >= 4);
        // Skip(1) shifts the indices by one, so each pitch is compared with chimes[i], the chime
        // just before it; any two equal pitches in a row fail the test.
        Assert.All(chimes.Skip(1), (pitch, i) => Assert.NotEqual(chimes[i], pitch));
        Assert.Equal(1, w.Baked(bell));
        // Each frame draws the rotor and bell with one matrix and the clapper with another, and the swing moves them.
        var draws = w.Since(start, "client", "draw");
        Assert.Equal(3, draws.TakeLast(3).Select(d => d.Text.Split(' ')[0]).Distinct().Count());
        // The last three draws make up one frame: [^3] and [^2] share a matrix, and [^6] is the
        // same part one frame earlier, so a different matrix shows that the swing moved it.
        Assert.Equal(draws[^3].Matrix, draws[^2].Matrix);
        Assert.NotEqual(draws[^3].Matrix, draws[^6].Matrix);

        w.Host.Release(w.Alice);
        w.Host.Wait(4.5f);
        Assert.Equal(4, w.Baked(bell));
        // Once 4.5 s have passed after the release, the bell is at rest, so no chime or draw may
        // appear after this marker.
        int atRest = w.Marker;
        w.Host.Wait(3);
        Assert.Empty(w.Chimes(atRest));
        Assert.Empty(w.Since(atRest, "client", "draw"));
    }

    [Fact]
    public void TwoPlayersRingItUntilBothLetGo()
    {
        var bob = w.Host.Join("bob");
        w.Host.Press(w.Alice, bell, BlockFacing.SOUTH);
        w.Host.Press(bob, bell, BlockFacing.SOUTH);
        w.Host.Wait(2);
        // Releasing one of the two pressing players must not stop the bell; it keeps chiming until
        // the joined second player lets go as well.
        w.Host.Release(w.Alice);
        int start = w.Marker;
        w.Host.Wait(6);
        Assert.True(w.Chimes(start).Count >= 5);
        Assert.Equal(1, w.Baked(bell));

        w.Host.Release(bob);
        w.Host.Wait(4.5f);
        Assert.Equal(4, w.Baked(bell));
    }

    [Fact]
    public void TheClientRingsAsTheServersSyncedTreeSays()
    {
        var server = (BlockEntityBell)w.Host.Server.GetBlockEntity(bell);
        server.SetExternalRinging("test", true);
        w.Host.Wait(3);
        Assert.Equal(1, w.Baked(bell));
        Assert.NotEmpty(w.Chimes(0));

        server.SetExternalRinging("test", false);
        w.Host.Wait(4.5f);
        Assert.Equal(4, w.Baked(bell));
    }

    [Fact]
    public void StrikesDamageOnlyDriftersWithinTheRanges()
    {
        var near = w.Host.Spawn("game:drifter-normal", new Vec3d(5, 2, 3));
        var wolf = w.Host.Spawn("game:wolf-male", new Vec3d(1, 1, 1));
        var far = w.Host.Spawn("game:drifter-deep", new Vec3d(9, 1, 0));
        var high = w.Host.Spawn("game:drifter-normal", new Vec3d(0, 5, 0));
        w.Host.Press(w.Alice, bell, BlockFacing.SOUTH);
        w.Host.Wait(5);

        // Each strike logs one damage event and takes 2 health from the near drifter, so 3 strikes
        // leave 20 - 6 = 14. The wolf, the drifter 9 blocks off along x and the one 4 blocks up
        // must all keep 20.
        int strikes = w.Since(0, "server", "damage").Count;
        Assert.True(strikes >= 3);
        Assert.Equal(20 - 2 * strikes, near.Health);
        Assert.All(new[] { wolf, far, high }, e => Assert.Equal(20, e.Health));
    }

    [Fact]
    public void AClaimKeepsOthersFromRingingAndHelpListsTheRingHint()
    {
        var bob = w.Host.Join("bob");
        w.Host.AddClaim(bob, At(-2, 0, -2), At(2, 3, 2));
        w.Host.Press(w.Alice, bell, BlockFacing.SOUTH);
        w.Host.Wait(3);
        Assert.Empty(w.Chimes(0));
        Assert.Equal(4, w.Baked(bell));

        Assert.Equal(new[] { "confession:blockhelp-bell-ring" }, w.Hints(w.Alice, bell));
    }
}
