/*
 * Loads the mod into a new World and checks, on each side, that its block, block entity and
 * behavior class names map to the expected types and that its blocks were built.
 */
using Vintagestory.API.Common;
using Xunit;

namespace SoundOfConfession.Tests;

public class StartTests
{
    [Fact]
    public void LoadingTheModRegistersItsClassesAndBuildsItsBlocksOnBothSides()
    {
        World w = new World();
        foreach (var side in w.Host.Sides)
        {
            Assert.Equal(typeof(BlockBell), side.BlockClasses["ConfessionBlockBell"]);
            Assert.Equal(typeof(BlockBellTransmission), side.BlockClasses["ConfessionBlockTransmission"]);
            Assert.Equal(typeof(BlockBellMold), side.BlockClasses["ConfessionBlockBellMold"]);
            Assert.Equal(typeof(BlockBellRope), side.BlockClasses["ConfessionBlockBellRope"]);
            Assert.Equal(new[] { typeof(BlockEntityBell), typeof(BlockEntityBellMold), typeof(BlockEntityBellTransmission) },
                new[] { "ConfessionBlockEntityBell", "ConfessionBlockEntityBellMold", "ConfessionBlockEntityTransmission" }.Select(c => side.BlockEntityClasses[c]));
            Assert.Equal(typeof(BlockBehaviorBook), side.BehaviorClasses["ConfessionBlockBehaviorBook"]);

            Block[] mod = side.Blocks.Where(b => b.Code.Domain == "confession").ToArray();
            // Each bell must also carry the bell entity class, and each book block is recognized
            // by its first behavior.
            Assert.Equal(16, mod.Count(b => b is BlockBell && b.EntityClass == "ConfessionBlockEntityBell"));
            Assert.Equal(16, mod.Count(b => b.BlockBehaviors.FirstOrDefault() is BlockBehaviorBook));
            Assert.Equal(new[] { "bellmold-large", "bellmold-small" }, mod.Where(b => b is BlockBellMold).Select(b => b.Code.Path).Order());
            Assert.IsType<BlockBellRope>(side.GetBlock(new AssetLocation("confession:bellrope")));
            Assert.IsType<BlockBellTransmission>(side.GetBlock(new AssetLocation("confession:belltransmission")));
            // 16 bells, 16 book blocks, 2 molds, one rope and one transmission give 16 + 16 + 2 +
            // 1 + 1 = 36, so the domain holds no other block.
            Assert.Equal(36, mod.Length);
        }
    }
}
