/*
 * Handles the bell transmission block. Its only action is on the client: a sneaking player holding
 * a bell rope who right-clicks the bottom face sends the extend-rope packet to the transmission's
 * block entity. The packet ids here are shared with `BlockBellRope`, which sends the pull and
 * extend packets to this same entity. Any right-click with a selected block is reported as
 * handled. The hint advertises the extend action with a `confession:bellrope` stack.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace SoundOfConfession
{
    public class BlockBellTransmission : Block
    {
        /// <summary>
        /// Packet ids must match what the transmission block entity handles.
        /// </summary>
        public const int PacketPullStart = 1000;
        public const int PacketPullStop = 1001;
        public const int PacketExtendRope = 1002;

        private WorldInteraction[] interactions;

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // If the extend request is sent, the click is consumed right away.
            if (TrySendExtendRopePacket(world, byPlayer, blockSel))
            {
                return true;
            }

            if (blockSel == null)
            {
                return false;
            }

            // Any other click on the block is also reported as handled, with no further action
            // taken here.
            return true;
        }

        private bool TrySendExtendRopePacket(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // The server never sends the packet; it only receives it through the block entity.
            if (world.Side != EnumAppSide.Client)
            {
                return false;
            }

            if (byPlayer == null || blockSel == null)
            {
                return false;
            }

            if (!byPlayer.Entity.Controls.Sneak)
            {
                return false;
            }

            // Only the bottom face counts, matching the check in
            // `BlockBellRope.GetTransmissionForPlacement`.
            if (blockSel.Face != BlockFacing.DOWN)
            {
                return false;
            }

            if (!IsHoldingBellRope(byPlayer))
            {
                return false;
            }

            (api as ICoreClientAPI)?.Network.SendBlockEntityPacket(blockSel.Position, PacketExtendRope);
            return true;
        }

        /// <summary>
        /// Same test as the rope block: the active hotbar slot must hold a bell rope block.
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

            Block bellRopeBlock = api.World.GetBlock(new AssetLocation("confession", "bellrope"));
            List<ItemStack> stacks = new List<ItemStack>();
            // If the bell rope block is missing or has id 0, the hint shows no example stack.
            if (bellRopeBlock != null && bellRopeBlock.Id != 0)
            {
                stacks.Add(new ItemStack(bellRopeBlock, 1));
            }

            interactions = new WorldInteraction[] {
                new WorldInteraction {
                    ActionLangCode = "blockhelp-bellrope-extend",
                    HotKeyCode = "shift",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = stacks.ToArray()
                }
            };
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            return interactions.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
