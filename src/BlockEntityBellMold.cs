using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    /// <summary>
    /// Holds the molten metal poured into a bell mold until it has cooled into a bell. One metal
    /// fills it, up to the block attribute "requiredUnits".
    /// </summary>
    public class BlockEntityBellMold : BlockEntity, ILiquidMetalSink
    {
        /// <summary>
        /// Below this temperature the casting is hard and the mold no longer burns.
        /// </summary>
        public const float HardenedTemperature = 300;

        public ItemStack metalContent;
        private int fillLevel;

        private int RequiredUnits => Block.Attributes?["requiredUnits"].AsInt(100) ?? 100;

        public bool IsFull => fillLevel >= RequiredUnits;

        public float Temperature => metalContent == null ? 20 : metalContent.Collectible.GetTemperature(Api.World, metalContent);

        public bool IsHardened => Temperature < HardenedTemperature;

        public bool CanReceive(ItemStack key)
        {
            // A second metal is refused, and so is a metal that no bell is made of.
            if (IsFull || key == null) return false;
            if (metalContent != null && !metalContent.Collectible.Code.Equals(key.Collectible.Code)) return false;
            return CastingFor(key) != null;
        }

        public void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temperature)
        {
            int amount = Math.Min(transferedAmount, RequiredUnits - fillLevel);
            if (amount <= 0 || !CanReceive(key)) return;

            if (metalContent == null)
            {
                metalContent = key.Clone();
                metalContent.StackSize = 1;
            }
            metalContent.Collectible.SetTemperature(Api.World, metalContent, temperature);
            fillLevel += amount;
            transferedAmount -= amount;
            MarkDirty(true);
        }

        /// <summary>
        /// Takes out a cooled casting, or picks up the empty mold with a free hand. Items only
        /// change hands on the server; both sides report the click as handled.
        /// </summary>
        public bool OnPlayerInteract(IPlayer byPlayer, BlockFacing onFace, Vec3d hitPosition)
        {
            // Sneaking is left to the crucible, which pours on shift+right-click.
            if (byPlayer.Entity.Controls.Sneak) return false;

            if (IsFull && IsHardened)
            {
                if (Api.Side == EnumAppSide.Server)
                {
                    foreach (ItemStack stack in GetReadyMoldedStacks()) GiveOrDrop(byPlayer, stack);
                    metalContent = null;
                    fillLevel = 0;
                    MarkDirty(true);
                }
                return true;
            }

            if (metalContent == null && byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack == null)
            {
                if (Api.Side == EnumAppSide.Server)
                {
                    GiveOrDrop(byPlayer, new ItemStack(Block));
                    Api.World.BlockAccessor.SetBlock(0, Pos);
                }
                return true;
            }
            return false;
        }

        public ItemStack[] GetReadyMoldedStacks()
        {
            if (!IsFull || !IsHardened) return null;
            return new ItemStack[] { new ItemStack(CastingFor(metalContent)) };
        }

        /// <summary>
        /// The block attribute "drop" names the casting, with {metal} the metal's last code part
        /// and {tooltype} the mold's, e.g. "confession:bell-{metal}-{tooltype}-north".
        /// </summary>
        private CollectibleObject CastingFor(ItemStack metal)
        {
            JsonItemStack drop = Block.Attributes?["drop"].AsObject<JsonItemStack>();
            if (drop == null) return null;

            AssetLocation code = new AssetLocation(drop.Code.ToString().Replace("{metal}", metal.Collectible.LastCodePart()).Replace("{tooltype}", Block.LastCodePart()));
            if (drop.Type == EnumItemClass.Block)
            {
                return Api.World.GetBlock(code);
            }
            return Api.World.GetItem(code);
        }

        private void GiveOrDrop(IPlayer byPlayer, ItemStack stack)
        {
            if (!byPlayer.InventoryManager.TryGiveItemstack(stack, true))
            {
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d().AddCopy(0.5, 0.2, 0.5));
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("fillLevel", fillLevel);
            tree["metalContent"] = new ItemstackAttribute(metalContent);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            fillLevel = tree.GetInt("fillLevel");
            metalContent = (tree["metalContent"] as ItemstackAttribute)?.value;
            metalContent?.ResolveBlockOrItem(worldForResolving);
        }
    }
}
