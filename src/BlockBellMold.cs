/*
 * Handles the bell mold block on both sides of the game. On the client, `OnLoaded` resolves the
 * mold's `drop` template once per metal variant, writes a handbook `createdBy` note into each
 * resulting block or item, and builds a cached set of interaction hints. Right-clicks, drops and
 * hint visibility are all passed to the `BlockEntityBellMold` at the relevant position, which owns
 * the molten metal state. Placing the mold requires sneaking and ground that accepts attachment.
 * Entities touching a mold whose entity is hotter than the hardened temperature sometimes take
 * fire damage.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using JToken = Newtonsoft.Json.Linq.JToken;
using JsonObject = Vintagestory.API.Datastructures.JsonObject;

namespace SoundOfConfession
{
    public class BlockBellMold : Block
    {
        /// <summary>
        /// Hint array used by `GetPlacedBlockInteractionHelp`. It is assigned only on the client,
        /// in `OnLoaded`.
        /// </summary>
        private WorldInteraction[] interactions;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // The server does nothing beyond the base load, so both the handbook notes and the
            // hints exist only on the client.
            if (api.Side != EnumAppSide.Client) return;

            // Fallback note, used when the block attributes have no `createdByText`.
            string createdByText = "metalmolding";

            if (this.Attributes?["createdByText"].Exists == true)
            {
                createdByText = this.Attributes["createdByText"].AsString();
            }

            if (this.Attributes?["drop"].Exists == true)
            {
                // The drop code may contain `{tooltype}` and `{metal}` placeholders, which the
                // loop below fills in once for each metal variant.
                JsonItemStack drop = Attributes["drop"].AsObject<JsonItemStack>();

                if (drop != null)
                {
                    // Each variant path becomes the `{metal}` value. For example, a drop path
                    // `bell-{metal}` with a variant path `copper` resolves to `bell-copper`.
                    MetalProperty metals = api.Assets.TryGet("worldproperties/block/metal.json").ToObject<MetalProperty>();

                    for (int i = 0; i < metals.Variants.Length; i++)
                    {
                        string metal = metals.Variants[i].Code.Path;
                        // `{tooltype}` is the last dash-separated part of this mold block's own
                        // code.
                        string toolType = this.LastCodePart();
                        // Each pass works on a clone, so the shared template keeps its
                        // placeholders for the next metal. Replacing in place would leave later
                        // passes with nothing to substitute.
                        JsonItemStack resolvedDrop = drop.Clone();
                        resolvedDrop.Code.Path = resolvedDrop.Code.Path.Replace("{tooltype}", toolType).Replace("{metal}", metal);

                        CollectibleObject resolvedCollObj;
                        // The drop's declared type decides whether the resolved code is looked up
                        // as a block or as an item.
                        if (resolvedDrop.Type == EnumItemClass.Block)
                        {
                            resolvedCollObj = api.World.GetBlock(resolvedDrop.Code);
                        }
                        else
                        {
                            resolvedCollObj = api.World.GetItem(resolvedDrop.Code);
                        }

                        // A code that resolves to nothing, such as a metal with no matching item,
                        // is skipped without any error.
                        if (resolvedCollObj != null)
                        {
                            // The "handbook" object must exist before "createdBy" is written into
                            // it. Without this, the indexer below would have no token to write
                            // to.
                            if (resolvedCollObj.Attributes?["handbook"].Exists != true)
                            {
                                // A collectible with no attributes at all gets a new attribute
                                // object holding an empty handbook. One that already has
                                // attributes only gets the `handbook` key added to its token.
                                if (resolvedCollObj.Attributes == null)
                                {
                                    resolvedCollObj.Attributes = new JsonObject(JToken.Parse("{ handbook: { } }"));
                                }
                                else
                                {
                                    resolvedCollObj.Attributes.Token["handbook"] = JToken.Parse("{ }");
                                }
                            }

                            // This overwrites any `createdBy` value already present, so if several
                            // loads resolve to the same collectible, the last write stays.
                            resolvedCollObj.Attributes["handbook"].Token["createdBy"] = JToken.FromObject(createdByText);
                        }
                    }
                }
            }

            // The cache key is fixed, so the first mold to load builds the array and every bell
            // mold block shares it afterwards.
            interactions = ObjectCacheUtil.GetOrCreate(api, "bellmoldBlockInteractions", () =>
            {
                List<ItemStack> canHoldStacklist = new List<ItemStack>();

                // Every loaded collectible that is a `BlockSmeltedContainer` appears as an example
                // stack in the pour hint.
                foreach (var collobj in api.World.Collectibles)
                {
                    if (collobj is BlockSmeltedContainer)
                    {
                        canHoldStacklist.Add(new ItemStack(collobj, 1));
                    }
                }

                return new WorldInteraction[]
                {
                    new WorldInteraction()
                    {
                        ActionLangCode = "confession:blockhelp-bellmold-pour",
                        HotKeyCode = "shift",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = canHoldStacklist.ToArray(),
                        GetMatchingStacks = (wi, bs, es) =>
                        {
                            // Returning null hides the pour hint when there is no mold entity at
                            // the position or the mold is already full.
                            BlockEntityBellMold be = api.World.BlockAccessor.GetBlockEntity(bs.Position) as BlockEntityBellMold;
                            if (be == null || be.IsFull) return null;
                            return wi.Itemstacks;
                        }
                    },
                    new WorldInteraction()
                    {
                        ActionLangCode = "confession:blockhelp-bellmold-takeworkitem",
                        HotKeyCode = null,
                        MouseButton = EnumMouseButton.Right,
                        ShouldApply = (wi, bs, es) =>
                        {
                            BlockEntityBellMold be = api.World.BlockAccessor.GetBlockEntity(bs.Position) as BlockEntityBellMold;
                            // The take-out hint shows only once the mold is both full and
                            // hardened.
                            return be != null && be.IsFull && be.IsHardened;
                        }
                    },
                    new WorldInteraction()
                    {
                        ActionLangCode = "confession:blockhelp-bellmold-pickup",
                        HotKeyCode = null,
                        RequireFreeHand = true,
                        MouseButton = EnumMouseButton.Right,
                        ShouldApply = (wi, bs, es) =>
                        {
                            BlockEntityBellMold be = api.World.BlockAccessor.GetBlockEntity(bs.Position) as BlockEntityBellMold;
                            // The pickup hint shows only while the mold holds no metal.
                            return be != null && be.metalContent == null;
                        }
                    }
                };
            });
        }

        public override void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact)
        {
            // Each collision call has a 5% chance to go on to the temperature check.
            if (world.Rand.NextDouble() < 0.05)
            {
                BlockEntityBellMold be = GetBlockEntity<BlockEntityBellMold>(pos);
                // If there is no mold entity, `be?.Temperature` is null and the comparison is
                // false, so nothing is damaged.
                if (be?.Temperature > BlockEntityBellMold.HardenedTemperature)
                {
                    entity.ReceiveDamage(new DamageSource() {
                        Source = EnumDamageSource.Block,
                        SourceBlock = this,
                        Type = EnumDamageType.Fire,
                        SourcePos = pos.ToVec3d()
                    }, 0.5f);
                }
            }
            base.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);
        }

        /// <summary>
        /// Runs when the mold is held as an item and used on a block. A null selection falls
        /// through to the default behaviour.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            if (blockSel == null)
            {
                base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
                return;
            }

            // The block entity is read at the selected position moved one step toward the opposite
            // of the clicked face.
            BlockEntity be = byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position.AddCopy(blockSel.Face.Opposite));

            IPlayer player = null;
            if (byEntity is EntityPlayer entityPlayer)
            {
                player = byEntity.World.PlayerByUid(entityPlayer.PlayerUID);
            }

            // Non-player entities, or players that cannot be found by UID, leave `handHandling`
            // unchanged.
            if (player != null)
            {
                if (be is BlockEntityBellMold mold)
                {
                    // The default hand action is blocked only when the mold entity reports that it
                    // handled the click.
                    if (mold.OnPlayerInteract(player, blockSel.Face, blockSel.HitPosition))
                    {
                        handHandling = EnumHandHandling.PreventDefaultAction;
                    }
                }
            }
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (blockSel == null)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            // Right-clicking a placed mold hands the click to its entity, whose result decides
            // whether the interaction is consumed.
            BlockEntityBellMold be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBellMold;
            if (be != null)
            {
                return be.OnPlayerInteract(byPlayer, blockSel.Face, blockSel.HitPosition);
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Placement without sneaking always fails with `onlywhensneaking`, before any other
            // check runs.
            if (byPlayer.Entity.Controls.ShiftKey == false)
            {
                failureCode = "onlywhensneaking";
                return false;
            }
            if (CanPlaceBlock(world, byPlayer, blockSel, ref failureCode))
            {
                // The block below must accept an attachment on its upward face at that position.
                bool ok = world.BlockAccessor.GetBlock(blockSel.Position.DownCopy(1)).CanAttachBlockAt(world.BlockAccessor, this, blockSel.Position.DownCopy(1), BlockFacing.UP);
                if (ok)
                {
                    DoPlaceBlock(world, byPlayer, blockSel, itemstack);
                    return true;
                }
                // When `CanPlaceBlock` fails, the failure code it set is kept and this one is not
                // applied.
                failureCode = "requiresolidground";
            }
            return false;
        }

        public override BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer)
        {
            return GetHandbookDropsFromBreakDrops(handbookStack, forPlayer);
        }

        /// <summary>
        /// Drops are the mold itself plus whatever `GetReadyMoldedStacks` returns. A null result
        /// adds nothing.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            List<ItemStack> stacks = new List<ItemStack>();

            stacks.Add(new ItemStack(this));

            BlockEntityBellMold entity = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityBellMold;

            if (entity != null)
            {
                var drop = entity.GetReadyMoldedStacks();
                if (drop != null) stacks.AddRange(drop);
            }

            return stacks.ToArray();
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // The mold-specific hints come first, followed by the base block's hints.
            return interactions.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
        }
    }
}
