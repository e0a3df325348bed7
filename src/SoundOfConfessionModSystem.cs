/*
 * Registers the mod's block, block entity and block behaviour classes under the class codes that
 * block assets refer to. It also defines a book behaviour that stores the open page in the block
 * code itself, as "confession:{first part}-{page}-{facing}". Each interaction reads the page from
 * the block's "page" variant and either swaps the block for the variant with the next or previous
 * page, or gives the player the book and removes the block. Breaking the block yields no drops,
 * and placement picks the horizontal facing variant from where the player stands.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    public class SoundOfConfessionModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            // Each string must match the class name used in the asset JSON, otherwise the block
            // falls back to default behaviour or fails to load.
            api.RegisterBlockClass("ConfessionBlockBell", typeof(BlockBell));
            api.RegisterBlockClass("ConfessionBlockTransmission", typeof(BlockBellTransmission));
            api.RegisterBlockClass("ConfessionBlockBellMold", typeof(BlockBellMold));
            api.RegisterBlockClass("ConfessionBlockBellRope", typeof(BlockBellRope));
            
            api.RegisterBlockEntityClass("ConfessionBlockEntityBell", typeof(BlockEntityBell));
            api.RegisterBlockEntityClass("ConfessionBlockEntityBellMold", typeof(BlockEntityBellMold));
            api.RegisterBlockBehaviorClass("ConfessionBlockBehaviorBook", typeof(BlockBehaviorBook));
            api.RegisterBlockEntityClass("ConfessionBlockEntityTransmission", typeof(BlockEntityBellTransmission));
        }
    }
    public class BlockBehaviorBook : BlockBehavior, IInteractable
    {
        /// <summary>
        /// Highest page number; it is replaced from the behaviour's "lastPage" property in
        /// Initialize, defaulting to 10.
        /// </summary>
        int lastPage = 0;
        /// <summary>
        /// Name of the variant group that holds the facing, used both when reading the current
        /// block and when choosing a block to place.
        /// </summary>
        string variantCode = "facing";
        AssetLocation PageSound;
        AssetLocation PickUpSound;
        /// <summary>
        /// Overwritten from the block's "page" variant at the start of every interaction before it
        /// is used.
        /// </summary>
        int currentPage = 0;

        public BlockBehaviorBook(Block block) : base(block)
        {
        }
        public override void Initialize(JsonObject properties)
        {
            lastPage = properties["lastPage"].AsInt(10);
            // Sound paths come from the block's attributes and are resolved in the block's own
            // domain.
            string? pageSound = block.Attributes?["PageSound"].AsString();
            PageSound = AssetLocation.Create(pageSound, block.Code.Domain);
            string? pickUpSound = block.Attributes?["PickUpSound"].AsString();
            PickUpSound = AssetLocation.Create(pickUpSound, block.Code.Domain);
            base.Initialize(properties);
        }
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            // Players without use access to the claim get no page flip and no pickup.
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;
            handling = EnumHandling.PreventDefault;
            return DoExchange(world, byPlayer, blockSel.Position);

        }
        private bool DoExchange(IWorldAccessor world, IPlayer byPlayer, BlockPos pos)
        {
            // The block is taken from the player's current selection, not from the given position,
            // to read its code parts.
            var firstCodePart = byPlayer.CurrentBlockSelection.Block.Code.FirstCodePart();
            var facing = byPlayer.CurrentBlockSelection.Block.Variant[variantCode];
            ItemStack OldItemStack = new ItemStack(byPlayer.CurrentBlockSelection.Block, 1);
            
            // int.Parse throws if the page variant is not a number; a block without a page variant
            // is not handled.
            if (byPlayer.CurrentBlockSelection.Block.Variant["page"] != null) currentPage = int.Parse(byPlayer.CurrentBlockSelection.Block.Variant["page"]);
            else return false;

            if (byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 0)
            {
                // Flipping forward wraps around: with lastPage 10, page 4 becomes 5 and page 10
                // becomes 0.
                if (currentPage != lastPage)
                {
                    currentPage = currentPage + 1;
                    Block NewBlock = world.GetBlock(new AssetLocation($"confession:{firstCodePart}-{currentPage}-{facing}"));
                        if (NewBlock != null) 
                        {
                            (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.BlockInteract);
                            world.BlockAccessor.SetBlock(NewBlock.BlockId, pos, OldItemStack);
                            world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                        } 
                        else return false;
                }
                else
                {
                    Block NewBlock = world.GetBlock(new AssetLocation($"confession:{firstCodePart}-0-{facing}"));
                    if (NewBlock != null) 
                    {
                        (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.BlockInteract);
                        world.BlockAccessor.SetBlock(NewBlock.BlockId, pos, OldItemStack);
                        world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                    } 
                    else return false;
                }
                if (PageSound != null) world.PlaySoundAt(new AssetLocation(PageSound), pos.X, pos.Y, pos.Z, byPlayer, true, 32, 1f);
            }
            else if (byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 1)
            {
                // Flipping back stops at page 0: the interaction returns false there and plays no
                // sound.
                if (currentPage != 0)
                {
                    currentPage = currentPage - 1;
                    Block NewBlock = world.GetBlock(new AssetLocation($"confession:{firstCodePart}-{currentPage}-{facing}"));
                    if (NewBlock != null)
                    {
                        world.BlockAccessor.SetBlock(NewBlock.BlockId, pos, OldItemStack);
                        world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                    }
                    else return false;
                }
                else return false;
                if (PageSound != null) world.PlaySoundAt(new AssetLocation(PageSound), pos.X, pos.Y, pos.Z, byPlayer, true, 32, 1f);
            } 
            else if (((!byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 1) || (!byPlayer.Entity.Controls.CtrlKey && byPlayer.CurrentBlockSelection.SelectionBoxIndex == 0)))
            {
                if (byPlayer.CurrentBlockSelection.Block != null)
                {
                    // The item always uses the north variant, so picked-up books with the same
                    // page stack regardless of the facing they were placed with.
                    Block PickupBlock = world.GetBlock(new AssetLocation($"confession:{firstCodePart}-{currentPage}-north"));
                    OldItemStack = new ItemStack(PickupBlock, 1);

                    if (!byPlayer.InventoryManager.TryGiveItemstack(OldItemStack, slotNotifyEffect: true))
                    {
                        // When the inventory is full the book drops at the block centre, 0.1 above
                        // its floor.
                        world.SpawnItemEntity(OldItemStack, pos.ToVec3d().AddCopy(0.5, 0.1, 0.5), null);
                    }

                    TreeAttribute eventTree = new TreeAttribute();
                    eventTree["itemstack"] = new ItemstackAttribute(OldItemStack.Clone());
                    eventTree["byentityid"] = new LongAttribute(byPlayer.Entity.EntityId);
                    // The clone keeps the event payload separate from the stack that was handed
                    // out.
                    world.Api.Event.PushEvent("onitemcollected", eventTree);

                    // Block id 0 clears the position, so the book leaves the world only through
                    // this pickup path.
                    world.BlockAccessor.SetBlock(0, pos);
                    world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);

                    if (PickUpSound != null) world.PlaySoundAt(new AssetLocation(PickUpSound), pos.X, pos.Y, pos.Z, byPlayer, true, 32, 1f);
                }
            }
            return true;
        }
        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handled)
        {
            return new WorldInteraction[]
            {
                new WorldInteraction
                {
                        ActionLangCode = "confession:blockhelp-book-flip-page",
                        HotKeyCode = "ctrl",
                        MouseButton = EnumMouseButton.Right,
                },
                new WorldInteraction
                {
                        ActionLangCode = "confession:blockhelp-book-pickup",
                        MouseButton = EnumMouseButton.Right
                }
            };
        }
        /// <summary>
        /// Breaking gives no drops and plays a tool-break sound instead, so a broken book is lost.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            world.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"), pos.X+0.5, pos.Y+0.5, pos.Z+0.5, null, false, 12f, 1f);
            return new ItemStack[0];
        }
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            handling = EnumHandling.PreventDefault;
            // Uses the first suggested horizontal facing to pick the rotated variant of this
            // block.
            BlockFacing[] facing = Block.SuggestedHVOrientation(byPlayer, blockSel);
            AssetLocation code = block.CodeWithVariant(variantCode, facing[0].Code);

            Block blockForCode = world.BlockAccessor.GetBlock(code);

            // Throws rather than placing anything when no block exists for the facing variant
            // code.
            if (blockForCode == null) throw new NullReferenceException("Unable to to find a rotated block with code "+code+", you're maybe missing the side variant group of have a dash in your block code");

            if (blockForCode.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            {
                blockForCode.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
                return true;
            }

            return false;
        }
    }
}
