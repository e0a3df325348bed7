/*
 * Covers a large bell mold set on soil at (0,0,0): placing it, pouring from crucibles the host
 * fills, heat burning creatures nearby, cooling, taking out the casting, breaking it and its help
 * hints. Pour gives a fresh crucible each time, so the held units always belong to the last pour.
 * CastAndCool fills the mold with 500 tin-bronze and waits 45 s for it to harden.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;
using static SoundOfConfession.Tests.World;

namespace SoundOfConfession.Tests;

public class MoldTests
{
    readonly World w = new World();
    readonly BlockPos ground = At(0, 0, 0), mold = At(0, 1, 0);

    public MoldTests() => w.Host.SetBlock("game:soil", ground);

    BlockEntityBellMold Mold => (BlockEntityBellMold)w.Host.Server.GetBlockEntity(mold);
    int CrucibleUnits => w.Hand(w.Alice)!.Attributes.GetInt("units");
    /// <summary>
    /// Spawn texts read as "1x code at x y z", so the second word split on spaces is the code of
    /// the dropped item.
    /// </summary>
    List<string> Drops(int marker) => w.Since(marker, "server", "spawn-item").Select(e => e.Text.Split(' ')[1]).ToList();

    void PlaceMold(bool sneak = true, BlockPos? clicked = null, BlockFacing? face = null)
    {
        w.Host.Give(w.Alice, "confession:bellmold-large");
        w.Host.SetKeys(w.Alice, sneak, false);
        w.Host.Click(w.Alice, clicked ?? ground, face ?? BlockFacing.UP);
        w.Host.SetKeys(w.Alice, false, false);
    }

    void Pour(string metal, int units, BlockPos? into = null)
    {
        w.Host.Give(w.Alice, "game:crucible-smelted");
        w.Host.FillCrucible(w.Alice, metal, units, 1100);
        w.Host.SetKeys(w.Alice, true, false);
        w.Host.Click(w.Alice, into ?? mold, BlockFacing.UP);
        w.Host.SetKeys(w.Alice, false, false);
    }

    void CastAndCool()
    {
        PlaceMold();
        Pour("tinbronze", 500);
        w.Host.Wait(45);
    }

    [Fact]
    public void TheMoldIsPlacedOnlyWhenSneakingOnSolidGround()
    {
        PlaceMold(sneak: false);
        w.Host.SetBlock("game:soil", At(5, 5, 5));
        // Clicking the east face of a lone soil block targets (6,5,5), which has nothing below it.
        PlaceMold(clicked: At(5, 5, 5), face: BlockFacing.EAST);
        Assert.Equal(new[] { "onlywhensneaking:", "requiresolidground:" }, w.Since(0, "client", "place-failed").Select(e => e.Text.Split(' ')[0]));
        Assert.Equal("game:air", w.Code(mold));
        Assert.Equal("game:air", w.Code(At(6, 5, 5)));

        PlaceMold();
        Assert.Equal("confession:bellmold-large", w.Code(mold));
        Assert.Null(w.Hand(w.Alice));
    }

    [Fact]
    public void PouringFillsTheMoldKeepsTheRestInTheCrucibleAndRefusesASecondMetal()
    {
        PlaceMold();
        // 300 tin-bronze does not fill the mold, and the copper is then refused whole, leaving 300
        // in that crucible. Of 800 more tin-bronze the mold takes 200 and the crucible keeps 600,
        // so the large mold holds 500.
        Pour("tinbronze", 300);
        Assert.False(Mold.IsFull);
        Pour("copper", 300);
        Assert.Equal(300, CrucibleUnits);
        Pour("tinbronze", 800);
        Assert.True(Mold.IsFull);
        Assert.Equal(600, CrucibleUnits);
        Assert.InRange(Mold.Temperature, 1000, 1100);

        w.Host.SetBlock("confession:bellmold-small", At(3, 1, 0));
        // The small mold refuses lead completely: all 300 units stay in the crucible and the mold
        // gets no metal content.
        Pour("lead", 300, At(3, 1, 0));
        Assert.Equal(300, CrucibleUnits);
        Assert.Null(((BlockEntityBellMold)w.Host.Server.GetBlockEntity(At(3, 1, 0))).metalContent);
    }

    [Fact]
    public void AHotMoldBurnsWhatTouchesItAndACooledOneDoesNot()
    {
        PlaceMold();
        Pour("tinbronze", 500);
        var drifter = w.Host.Spawn("game:drifter-normal", new Vec3d(0.5, 1.2, 0.5));
        w.Host.Wait(5);
        Assert.True(drifter.Health < 20);
        // While the mold is hot, the first comma-separated field of every damage record ends in
        // Fire.
        Assert.All(w.Since(0, "server", "damage"), e => Assert.EndsWith("Fire", e.Text.Split(',')[0]));

        // 45 s after the pour the casting has hardened, and 10 more seconds leave the drifter's
        // health unchanged.
        w.Host.Wait(40);
        Assert.True(Mold.IsHardened);
        float health = drifter.Health;
        w.Host.Wait(10);
        Assert.Equal(health, drifter.Health);
    }

    [Fact]
    public void ACooledCastingIsTakenOutAndAnEmptyMoldIsPickedUpWithAFreeHand()
    {
        PlaceMold();
        Pour("tinbronze", 500);
        w.Host.SelectSlot(w.Alice, 1);
        // Slot 1 was never given anything, so this is an empty-handed click on a casting that is
        // still hot, and the hand stays empty.
        w.Host.Click(w.Alice, mold, BlockFacing.UP);
        Assert.Null(w.Hand(w.Alice));

        w.Host.Wait(45);
        w.Host.Click(w.Alice, mold, BlockFacing.UP);
        Assert.Equal("confession:bell-tinbronze-large-north", w.Hand(w.Alice)!.Collectible.Code.ToString());
        Assert.Null(Mold.metalContent);

        w.Host.SelectSlot(w.Alice, 2);
        w.Host.Click(w.Alice, mold, BlockFacing.UP);
        Assert.Equal("confession:bellmold-large", w.Hand(w.Alice)!.Collectible.Code.ToString());
        Assert.Equal("game:air", w.Code(mold));
    }

    [Fact]
    public void BreakingDropsTheMoldAndOnlyAReadyCasting()
    {
        PlaceMold();
        // 100 units do not fill the 500-unit mold, so breaking it after cooling drops only the
        // mold; a full casting drops the mold and then the bell.
        Pour("tinbronze", 100);
        w.Host.Wait(45);
        int marker = w.Marker;
        w.Host.Break(w.Alice, mold);
        Assert.Equal(new[] { "confession:bellmold-large" }, Drops(marker));

        CastAndCool();
        marker = w.Marker;
        w.Host.Break(w.Alice, mold);
        Assert.Equal(new[] { "confession:bellmold-large", "confession:bell-tinbronze-large-north" }, Drops(marker));
    }

    [Fact]
    public void TheHandbookSaysHowEachBellIsMadeAndTheHintsFollowTheMold()
    {
        foreach (string bell in new[] { "bell-tinbronze-large-north", "bell-copper-small-north" })
        {
            var block = w.Host.Client.GetBlock(new AssetLocation("confession", bell));
            Assert.Equal("confession:bellcasting", block.Attributes["handbook"]["createdBy"].AsString());
        }

        PlaceMold();
        w.Host.Give(w.Alice, "game:crucible-smelted");
        Assert.Equal(new[] { "confession:blockhelp-bellmold-pour" }, w.Hints(w.Alice, mold));
        Pour("tinbronze", 500);
        // All 500 units went into the empty mold, so the held crucible gets no hint. Once the
        // casting hardens the hint is to take it out, and an emptied mold seen with an empty slot
        // offers both pour and pickup.
        Assert.Empty(w.Hints(w.Alice, mold));
        w.Host.Wait(45);
        Assert.Equal(new[] { "confession:blockhelp-bellmold-takeworkitem" }, w.Hints(w.Alice, mold));
        w.Host.SelectSlot(w.Alice, 1);
        w.Host.Click(w.Alice, mold, BlockFacing.UP);
        w.Host.SelectSlot(w.Alice, 2);
        Assert.Equal(new[] { "confession:blockhelp-bellmold-pour", "confession:blockhelp-bellmold-pickup" }, w.Hints(w.Alice, mold));
    }
}
