/*
 * Turns holding right-click on a bell block into ringing. Starting the interaction marks the
 * player as ringing on the bell's block entity, stopping or cancelling it clears the mark, and
 * each step returns true so the hold continues in between.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    public class BlockBell : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Without use access to the claim, returning false ends the interaction before any
            // ringing state is set.
            if (blockSel != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
            {
                return false;
            }

            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBell;
            // A bell block without a BlockEntityBell gets the base interaction behaviour instead.
            if (be == null)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            // Returning true starts a held interaction, so a later Stop or Cancel clears this
            // player's ringing mark.
            be.SetPlayerRinging(byPlayer, true);
            return true;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Returning true on every step keeps the interaction alive for as long as the button
            // is held.
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBell;
            be?.SetPlayerRinging(byPlayer, false);
        }

        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBell;
            // Ringing is cleared before the cancel is allowed, so an interrupted hold does not
            // leave the player ringing.
            be?.SetPlayerRinging(byPlayer, false);
            return true;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The ring hint is listed first, followed by any hints from the base block.
            return ArrayExtensions.Append(new WorldInteraction[]
            {
                new WorldInteraction
                {
                    ActionLangCode = "confession:blockhelp-bell-ring",
                    MouseButton = EnumMouseButton.Right
                }
            }, base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
