/*
 * Hangs bell rope below a transmission at (0,5,0), with copper bells on its four horizontal sides
 * and one at (2,5,0) that touches none. It then pulls, times out, reloads, claims, extends and
 * breaks the rope. Active is read from the client's block entity. HangRope fills downward from y
 * 4, so a rope of length n reaches y 5 - n.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;
using static SoundOfConfession.Tests.World;

namespace SoundOfConfession.Tests;

public class RopeTests
{
    readonly World w = new World();
    readonly BlockPos transmission = At(0, 5, 0);
    readonly BlockPos[] beside = { At(1, 5, 0), At(-1, 5, 0), At(0, 5, 1), At(0, 5, -1) };
    readonly BlockPos elsewhere = At(2, 5, 0);

    public RopeTests()
    {
        w.Host.SetBlock("confession:belltransmission", transmission);
        foreach (var pos in beside.Append(elsewhere)) w.Host.SetBlock("confession:bell-copper-small-north", pos);
    }

    void HangRope(int length)
    {
        for (int i = 1; i <= length; i++) w.Host.SetBlock("confession:bellrope", transmission.AddCopy(0, -i, 0));
    }

    bool Active => ((BlockEntityBellTransmission)w.Host.Client.GetBlockEntity(transmission)).Active;

    void ExtendWithRope(int ropes, BlockPos clicked, BlockFacing face)
    {
        if (ropes > 0) w.Host.Give(w.Alice, "confession:bellrope", ropes);
        w.Host.SetKeys(w.Alice, true, false);
        w.Host.Click(w.Alice, clicked, face);
    }

    [Fact]
    public void PullingAnySegmentRingsEveryBellBesideTheTransmissionAndTheRopeMoves()
    {
        HangRope(2);
        // (0,3,0) is the lower of the two segments, so a pull on any segment, not only the top
        // one, drives the transmission.
        w.Host.Press(w.Alice, At(0, 3, 0), BlockFacing.EAST);
        w.Host.Wait(3);
        Assert.True(Active);
        Assert.All(beside, pos => Assert.Equal(1, w.Baked(pos)));
        Assert.Equal(4, w.Baked(elsewhere));

        // The rope renderer draws a copy at the transmission and one at each segment, each frame.
        string ropeMesh = w.Host.Log.Last(e => e.Kind == "upload").Text.Split(',')[0];
        var ropeDraws = w.Host.Log.Where(e => e.Kind == "draw" && e.Text.StartsWith(ropeMesh + " ")).TakeLast(3).ToList();
        // Element 13 of the last three rope matrices steps by -1, one block per segment, and the
        // first differs from 5, the transmission's height, so the rope is drawn offset by the
        // pull.
        Assert.Equal(new[] { 0f, -1f, -2f }, ropeDraws.Select(d => MathF.Round(d.Matrix![13] - ropeDraws[0].Matrix![13], 3)));
        Assert.NotEqual(5f, ropeDraws[0].Matrix![13]);

        w.Host.Release(w.Alice);
        w.Host.Wait(0.1f);
        Assert.False(Active);
        // The release ends the pull within 0.1 s, but the bells take up to 12 s to settle; one
        // more quiet second must draw nothing.
        w.Host.Wait(12);
        Assert.All(beside, pos => Assert.Equal(4, w.Baked(pos)));
        int eased = w.Marker;
        w.Host.Wait(1);
        Assert.Empty(w.Since(eased, "client", "draw"));
    }

    [Fact]
    public void APullThatIsNotRefreshedEndsAfterTheTimeout()
    {
        HangRope(1);
        // A lone start packet that is never refreshed is still active at 0.5 s and has ended by
        // 1.25 s.
        w.Host.Client.SendBlockEntityPacket(transmission, BlockBellTransmission.PacketPullStart);
        w.Host.Wait(0.5f);
        Assert.True(Active);
        w.Host.Wait(0.75f);
        Assert.False(Active);
    }

    [Fact]
    public void APullAfterTheTransmissionReloadedMidPullRingsTheBells()
    {
        HangRope(1);
        w.Host.Client.SendBlockEntityPacket(transmission, BlockBellTransmission.PacketPullStart);
        w.Host.Wait(0.5f);
        // After the server entity reloads in the middle of a pull and 12 s pass, a new press still
        // rings all four bells.
        w.Host.Server.ReloadBlockEntity(transmission);
        w.Host.Wait(12);
        w.Host.Press(w.Alice, At(0, 4, 0), BlockFacing.EAST);
        w.Host.Wait(3);
        Assert.All(beside, pos => Assert.Equal(1, w.Baked(pos)));
    }

    [Fact]
    public void AClaimRefusesAPullButNeverARelease()
    {
        HangRope(1);
        var bob = w.Host.Join("bob");
        w.Host.Press(w.Alice, At(0, 4, 0), BlockFacing.EAST);
        w.Host.Wait(0.5f);
        Assert.True(Active);
        // The claim arrives while the pull is held, and the release still ends the pull, but the
        // next press is refused.
        w.Host.AddClaim(bob, At(-3, 0, -3), At(3, 9, 3));
        w.Host.Release(w.Alice);
        w.Host.Wait(0.1f);
        Assert.False(Active);

        w.Host.Press(w.Alice, At(0, 4, 0), BlockFacing.EAST);
        w.Host.Wait(0.5f);
        Assert.False(Active);
    }

    [Fact]
    public void ExtendingFromTheTransmissionAddsOneRopeAndUsesOne()
    {
        // The first sneak-click on the transmission's bottom places rope at (0,4,0) and the second
        // at (0,3,0), each using one of the 5 and leaving 3. In creative mode a third rope is
        // placed without using any.
        ExtendWithRope(5, transmission, BlockFacing.DOWN);
        ExtendWithRope(0, transmission, BlockFacing.DOWN);
        Assert.Equal("confession:bellrope", w.Code(At(0, 3, 0)));
        Assert.Equal("game:air", w.Code(At(0, 2, 0)));
        Assert.Equal(3, w.Hand(w.Alice)!.StackSize);

        w.Host.SetGameMode(w.Alice, EnumGameMode.Creative);
        ExtendWithRope(0, transmission, BlockFacing.DOWN);
        Assert.Equal("confession:bellrope", w.Code(At(0, 2, 0)));
        Assert.Equal(3, w.Hand(w.Alice)!.StackSize);
    }

    [Fact]
    public void SneakClickingAHangingRopeExtendsItByOneAndUsesOneRope()
    {
        HangRope(2);
        // Clicking the side of the top segment adds rope at the bottom of the rope, (0,2,0), not
        // beside the clicked face at (1,4,0).
        ExtendWithRope(5, At(0, 4, 0), BlockFacing.EAST);
        Assert.Equal("confession:bellrope", w.Code(At(0, 2, 0)));
        Assert.Equal("game:air", w.Code(At(0, 1, 0)));
        Assert.Equal("game:air", w.Code(At(1, 4, 0)));
        Assert.Equal(4, w.Hand(w.Alice)!.StackSize);
    }

    [Fact]
    public void ExtendingIsRefusedAtMaxLengthOnABlockedOrClaimedSpotAndWithoutRope()
    {
        // Sixteen segments reach y -11; the next one would go at -12 and is refused, so all 5
        // ropes are kept.
        HangRope(16);
        ExtendWithRope(5, transmission, BlockFacing.DOWN);
        Assert.Equal("game:air", w.Code(At(0, -12, 0)));
        Assert.Equal(5, w.Hand(w.Alice)!.StackSize);

        // A fresh world with no rope tests the other refusals in turn: soil in the spot, a claim
        // on it, then soil held instead of rope. The sneak flag stays set for all three clicks.
        var other = new World();
        other.Host.SetBlock("confession:belltransmission", transmission);
        other.Host.SetBlock("game:soil", At(0, 4, 0));
        other.Host.Give(other.Alice, "confession:bellrope", 5);
        other.Host.SetKeys(other.Alice, true, false);
        other.Host.Click(other.Alice, transmission, BlockFacing.DOWN);
        Assert.Equal("game:soil", other.Code(At(0, 4, 0)));

        other.Host.SetBlock("game:air", At(0, 4, 0));
        other.Host.AddClaim(other.Host.Join("bob"), At(0, 4, 0), At(0, 4, 0));
        other.Host.Click(other.Alice, transmission, BlockFacing.DOWN);
        Assert.Equal("game:air", other.Code(At(0, 4, 0)));
        Assert.Equal(5, other.Hand(other.Alice)!.StackSize);

        other.Host.Claims.Clear();
        other.Host.Give(other.Alice, "game:soil", 5);
        other.Host.Click(other.Alice, transmission, BlockFacing.DOWN);
        Assert.Equal("game:air", other.Code(At(0, 4, 0)));
        Assert.Equal(5, other.Hand(other.Alice)!.StackSize);
    }

    [Fact]
    public void BreakingASegmentBreaksAllBelowAndRemovingTheTransmissionStopsItsBells()
    {
        HangRope(3);
        // Breaking the middle of three segments (y 4, 3, 2) removes it and the one below, spawning
        // 2 items, and keeps the top one.
        w.Host.Break(w.Alice, At(0, 3, 0));
        Assert.Equal(new[] { "confession:bellrope", "game:air", "game:air" }, new[] { 4, 3, 2 }.Select(y => w.Code(At(0, y, 0))));
        Assert.Equal(2, w.Since(0, "server", "spawn-item").Count);

        w.Host.Press(w.Alice, At(0, 4, 0), BlockFacing.EAST);
        w.Host.Wait(1);
        // Breaking the transmission during a pull also removes the rope below it, and its bells
        // come to rest even though the release comes later.
        w.Host.Break(w.Alice, transmission);
        Assert.Equal("game:air", w.Code(At(0, 4, 0)));
        w.Host.Release(w.Alice);
        w.Host.Wait(5);
        Assert.All(beside, pos => Assert.Equal(4, w.Baked(pos)));
    }

    [Fact]
    public void HelpListsThePullAndTheExtendHintsFirst()
    {
        HangRope(1);
        Assert.Equal(new[] { "blockhelp-bellrope-pull" }, w.Hints(w.Alice, At(0, 4, 0)));
        // The transmission's single hint is the extend hint on shift, and it shows a rope stack.
        var extend = w.Host.Hints(w.Alice, transmission).Single();
        Assert.Equal(("blockhelp-bellrope-extend", "shift"), (extend.ActionLangCode, extend.HotKeyCode));
        Assert.Equal("confession:bellrope", extend.Itemstacks.Single().Collectible.Code.ToString());
    }
}
