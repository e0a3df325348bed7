// Stand-in for the game: the host that runs a mod. It holds a server side and a client side,
// loads the mod and the block and item types of the assets, joins players, carries out what they
// do as the game does, and runs the game clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public class LogEntry
    {
        public string Side, Kind, Text;
        /// <summary>For a draw: the model matrix it was drawn with.</summary>
        public float[] Matrix;
        public override string ToString() => $"{Side} {Kind} {Text}";
    }

    /// <summary>The meshes one block added when it was last tesselated.</summary>
    public class BlockMeshes : List<MeshData>, ITerrainMeshPool
    {
        public void AddMeshData(MeshData data) => Add(data);
    }

    public class GameHost
    {
        /// <summary>The game clock advances in steps of this many milliseconds.</summary>
        public const int StepMs = 50;
        public readonly ClientSide Client;
        public readonly ServerSide Server;
        public readonly List<LogEntry> Log = new List<LogEntry>();
        public readonly List<string> AssetRoots = new List<string>();
        public readonly List<(string Owner, BlockPos Min, BlockPos Max)> Claims = new List<(string, BlockPos, BlockPos)>();
        public readonly Dictionary<BlockPos, BlockMeshes> MeshPool = new Dictionary<BlockPos, BlockMeshes>();
        public long ElapsedMilliseconds;
        internal readonly HashSet<BlockPos> DirtyEntities = new HashSet<BlockPos>(), DirtyClientBlocks = new HashSet<BlockPos>();
        readonly Dictionary<string, long> heldSince = new Dictionary<string, long>();

        public GameHost(string gameAssets)
        {
            AssetRoots.Add(gameAssets);
            Client = new ClientSide(this);
            Server = new ServerSide(this);
            foreach (GameSide side in Sides) side.RegisterBlockClass("BlockSmeltedContainer", typeof(BlockSmeltedContainer));
        }

        /// <summary>The client first: it acts, and the server follows what it sends.</summary>
        public GameSide[] Sides => new GameSide[] { Client, Server };

        public static bool WildcardMatch(string pattern, string text) => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");

        /// <summary>Adds the mod's assets and calls Start of each of its mod systems on both sides.</summary>
        public void LoadMod(string modFolder, Assembly assembly)
        {
            JObject info = JObject.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
            Server.Log("mod", $"{info["modid"]} {info["version"]} ({assembly.GetName().Name})");
            AssetRoots.Add(Path.Combine(modFolder, "assets"));
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                foreach (GameSide side in Sides) ((ModSystem)Activator.CreateInstance(type)).Start(side);
        }

        /// <summary>Loads the translations, builds the block and item types on both sides, then calls each block's OnLoaded.</summary>
        public void LoadAssets()
        {
            foreach (string domain in AssetRoots.SelectMany(Directory.GetDirectories))
            {
                string lang = Path.Combine(domain, "lang", "en.json");
                if (File.Exists(lang)) Lang.Load(Path.GetFileName(domain), lang);
            }
            foreach (GameSide side in Sides) side.LoadTypes();
            foreach (GameSide side in Sides) foreach (Block block in side.Blocks) block.OnLoaded(side);
        }

        /// <summary>Joins a player to both sides; returns the server's player, which every call here takes.</summary>
        public Player Join(string uid)
        {
            EntityControls controls = new EntityControls();
            Vec3d pos = new Vec3d(0, 0, 0);
            int clientId = Server.Players.Count + 1;
            foreach (GameSide side in Sides) side.Players.Add(new Player(side, uid, clientId, controls, pos));
            Client.ActingPlayer ??= Client.Players[0];
            return Server.Players.Last();
        }

        Player On(GameSide side, IPlayer player) => (Player)side.PlayerByUid(player.PlayerUID);

        public void SetBlock(string code, BlockPos pos) => Server.SetBlock((Server.GetBlock(code) ?? throw new ArgumentException("no block " + code)).Id, pos);

        /// <summary>Puts the items in the player's active hotbar slot.</summary>
        public void Give(Player player, string code, int quantity = 1)
        {
            CollectibleObject collectible = (CollectibleObject)Server.GetBlock(code) ?? Server.GetItem(code) ?? throw new ArgumentException("no block or item " + code);
            player.ActiveHotbarSlot.Itemstack = new ItemStack(collectible, quantity);
            SyncToClient();
        }

        public void SelectSlot(Player player, int slot)
        {
            foreach (GameSide side in Sides) On(side, player).ActiveSlot = slot;
        }

        public void SetGameMode(Player player, EnumGameMode mode)
        {
            foreach (GameSide side in Sides) On(side, player).CurrentGameMode = mode;
        }

        /// <summary>Shift is sneak too, as the game's default keys have it.</summary>
        public void SetKeys(Player player, bool shift, bool ctrl)
        {
            player.Entity.Controls.Sneak = player.Entity.Controls.ShiftKey = shift;
            player.Entity.Controls.CtrlKey = ctrl;
        }

        public void MoveTo(Player player, double x, double y, double z)
        {
            player.Entity.Pos.X = x;
            player.Entity.Pos.Y = y;
            player.Entity.Pos.Z = z;
        }

        public void AddClaim(Player owner, BlockPos min, BlockPos max) => Claims.Add((owner.PlayerUID, min, max));

        public Entity Spawn(string code, Vec3d pos)
        {
            Entity entity = Server.AddEntity(new Entity { Code = new AssetLocation(code), Pos = pos });
            Server.Log("spawn", $"{entity.Code} #{entity.EntityId} at {pos}");
            return entity;
        }

        /// <summary>Fills the crucible in the player's hand with molten metal (game:ingot-{metal}).</summary>
        public void FillCrucible(Player player, string metal, int units, float temperature)
        {
            ItemStack crucible = player.ActiveHotbarSlot.Itemstack;
            if (!(crucible?.Collectible is BlockSmeltedContainer)) throw new InvalidOperationException("no crucible in hand");
            Item ingot = Server.GetItem("game:ingot-" + metal) ?? throw new ArgumentException("no metal " + metal);
            BlockSmeltedContainer.SetContents(Server, crucible, new ItemStack(ingot), units, temperature);
            SyncToClient();
        }

        BlockSelection Select(GameSide side, Player player, BlockPos pos, BlockFacing face, int box, Vec3d hit)
        {
            return player.CurrentBlockSelection = new BlockSelection { Position = pos.Copy(), Face = face, SelectionBoxIndex = box, HitPosition = hit ?? new Vec3d(0.5, 0.5, 0.5), Block = side.GetBlock(pos) };
        }

        /// <summary>
        /// Presses right-click on a face and selection box of a block: the block's interaction,
        /// else the held item's, else placement of the held block. Held until Release.
        /// </summary>
        public void Press(Player player, BlockPos pos, BlockFacing face, int box = 0, Vec3d hit = null)
        {
            Release(player);
            Client.ActingPlayer = On(Client, player);
            foreach (GameSide side in Sides) Select(side, On(side, player), pos, face, box, hit);
            if (OnBothSides(player, (side, p) => side.GetBlock(pos).OnBlockInteractStart(side, p, p.CurrentBlockSelection)))
            {
                heldSince[player.PlayerUID] = ElapsedMilliseconds;
            }
            else if (!OnBothSides(player, HeldInteract))
            {
                OnBothSides(player, Place);
            }
            SyncToClient();
        }

        public void Click(Player player, BlockPos pos, BlockFacing face, int box = 0)
        {
            Press(player, pos, face, box);
            Release(player);
        }

        public void Release(Player player)
        {
            if (!heldSince.Remove(player.PlayerUID, out long since)) return;
            foreach (GameSide side in Sides)
            {
                Player p = On(side, player);
                side.GetBlock(p.CurrentBlockSelection.Position).OnBlockInteractStop((ElapsedMilliseconds - since) / 1000f, side, p, p.CurrentBlockSelection);
            }
            SyncToClient();
        }

        /// <summary>Runs on the client and, only if the client took it, on the server, as the game sends it on.</summary>
        bool OnBothSides(Player player, Func<GameSide, Player, bool> action)
        {
            if (!action(Client, On(Client, player))) return false;
            action(Server, On(Server, player));
            return true;
        }

        bool HeldInteract(GameSide side, Player player)
        {
            ItemSlot slot = player.ActiveHotbarSlot;
            if (slot.Itemstack == null) return false;
            EnumHandHandling handling = EnumHandHandling.NotHandled;
            slot.Itemstack.Collectible.OnHeldInteractStart(slot, player.Entity, player.CurrentBlockSelection, null, true, ref handling);
            return handling != EnumHandHandling.NotHandled;
        }

        /// <summary>Places the held block one step out of the clicked face, unless the clicked block is replaceable.</summary>
        bool Place(GameSide side, Player player)
        {
            ItemSlot slot = player.ActiveHotbarSlot;
            if (!(slot.Itemstack?.Collectible is Block block)) return false;
            BlockSelection sel = player.CurrentBlockSelection;
            if (!side.GetBlock(sel.Position).IsReplacableBy(block))
            {
                sel.Position = sel.Position.AddCopy(sel.Face);
                sel.DidOffset = true;
            }
            string failureCode = null;
            bool placed = block.TryPlaceBlock(side, player, slot.Itemstack, sel, ref failureCode);
            if (!placed && failureCode != null) side.Log("place-failed", failureCode + ": " + Lang.Get("placefailure-" + failureCode));
            if (placed && side.Side == EnumAppSide.Server && player.CurrentGameMode != EnumGameMode.Creative) slot.TakeOut(1);
            return placed;
        }

        public void Break(Player player, BlockPos pos)
        {
            Server.BreakBlock(pos, player);
            SyncToClient();
        }

        /// <summary>The help hints that apply to the block now, for this player, on the client.</summary>
        public WorldInteraction[] Hints(Player player, BlockPos pos, int box = 0)
        {
            Player p = On(Client, player);
            BlockSelection sel = Select(Client, p, pos, BlockFacing.UP, box, null);
            return Client.GetBlock(pos).GetPlacedBlockInteractionHelp(Client, sel, p).Where(wi =>
                (wi.ShouldApply == null || wi.ShouldApply(wi, sel, null))
                && (!wi.RequireFreeHand || p.ActiveHotbarSlot.Itemstack == null)
                && (wi.GetMatchingStacks == null || wi.GetMatchingStacks(wi, sel, null)?.Length > 0)).ToArray();
        }

        /// <summary>Advances the game clock in steps.</summary>
        public void Wait(float seconds)
        {
            for (long end = ElapsedMilliseconds + (long)(seconds * 1000); ElapsedMilliseconds < end;) Step();
        }

        void Step()
        {
            ElapsedMilliseconds += StepMs;
            foreach (var held in heldSince.ToArray())
            {
                Player player = (Player)Server.PlayerByUid(held.Key);
                Client.ActingPlayer = On(Client, player);
                bool goOn = true;
                foreach (GameSide side in Sides)
                {
                    Player p = On(side, player);
                    goOn &= side.GetBlock(p.CurrentBlockSelection.Position).OnBlockInteractStep((ElapsedMilliseconds - held.Value) / 1000f, side, p, p.CurrentBlockSelection);
                }
                if (!goOn) Release(player);
            }
            foreach (GameSide side in Sides) side.RunTickListeners();
            foreach (Entity entity in Server.Entities.Where(e => !(e is EntityItem)).ToArray())
            {
                BlockPos inside = new BlockPos((int)Math.Floor(entity.Pos.X), (int)Math.Floor(entity.Pos.Y), (int)Math.Floor(entity.Pos.Z));
                // Every entity other than a dropped item gets OnEntityCollide on each step from
                // the block it is in and from the one below, always with face up, a zero collide
                // speed and no impact. The game calls this only when the entity actually touches
                // that block's collision box, and passes the face it touched.
                foreach (BlockPos pos in new[] { inside, inside.DownCopy() }) Server.GetBlock(pos).OnEntityCollide(Server, entity, pos, BlockFacing.UP, new Vec3d(0, 0, 0), false);
            }
            SyncToClient();
            // Each step calls every renderer once, for the opaque stage only, with a fixed 0.05 s
            // frame time. The game calls renderers every frame, for each stage they registered
            // for, with the real time between frames.
            foreach (IRenderer renderer in Client.Renderers.ToArray()) renderer.OnRenderFrame(StepMs / 1000f, EnumRenderStage.Opaque);
            foreach (BlockPos pos in DirtyClientBlocks.ToArray())
            {
                DirtyClientBlocks.Remove(pos);
                Block block = Client.GetBlock(pos);
                BlockMeshes meshes = new BlockMeshes();
                if (block.Id != 0 && Client.GetBlockEntity(pos)?.OnTesselation(meshes, Client) != true)
                {
                    Client.TesselateBlock(block, out MeshData mesh);
                    meshes.Add(mesh);
                }
                MeshPool[pos] = meshes;
                Client.Log("tesselate", $"{pos} {block.Code}: {meshes.Count} meshes");
            }
        }

        /// <summary>Sends the server's block entities marked dirty to the client; the client's hotbars follow the server's.</summary>
        void SyncToClient()
        {
            foreach (BlockPos pos in DirtyEntities.ToArray())
            {
                DirtyEntities.Remove(pos);
                BlockEntity from = Server.GetBlockEntity(pos), to = Client.GetBlockEntity(pos);
                if (from == null || to == null) continue;
                TreeAttribute tree = new TreeAttribute();
                from.ToTreeAttributes(tree);
                to.FromTreeAttributes((ITreeAttribute)tree.Clone(), Client);
            }
            foreach (Player server in Server.Players)
            {
                Player client = On(Client, server);
                for (int i = 0; i < server.Hotbar.Length; i++)
                {
                    ItemStack stack = server.Hotbar[i].Itemstack?.Clone();
                    stack?.ResolveBlockOrItem(Client);
                    client.Hotbar[i].Itemstack = stack;
                }
            }
        }
    }

    public class Player : IClientPlayer, IPlayerInventoryManager, IWorldPlayerData
    {
        /// <summary>
        /// A single cap of 64 applies to every stack here. In the game, each collectible sets its
        /// own MaxStackSize.
        /// </summary>
        public const int MaxStackSize = 64;
        readonly GameSide side;
        public string PlayerUID { get; }
        public int ClientId { get; }
        public EntityPlayer Entity { get; }
        public BlockSelection CurrentBlockSelection { get; set; }
        public IPlayerInventoryManager InventoryManager => this;
        public IWorldPlayerData WorldData => this;
        public EnumGameMode CurrentGameMode { get; set; }
        public readonly ItemSlot[] Hotbar = Enumerable.Range(0, 10).Select(_ => new ItemSlot()).ToArray();
        public int ActiveSlot;
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];

        /// <summary>Both sides' players of one person share the controls and the position.</summary>
        public Player(GameSide side, string uid, int clientId, EntityControls controls, Vec3d pos)
        {
            this.side = side;
            PlayerUID = uid;
            ClientId = clientId;
            Entity = new EntityPlayer { PlayerUID = uid, Controls = controls, Pos = pos, World = side, Code = new AssetLocation("player") };
        }

        /// <summary>Onto a stack of the same kind that has room, else into the first empty slot.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            ItemSlot slot = Hotbar.FirstOrDefault(s => s.Itemstack?.Collectible == itemstack.Collectible && s.Itemstack.StackSize + itemstack.StackSize <= MaxStackSize)
                ?? Hotbar.FirstOrDefault(s => s.Itemstack == null);
            if (slot == null) return false;
            if (slot.Itemstack == null) slot.Itemstack = itemstack.Clone();
            else slot.Itemstack.StackSize += itemstack.StackSize;
            side.Log("give", $"{PlayerUID} {itemstack}");
            return true;
        }

        /// <summary>The stand-in draws no first-person hands.</summary>
        public void TriggerFpAnimation(EnumHandInteract anim) { }
    }
}
