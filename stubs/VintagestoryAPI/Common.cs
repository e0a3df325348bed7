// Stand-in for the game: the common API (blocks, block entities, stacks, players, worlds), with
// only the members the mod and the stand-in call. The base block behaviour is the game's, kept plain.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }
    public enum EnumHandling { PassThrough, PreventDefault }
    public enum EnumHandHandling { NotHandled, PreventDefault, PreventDefaultAction }
    public enum EnumHandInteract { BlockInteract }
    public enum EnumBlockAccessFlags { BuildOrBreak, Use }
    public enum EnumItemClass { Block, Item }
    public enum EnumGameMode { Survival, Creative }
    public enum EnumItemUseCancelReason { ReleasedMouse }
    public enum EnumDamageSource { Block, Suicide }
    public enum EnumDamageType { BluntAttack, Fire }

    /// <summary>A code in a domain, written "domain:path"; without a domain it is the game's.</summary>
    public class AssetLocation
    {
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath?.IndexOf(':') ?? -1;
            Domain = colon < 0 ? "game" : domainAndPath.Substring(0, colon);
            Path = domainAndPath?.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public static AssetLocation Create(string domainAndPath, string defaultDomain)
        {
            if (domainAndPath == null) return null;
            return domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);
        }

        public string FirstCodePart() => Path.Split('-')[0];
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator AssetLocation(string domainAndPath) => domainAndPath == null ? null : new AssetLocation(domainAndPath);
        public static implicit operator string(AssetLocation location) => location?.ToString();
    }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
    }

    public interface ICoreAPICommon
    {
        Dictionary<string, object> ObjectCache { get; }
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        ILogger Logger { get; }
        IEventAPI Event { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
    }

    public interface IEventAPI
    {
        void PushEvent(string eventName, IAttribute data = null);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface ILogger
    {
        void Warning(string format, params object[] args);
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location);
    }

    public interface IAsset
    {
        T ToObject<T>();
    }

    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        long ElapsedMilliseconds { get; }
        Random Rand { get; }
        List<CollectibleObject> Collectibles { get; }
        IPlayer[] AllPlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(AssetLocation code);
        BlockEntity GetBlockEntity(BlockPos position);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack = null);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void MarkBlockDirty(BlockPos pos);
        void MarkBlockEntityDirty(BlockPos pos);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        int ClientId { get; }
        EntityPlayer Entity { get; }
        BlockSelection CurrentBlockSelection { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }

    /// <summary>Something a player can interact with.</summary>
    public interface IInteractable { }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;
        public bool DidOffset;
        public Block Block;
    }

    public class EntitySelection { }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Block SourceBlock;
        public Vec3d SourcePos;
    }

    /// <summary>Variant groups by code; a missing group reads as null.</summary>
    public class RelaxedReadOnlyDictionary : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get => TryGetValue(key, out string value) ? value : null;
            set => base[key] = value;
        }
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1) { Collectible = collectible; StackSize = stacksize; }
        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = (ITreeAttribute)Attributes.Clone() };

        /// <summary>Points the stack at the collectible of the same code in the given world.</summary>
        public void ResolveBlockOrItem(IWorldAccessor world) => Collectible = (CollectibleObject)world.GetBlock(Collectible.Code) ?? world.GetItem(Collectible.Code);

        public override string ToString() => $"{StackSize}x {Collectible?.Code}";
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;

        /// <summary>
        /// An empty slot makes Clone throw NullReferenceException here, whereas the game's TakeOut
        /// returns null for an empty slot. This stub also signals no slot change.
        /// </summary>
        public ItemStack TakeOut(int quantity)
        {
            ItemStack taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>The stand-in copies the server's hotbar to the client after every action, so there is nothing to flag.</summary>
        public void MarkDirty() { }
    }

    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public JsonItemStack Clone() => new JsonItemStack { Type = Type, Code = new AssetLocation(Code.Domain, Code.Path) };
    }

    public class BlockDropItemStack
    {
        public ItemStack ResolvedItemstack;
    }

    public class CompositeShape
    {
        public AssetLocation Base;
    }

    public class Shape
    {
        public ShapeElement[] Elements;

        /// <summary>The stand-in's shapes carry no texture or animation references to resolve.</summary>
        public void ResolveReferences(ILogger errorLogger, string shapeNameForLogging) { }
    }

    public class ShapeElement
    {
        public double[] From, To;
        public ShapeElement[] Children;
        public AttachmentPoint[] AttachmentPoints;
    }

    public class AttachmentPoint
    {
        public string Code;
        public double PosX, PosY, PosZ;
    }

    public class CollectibleObject
    {
        /// <summary>Heat falls toward 20 °C by 63 % of the difference every this many seconds of game time.</summary>
        public const float CoolingSeconds = 30;

        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public RelaxedReadOnlyDictionary Variant = new RelaxedReadOnlyDictionary();
        protected internal ICoreAPI api;

        public string LastCodePart(int posFromRight = 0)
        {
            string[] parts = Code.Path.Split('-');
            return parts[parts.Length - 1 - posFromRight];
        }

        public virtual void OnLoaded(ICoreAPI api) { }

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }

        public float GetTemperature(IWorldAccessor world, ItemStack itemstack)
        {
            if (itemstack.Attributes["temperature"] == null) return 20;
            float seconds = (world.ElapsedMilliseconds - itemstack.Attributes.GetLong("temperatureLastUpdate")) / 1000f;
            return 20 + (itemstack.Attributes.GetFloat("temperature") - 20) * MathF.Exp(-seconds / CoolingSeconds);
        }

        public void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature)
        {
            itemstack.Attributes.SetFloat("temperature", temperature);
            itemstack.Attributes.SetLong("temperatureLastUpdate", world.ElapsedMilliseconds);
        }
    }

    public class Item : CollectibleObject { }

    /// <summary>
    /// A block type. Its base interaction, placement, drops and help ask the block's behaviors
    /// first, and a behavior that sets PreventDefault decides.
    /// </summary>
    public class Block : CollectibleObject
    {
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public CompositeShape Shape;
        /// <summary>6000 and more: another block may be placed in its stead.</summary>
        public int Replaceable;

        public int BlockId => Id;

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            foreach (BlockBehavior behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool result = behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling == EnumHandling.PreventDefault) return result;
            }
            return false;
        }

        /// <summary>
        /// Step, stop and cancel here ask no behaviors and just return fixed results. The game's
        /// Block offers each of them to its behaviors first, as OnBlockInteractStart does above.
        /// </summary>
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
        public virtual bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            List<WorldInteraction> interactions = new List<WorldInteraction>();
            foreach (BlockBehavior behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                interactions.AddRange(behavior.GetPlacedBlockInteractionHelp(world, selection, forPlayer, ref handling) ?? new WorldInteraction[0]);
                if (handling == EnumHandling.PreventDefault) break;
            }
            return interactions.ToArray();
        }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            foreach (BlockBehavior behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                bool result = behavior.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
                if (handling == EnumHandling.PreventDefault) return result;
            }
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            DoPlaceBlock(world, byPlayer, blockSel, itemstack);
            return true;
        }

        /// <summary>
        /// This stub checks only replaceability and claims. The game's check also refuses a spot
        /// where an entity's collision box is in the way.
        /// </summary>
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (!world.BlockAccessor.GetBlock(blockSel.Position).IsReplacableBy(this))
            {
                failureCode = "notreplaceable";
                return false;
            }
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
            {
                failureCode = "claimed";
                return false;
            }
            return true;
        }

        public virtual void DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            foreach (BlockBehavior behavior in BlockBehaviors)
            {
                EnumHandling handling = EnumHandling.PassThrough;
                ItemStack[] drops = behavior.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref handling);
                if (handling == EnumHandling.PreventDefault) return drops;
            }
            // Without a deciding behavior, this stub drops exactly one of the block itself and
            // ignores dropQuantityMultiplier. The game's Block builds its drops from the block's
            // configured drop list and scales them by the multiplier.
            return new[] { new ItemStack(this) };
        }

        public virtual BlockDropItemStack[] GetDropsForHandbook(ItemStack handbookStack, IPlayer forPlayer) => GetHandbookDropsFromBreakDrops(handbookStack, forPlayer);

        protected BlockDropItemStack[] GetHandbookDropsFromBreakDrops(ItemStack handbookStack, IPlayer forPlayer)
        {
            return GetDrops(api.World, new BlockPos(0, 0, 0), forPlayer).Select(stack => new BlockDropItemStack { ResolvedItemstack = stack }).ToArray();
        }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            foreach (ItemStack drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
            {
                world.SpawnItemEntity(drop, pos.ToVec3d().AddCopy(0.5, 0.5, 0.5));
            }
            world.BlockAccessor.SetBlock(0, pos);
            world.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact) { }
        public virtual bool IsReplacableBy(Block block) => Replaceable >= 6000;
        /// <summary>
        /// Any block but air accepts an attachment here, on any face. The game's Block decides by
        /// whether that face of the block is solid.
        /// </summary>
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace) => Id != 0;
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity(pos) as T;

        /// <summary>The code with one variant group set to another state.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            return new AssetLocation(Code.Domain, Code.FirstCodePart() + string.Concat(Variant.Select(pair => "-" + (pair.Key == type ? value : pair.Value))));
        }

        /// <summary>The horizontal side of the block that faces the player.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            double dx = byPlayer.Entity.Pos.X - (blockSel.Position.X + 0.5), dz = byPlayer.Entity.Pos.Z - (blockSel.Position.Z + 0.5);
            if (Math.Abs(dx) > Math.Abs(dz)) return new[] { dx > 0 ? BlockFacing.EAST : BlockFacing.WEST };
            return new[] { dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH };
        }
    }

    public class BlockBehavior
    {
        public Block block;
        public BlockBehavior(Block block) { this.block = block; }
        public virtual void Initialize(JsonObject properties) { }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer, ref EnumHandling handling) => null;
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling) => null;
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        readonly List<long> tickListeners = new List<long>();

        public virtual void Initialize(ICoreAPI api) { Api = api; }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval);
            tickListeners.Add(id);
            return id;
        }

        /// <summary>On the server: sends this block entity's tree to the client, and redraws it there if asked.</summary>
        public void MarkDirty(bool redrawOnClient = false)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void OnBlockRemoved() => UnregisterTickListeners();
        public virtual void OnBlockUnloaded() => UnregisterTickListeners();

        void UnregisterTickListeners()
        {
            foreach (long id in tickListeners) Api.Event.UnregisterGameTickListener(id);
            tickListeners.Clear();
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public IWorldAccessor World;
        public Vec3d Pos;
        /// <summary>
        /// Health is a plain field starting at 20 in this stub. In the game an entity's health is
        /// kept by its health behavior, not on Entity.
        /// </summary>
        public float Health = 20;

        /// <summary>
        /// This stub always takes the damage and returns true, letting health go below zero. The
        /// game's Entity can refuse damage, for instance once the entity is dead.
        /// </summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            Health -= damage;
            ((StandIn.GameSide)World).Log("damage", $"{Code} #{EntityId} {damage} {damageSource.Type}, health {Health}");
            return true;
        }
    }

    public class EntityItem : Entity { }

    public class EntityControls
    {
        public bool Sneak, ShiftKey, CtrlKey;
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls;
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public Vec3d CameraPos => Pos;
    }
}
