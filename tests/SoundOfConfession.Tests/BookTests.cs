/*
 * Places, turns, picks up and breaks a book block through the World host, then checks block codes,
 * the held stack, and the logged sounds, events and item spawns. Place puts the player east of the
 * origin and clicks the top of the soil there, so every book sits at (0,1,0). Flip clicks a chosen
 * selection box with the second key flag set.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;
using static SoundOfConfession.Tests.World;

namespace SoundOfConfession.Tests;

public class BookTests
{
    readonly World w = new World();
    readonly BlockPos book = At(0, 1, 0);

    public BookTests() => w.Host.SetBlock("game:soil", At(0, 0, 0));

    void Place()
    {
        // The player stands at x 4.5, east of the block, so the placed book reads east while a
        // picked-up stack reads north.
        w.Host.MoveTo(w.Alice, 4.5, 1, 0.5);
        w.Host.Give(w.Alice, "confession:book-0-north");
        w.Host.Click(w.Alice, At(0, 0, 0), BlockFacing.UP);
    }

    void Flip(int box)
    {
        // Sneak stays off, and the second flag is set only for this click and then cleared, so
        // later plain clicks pick the book up instead of turning pages.
        w.Host.SetKeys(w.Alice, false, true);
        w.Host.Click(w.Alice, book, BlockFacing.UP, box);
        w.Host.SetKeys(w.Alice, false, false);
    }

    int Sounds(string name) => w.Since(0, "server", "sound").Count(e => e.Text.Contains(name));

    [Fact]
    public void PlacingStandsTheBookFacingThePlayer()
    {
        Place();
        Assert.Equal("confession:book-0-east", w.Code(book));
        Assert.Null(w.Hand(w.Alice));
    }

    [Fact]
    public void CtrlClickTurnsForwardWrappingAtTheLastPageAndBackNotBelowZero()
    {
        Place();
        // Box 1 on page 0 leaves the page as it is and plays no sound. Five box-0 flips then go 1,
        // 2, 3, wrap to 0, then 1, and one box-1 flip returns to 0, for 6 page sounds in all.
        Flip(1);
        Assert.Equal("confession:book-0-east", w.Code(book));
        Assert.Equal(0, Sounds("pageturn"));

        var pages = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            Flip(0);
            pages.Add(w.Code(book));
        }
        Flip(1);
        pages.Add(w.Code(book));
        Assert.Equal(new[] { 1, 2, 3, 0, 1, 0 }.Select(p => $"confession:book-{p}-east"), pages);
        Assert.Equal(6, Sounds("pageturn"));
    }

    [Fact]
    public void ClickingPicksTheBookUpOrDropsItWhenTheInventoryIsFull()
    {
        Place();
        Flip(0);
        w.Host.Click(w.Alice, book, BlockFacing.UP);
        Assert.Equal("confession:book-1-north", w.Hand(w.Alice)!.Collectible.Code.ToString());
        Assert.Equal("game:air", w.Code(book));
        // The pickup logs an item-collected event for the one-book stack and one pickup sound.
        Assert.Contains(w.Since(0, "server", "event"), e => e.Text.StartsWith("onitemcollected itemstack=1x confession:book-1-north"));
        Assert.Equal(1, Sounds("confession:sounds/block/bookpickup"));

        Place();
        // Slots 9 down to 0 each get 64 soil, which leaves slot 0 selected and no free room, so
        // the book spawns at the centre of its block, 0.1 above its base.
        for (int slot = 9; slot >= 0; slot--)
        {
            w.Host.SelectSlot(w.Alice, slot);
            w.Host.Give(w.Alice, "game:soil", 64);
        }
        int marker = w.Marker;
        w.Host.Click(w.Alice, book, BlockFacing.UP);
        Assert.Equal("game:air", w.Code(book));
        Assert.Equal("1x confession:book-0-north at 0.5 1.1 0.5", w.Since(marker, "server", "spawn-item").Single().Text);
    }

    [Fact]
    public void ABookWithoutAPickUpSoundIsStillPickedUp()
    {
        foreach (var side in w.Host.Sides)
            foreach (var block in side.Blocks.Where(b => b.Code.Path.StartsWith("book-")))
            {
                // On each side, every book block loses its attributes and its first behavior is
                // re-initialized from empty JSON, so no pickup sound is configured; the book must
                // still be picked up, with no sound logged.
                block.Attributes = null;
                block.BlockBehaviors[0].Initialize(new JsonObject(new JObject()));
            }
        Place();
        w.Host.Click(w.Alice, book, BlockFacing.UP);
        Assert.Equal("confession:book-0-north", w.Hand(w.Alice)!.Collectible.Code.ToString());
        Assert.Empty(w.Since(0, "server", "sound"));
    }

    [Fact]
    public void BreakingABookDropsNothingAndPlaysTheBreakSound()
    {
        Place();
        w.Host.Break(w.Alice, book);
        Assert.Equal("game:air", w.Code(book));
        Assert.Empty(w.Since(0, "server", "spawn-item"));
        Assert.Equal(1, Sounds("game:sounds/effect/toolbreak"));
        Assert.Empty(w.Since(0, "server", "warning"));
    }

    [Fact]
    public void AClaimKeepsOthersFromTheBookAndHelpListsBothHints()
    {
        Place();
        // The joined player's claim covers only the book's block, so both the flip and the click
        // fail, leaving page 0 and an empty hand.
        w.Host.AddClaim(w.Host.Join("bob"), book, book);
        Flip(0);
        w.Host.Click(w.Alice, book, BlockFacing.UP);
        Assert.Equal("confession:book-0-east", w.Code(book));
        Assert.Null(w.Hand(w.Alice));

        Assert.Equal(new[] { "confession:blockhelp-book-flip-page", "confession:blockhelp-book-pickup" }, w.Hints(w.Alice, book));
    }
}
