/*
 * Runs the rope that hangs from a bell transmission. Using a rope item on a transmission or on
 * another rope places nothing itself: the client sends an extend-rope packet to the transmission
 * found above. Holding right-click on a placed rope sends pull-start packets to the transmission
 * above, found by climbing through rope blocks, and releasing or cancelling sends pull-stop. On
 * the server, breaking a rope breaks every rope directly below it. A rope also breaks itself when
 * the block above it changes and is no longer a rope or a transmission. Packet ids come from the
 * constants in `BlockBellTransmission`.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace SoundOfConfession
{
    public class BlockBellRope : Block
    {
        /// <summary>
        /// Assigned only on the client, in `OnLoaded`.
        /// </summary>
        private WorldInteraction[] interactions;

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (world == null || blockSel == null)
            {
                failureCode = "requiresbelltransmission";
                return false;
            }

            // Placement gets the spot one step out of the clicked face; the clicked rope lies back.
            if (blockSel.DidOffset) blockSel = new BlockSelection { Position = blockSel.Position.AddCopy(blockSel.Face.Opposite), Face = blockSel.Face };
            // Null means the click was on neither a transmission's bottom face nor a rope with a
            // transmission above it.
            BlockPos transmissionPos = GetTransmissionForPlacement(world, blockSel);
            if (transmissionPos == null)
            {
                failureCode = "requiresbelltransmission";
                return false;
            }

            // No rope block is placed here. The request goes to the transmission block entity as
            // an extend-rope packet. The server reports no placement, so only the transmission
            // takes a rope from the hand.
            if (world.Side == EnumAppSide.Client)
            {
                (api as ICoreClientAPI)?.Network.SendBlockEntityPacket(transmissionPos, BlockBellTransmission.PacketExtendRope);
            }

            // True on the client and false on the server, so the server never places a rope block
            // through this path.
            return world.Side == EnumAppSide.Client;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null)
            {
                return false;
            }

            // Sneaking with a rope in hand is not taken as a pull, which leaves the click to the
            // held rope's placement.
            if (byPlayer.Entity.Controls.Sneak && IsHoldingBellRope(byPlayer))
            {
                return false;
            }

            BlockPos transmissionPos = FindTransmissionAbove(world, blockSel.Position);
            if (transmissionPos == null)
            {
                return false;
            }

            // Only the client sends the packet, but both sides return true so the interaction
            // continues into the step calls.
            if (world.Side == EnumAppSide.Client)
            {
                SendTransmissionPullPacket(transmissionPos, true);
            }

            return true;
        }

        /// <summary>
        /// Both cancel and stop send pull-stop, so the transmission is released however the hold
        /// ends.
        /// </summary>
        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            if (world != null && blockSel != null && world.Side == EnumAppSide.Client)
            {
                BlockPos transmissionPos = FindTransmissionAbove(world, blockSel.Position);
                if (transmissionPos != null)
                {
                    SendTransmissionPullPacket(transmissionPos, false);
                }
            }
            return true;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world == null || byPlayer == null || blockSel == null)
            {
                return false;
            }

            BlockPos transmissionPos = FindTransmissionAbove(world, blockSel.Position);
            if (transmissionPos == null)
            {
                return false;
            }

            if (world.Side == EnumAppSide.Client)
            {
                // The pull-start packet is sent again on every step for as long as the player
                // holds the button.
                SendTransmissionPullPacket(transmissionPos, true);
            }

            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world != null && blockSel != null && world.Side == EnumAppSide.Client)
            {
                BlockPos transmissionPos = FindTransmissionAbove(world, blockSel.Position);
                if (transmissionPos != null)
                {
                    SendTransmissionPullPacket(transmissionPos, false);
                }
            }
            base.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel);
        }

        private void SendTransmissionPullPacket(BlockPos transmissionPos, bool pulled)
        {
            (api as ICoreClientAPI)?.Network.SendBlockEntityPacket(transmissionPos, pulled
                ? BlockBellTransmission.PacketPullStart
                : BlockBellTransmission.PacketPullStop);
        }

        /// <summary>
        /// On the server only, every rope hanging below this one is broken as well.
        /// </summary>
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

            if (world.Side != EnumAppSide.Server)
            {
                return;
            }

            BreakRopesBelow(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            base.OnNeighbourBlockChange(world, pos, neibpos);

            if (world.Side != EnumAppSide.Server)
            {
                return;
            }

            // Only a change in the block directly above matters, since that is the only block a
            // rope hangs from.
            if (neibpos.X != pos.X || neibpos.Y != pos.Y + 1 || neibpos.Z != pos.Z)
            {
                return;
            }

            if (IsAttachedToValidBlock(world, pos))
            {
                return;
            }

            // Broken with no player, once the rope has lost its support.
            world.BlockAccessor.BreakBlock(pos, null);
        }

        /// <summary>
        /// A transmission counts only when its bottom face was clicked. A clicked rope leads to the
        /// transmission at the top of its chain.
        /// </summary>
        private BlockPos GetTransmissionForPlacement(IWorldAccessor world, BlockSelection blockSel)
        {
            Block selectedBlock = world.BlockAccessor.GetBlock(blockSel.Position);
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityBellTransmission)
            {
                if (blockSel.Face != BlockFacing.DOWN)
                {
                    return null;
                }
                return blockSel.Position.Copy();
            }

            if (selectedBlock is BlockBellRope)
            {
                return FindTransmissionAbove(world, blockSel.Position);
            }

            return null;
        }

        /// <summary>
        /// Walks straight down, breaking each rope in turn, and stops at the first block that is
        /// not a rope.
        /// </summary>
        private void BreakRopesBelow(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier)
        {
            BlockPos checkPos = pos.AddCopy(0, -1, 0);
            while (world.BlockAccessor.GetBlock(checkPos) is BlockBellRope)
            {
                BlockPos currentPos = checkPos.Copy();
                // The next position is worked out before the current rope is broken.
                checkPos = checkPos.AddCopy(0, -1, 0);
                world.BlockAccessor.BreakBlock(currentPos, byPlayer, dropQuantityMultiplier);
            }
        }

        private bool IsAttachedToValidBlock(IWorldAccessor world, BlockPos ropePos)
        {
            BlockPos abovePos = ropePos.AddCopy(0, 1, 0);
            if (world.BlockAccessor.GetBlock(abovePos) is BlockBellRope)
            {
                return true;
            }

            // A rope is supported by another rope above it or by any block holding a transmission
            // entity.
            return world.BlockAccessor.GetBlockEntity(abovePos) is BlockEntityBellTransmission;
        }

        private BlockPos FindTransmissionAbove(IWorldAccessor world, BlockPos ropePos)
        {
            // The default is 32. The loop checks up to `maxRopeLength + 1` positions above, so
            // with 32 a transmission sitting above up to 32 ropes is found, while a chain of 33 or
            // more ropes returns null.
            int maxRopeLength = Attributes?["maxRopeLength"].AsInt(32) ?? 32;
            BlockPos checkPos = ropePos.AddCopy(0, 1, 0);

            for (int i = 0; i <= maxRopeLength; i++)
            {
                if (world.BlockAccessor.GetBlock(checkPos) is BlockBellRope)
                {
                    checkPos = checkPos.AddCopy(0, 1, 0);
                    continue;
                }

                if (world.BlockAccessor.GetBlockEntity(checkPos) is BlockEntityBellTransmission)
                {
                    return checkPos.Copy();
                }

                // The first block that is neither a rope nor a transmission ends the search.
                return null;
            }

            return null;
        }

        /// <summary>
        /// True only when the active hotbar slot holds a bell rope block.
        /// </summary>
        private bool IsHoldingBellRope(IPlayer byPlayer)
        {
            ItemSlot slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack == null)
            {
                return false;
            }
            return slot.Itemstack.Collectible is BlockBellRope;
        }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            if (api.Side != EnumAppSide.Client)
            {
                return;
            }

            interactions = new WorldInteraction[] {
                new WorldInteraction {
                    ActionLangCode = "blockhelp-bellrope-pull",
                    MouseButton = EnumMouseButton.Right
                }
            };
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            return interactions.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
