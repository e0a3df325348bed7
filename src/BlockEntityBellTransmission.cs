/*
 * Tracks, on the server, which players are pulling a bell transmission, and keeps the block active
 * while any pull is fresh. Clients send pull-start, pull-stop and extend-rope packets. SetPulled
 * and RefreshPulled stamp entries with the world time, and a 250 ms tick drops entries older than
 * 750 ms, so a pull that is not refreshed times out. Each change of active state is passed to
 * bells on the four horizontal sides as an external ringing source, and is saved to the tree for
 * clients, which draw the rope with a renderer.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    public class BlockEntityBellTransmission : BlockEntity
    {
        /// <summary>
        /// Packet ids that clients send to this entity; handled in OnReceivedClientPacket.
        /// </summary>
        public const int PacketPullStart = 1000;
        public const int PacketPullStop = 1001;
        public const int PacketExtendRope = 1002;
        /// <summary>
        /// With the 250 ms tick, an entry is dropped between about 750 and 1000 ms after its last
        /// refresh.
        /// </summary>
        private const int PullerTimeoutMs = 750;

        private static readonly BlockFacing[] HorizontalFacings = { BlockFacing.NORTH, BlockFacing.EAST, BlockFacing.SOUTH, BlockFacing.WEST };
        /// <summary>
        /// Maps a puller key to the ElapsedMilliseconds of its last pull; filled only on the
        /// server.
        /// </summary>
        private readonly Dictionary<string, long> activePullers = new Dictionary<string, long>();
        private BellRopeRenderer ropeRenderer;
        /// <summary>
        /// On the server this is derived from activePullers; on the client it is read from the
        /// tree.
        /// </summary>
        private bool active;

        public bool Active => active;

        /// <summary>
        /// The position makes the id distinct per transmission, and the same string both starts and
        /// stops this source on a bell.
        /// </summary>
        private string BellSourceId => "belltransmission:" + Pos.X + "/" + Pos.Y + "/" + Pos.Z;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server)
            {
                RegisterGameTickListener(OnServerTick, 250);
            }
            if (api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                ropeRenderer = new BellRopeRenderer(capi, this);
                // The client-only renderer is disposed again in OnBlockRemoved and
                // OnBlockUnloaded.
                capi.Event.RegisterRenderer(ropeRenderer, EnumRenderStage.Opaque, "bellroperenderer");
            }
        }

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            base.OnReceivedClientPacket(fromPlayer, packetid, data);
            if (Api?.Side != EnumAppSide.Server) return;
            if (fromPlayer == null) return;

            if (packetid == PacketPullStart)
            {
                // Starting a pull needs use access, but stopping does not, so a player can always
                // release.
                if (!Api.World.Claims.TryAccess(fromPlayer, Pos, EnumBlockAccessFlags.Use)) return;
                SetPulled(fromPlayer, Pos, true);
            }
            else if (packetid == PacketPullStop)
            {
                SetPulled(fromPlayer, Pos, false);
            }
            else if (packetid == PacketExtendRope)
            {
                TryExtendRope(fromPlayer);
            }
        }

        /// <summary>
        /// Setting an entry overwrites its timestamp, which is how a pull is refreshed; removing an
        /// absent key does nothing. Bells are notified only if the active state flips.
        /// </summary>
        public void SetPulled(IPlayer player, BlockPos sourcePos, bool pulled)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            if (player == null) return;

            string key = BuildPullerKey(player, sourcePos);
            if (pulled)
            {
                activePullers[key] = Api.World.ElapsedMilliseconds;
            }
            else
            {
                activePullers.Remove(key);
            }
            UpdateActiveState();
        }

        /// <summary>
        /// Callers must refresh more often than every 750 ms to keep the pull from expiring.
        /// </summary>
        public void RefreshPulled(IPlayer player, BlockPos sourcePos)
        {
            SetPulled(player, sourcePos, true);
        }

        private string BuildPullerKey(IPlayer player, BlockPos sourcePos)
        {
            // Without a source the key is the bare UID; otherwise it is, for example,
            // "uid@10/64/-3", so one player pulling from two sources counts twice.
            if (sourcePos == null) return player.PlayerUID;
            return player.PlayerUID + "@" + sourcePos.X + "/" + sourcePos.Y + "/" + sourcePos.Z;
        }

        private void OnServerTick(float dt)
        {
            if (activePullers.Count == 0) return;
            long now = Api.World.ElapsedMilliseconds;
            // Keys are collected first, because removing entries while enumerating the dictionary
            // would throw.
            List<string> stale = null;
            foreach (var kvp in activePullers)
            {
                if (now - kvp.Value > PullerTimeoutMs)
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(kvp.Key);
                }
            }
            if (stale != null)
            {
                foreach (string key in stale)
                {
                    activePullers.Remove(key);
                }
                UpdateActiveState();
            }
        }

        private void UpdateActiveState()
        {
            // Repeated refreshes leave the state unchanged and return here, so neighbours and
            // clients are only updated on an actual flip.
            bool newActive = activePullers.Count > 0;
            if (newActive == active) return;
            active = newActive;
            PropagateToAdjacentBells(active);
            // MarkDirty(true) sends the saved "active" flag to clients.
            MarkDirty(true);
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        private void PropagateToAdjacentBells(bool activeState)
        {
            foreach (BlockFacing facing in HorizontalFacings)
            {
                // Only the four horizontal neighbours are checked; blocks above and below are
                // ignored.
                BlockPos neighborPos = Pos.AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
                if (Api.World.BlockAccessor.GetBlockEntity(neighborPos) is BlockEntityBell bell)
                {
                    bell.SetExternalRinging(BellSourceId, activeState);
                }
            }
        }

        private bool TryExtendRope(IPlayer byPlayer)
        {
            if (Api?.Side != EnumAppSide.Server) return false;
            if (byPlayer == null) return false;

            Block ropeBlock = GetHeldRopeBlock(byPlayer);
            if (ropeBlock == null) return false;

            // The limit is read from the held rope block's attributes and defaults to 32.
            int maxRopeLength = ropeBlock.Attributes?["maxRopeLength"].AsInt(32) ?? 32;
            BlockPos candidate = Pos.AddCopy(0, -1, 0);
            int drop = 0;
            // The walk starts below the block. With a limit of 32, 31 existing ropes let the 32nd
            // be placed at Y−32, while a 32nd existing rope stops the walk with false.
            while (Api.World.BlockAccessor.GetBlock(candidate) is BlockBellRope)
            {
                drop++;
                if (drop >= maxRopeLength) return false;
                candidate = candidate.AddCopy(0, -1, 0);
            }

            // The first non-rope block must be replaceable by rope, and the player needs build
            // access there.
            if (!Api.World.BlockAccessor.GetBlock(candidate).IsReplacableBy(ropeBlock)) return false;
            if (!Api.World.Claims.TryAccess(byPlayer, candidate, EnumBlockAccessFlags.BuildOrBreak)) return false;

            Api.World.BlockAccessor.SetBlock(ropeBlock.BlockId, candidate);
            Api.World.BlockAccessor.MarkBlockDirty(candidate);
            ConsumeOneHeldRope(byPlayer);
            return true;
        }

        private Block GetHeldRopeBlock(IPlayer byPlayer)
        {
            ItemSlot slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack == null) return null;

            Block heldBlock = slot.Itemstack.Collectible as Block;
            // Only block collectibles of type BlockBellRope count; anything else held returns
            // null.
            if (heldBlock is BlockBellRope) return heldBlock;
            return null;
        }

        private void ConsumeOneHeldRope(IPlayer byPlayer)
        {
            // In creative mode the rope is placed without using up the item.
            if (byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative) return;
            ItemSlot slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack == null) return;
            slot.TakeOut(1);
            slot.MarkDirty();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // The pullers are not saved, so only the client takes the active state from the tree.
            if (worldForResolving.Side == EnumAppSide.Client) active = tree.GetBool("active");
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("active", active);
        }

        public override void OnBlockRemoved()
        {
            if (Api?.Side == EnumAppSide.Server)
            {
                // On removal, bells next to this block stop counting it as a ringing source so
                // they do not keep ringing.
                PropagateToAdjacentBells(false);
            }
            ropeRenderer?.Dispose();
            ropeRenderer = null;
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            if (Api?.Side == EnumAppSide.Server)
            {
                // Unloading also releases the neighbouring bells, because the pullers are not
                // saved and the source cannot be restored later.
                PropagateToAdjacentBells(false);
            }
            ropeRenderer?.Dispose();
            ropeRenderer = null;
            base.OnBlockUnloaded();
        }
    }
}
