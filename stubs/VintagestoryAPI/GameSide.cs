// Stand-in for the game: one side (server or client) of the host. It is that side's API, world,
// block accessor, events, claims and assets in one object, and it writes what a player would see
// or hear to the host's event log. The client side adds the client's API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public abstract class GameSide : ICoreAPI, IWorldAccessor, IBlockAccessor, IEventAPI, ILandClaimAPI, IAssetManager, ILogger
    {
        public readonly GameHost Host;
        public EnumAppSide Side { get; }
        public readonly Dictionary<string, Type> BlockClasses = new Dictionary<string, Type>(), BlockEntityClasses = new Dictionary<string, Type>(), BehaviorClasses = new Dictionary<string, Type>();
        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<Item> Items = new List<Item>();
        public readonly List<Player> Players = new List<Player>();
        public readonly List<Entity> Entities = new List<Entity>();
        readonly Dictionary<BlockPos, int> blockIds = new Dictionary<BlockPos, int>();
        readonly Dictionary<BlockPos, BlockEntity> blockEntities = new Dictionary<BlockPos, BlockEntity>();
        readonly Dictionary<long, TickListener> listeners = new Dictionary<long, TickListener>();
        protected long lastId;

        protected GameSide(GameHost host, EnumAppSide side)
        {
            Host = host;
            Side = side;
            Blocks.Add(new Block { Code = new AssetLocation("game", "air"), Replaceable = 9999 });
        }

        public void Log(string kind, string text, float[] matrix = null)
        {
            Host.Log.Add(new LogEntry { Side = Side == EnumAppSide.Server ? "server" : "client", Kind = kind, Text = text, Matrix = matrix });
        }

        #region API
        public Dictionary<string, object> ObjectCache { get; } = new Dictionary<string, object>();
        public IWorldAccessor World => this;
        public IAssetManager Assets => this;
        public ILogger Logger => this;
        public IEventAPI Event => this;
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BehaviorClasses[className] = blockBehaviorType;
        public void Warning(string format, params object[] args) => Log("warning", string.Format(format, args));
        #endregion

        #region Loading
        /// <summary>Builds the block and item types of every domain's blocktypes and itemtypes JSON.</summary>
        internal void LoadTypes()
        {
            foreach (string root in Host.AssetRoots)
                foreach (string domainDir in Directory.GetDirectories(root).OrderBy(d => d))
                    foreach (string folder in new[] { "blocktypes", "itemtypes" })
                    {
                        string dir = Path.Combine(domainDir, folder);
                        if (!Directory.Exists(dir)) continue;
                        foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f))
                            LoadType(Path.GetFileName(domainDir), JObject.Parse(File.ReadAllText(file)), folder == "blocktypes");
                    }
        }

        /// <summary>One type for each combination of its variant groups' states, code parts in group order.</summary>
        void LoadType(string domain, JObject json, bool isBlock)
        {
            var codes = new List<(string Path, List<(string Group, string State)> Variant)> { ((string)json["code"], new List<(string, string)>()) };
            foreach (JToken group in json["variantgroups"] ?? new JArray())
                codes = codes.SelectMany(c => group["states"].Select(state => (c.Path + "-" + state, c.Variant.Append(((string)group["code"], (string)state)).ToList()))).ToList();

            foreach (var (path, variant) in codes)
            {
                string className = (string)json["class"];
                // A class named on an item type is looked up among the block classes too, where
                // the game registers item classes apart from block classes.
                CollectibleObject obj = (CollectibleObject)Activator.CreateInstance(className != null ? BlockClasses[className] : isBlock ? typeof(Block) : typeof(Item));
                obj.Code = new AssetLocation(domain, path);
                obj.api = this;
                foreach (var (group, state) in variant) obj.Variant[group] = state;
                JObject attributes = (JObject)json["attributes"]?.DeepClone();
                JProperty byType = (json["attributesByType"] as JObject)?.Properties().FirstOrDefault(p => GameHost.WildcardMatch(p.Name, path));
                if (byType != null) (attributes ??= new JObject()).Merge(byType.Value.DeepClone());
                obj.Attributes = attributes == null ? null : new JsonObject(attributes);
                Collectibles.Add(obj);
                if (!(obj is Block block))
                {
                    obj.Id = Items.Count + 1;
                    Items.Add((Item)obj);
                    continue;
                }
                block.Id = Blocks.Count;
                Blocks.Add(block);
                block.EntityClass = (string)json["entityClass"];
                block.Replaceable = (int?)json["replaceable"] ?? 0;
                string shape = (string)json["shape"]?["base"];
                if (shape != null) block.Shape = new CompositeShape { Base = AssetLocation.Create(shape, domain) };
                block.BlockBehaviors = (json["behaviors"] ?? new JArray()).Select(b =>
                {
                    BlockBehavior behavior = (BlockBehavior)Activator.CreateInstance(BehaviorClasses[(string)b["name"]], block);
                    behavior.Initialize(new JsonObject(b["properties"] ?? new JObject()));
                    return behavior;
                }).ToArray();
            }
        }

        string AssetPath(AssetLocation location) => Host.AssetRoots.Select(root => Path.Combine(root, location.Domain, location.Path)).FirstOrDefault(File.Exists);

        public IAsset TryGet(AssetLocation location)
        {
            string file = location == null ? null : AssetPath(location);
            return file == null ? null : new Asset(file);
        }
        #endregion

        #region World
        public ICoreAPI Api => this;
        public IBlockAccessor BlockAccessor => this;
        public ILandClaimAPI Claims => this;
        public long ElapsedMilliseconds => Host.ElapsedMilliseconds;
        /// <summary>
        /// Seeded with a fixed value, so every run draws the same numbers, unlike the game's world
        /// random source.
        /// </summary>
        public Random Rand { get; } = new Random(1);
        public List<CollectibleObject> Collectibles { get; } = new List<CollectibleObject>();
        public IPlayer[] AllPlayers => Players.ToArray();
        public IPlayer PlayerByUid(string playerUid) => Players.Find(p => p.PlayerUID == playerUid);
        public Block GetBlock(AssetLocation code) => Blocks.Find(b => b.Code.Equals(code));
        public Item GetItem(AssetLocation code) => Items.Find(i => i.Code.Equals(code));
        public Block GetBlock(BlockPos pos) => Blocks[blockIds.TryGetValue(pos, out int id) ? id : 0];
        public BlockEntity GetBlockEntity(BlockPos position) => position != null && blockEntities.TryGetValue(position, out BlockEntity be) ? be : null;

        /// <summary>Replaces the block and its block entity. On the server the client gets the same change.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack = null)
        {
            pos = pos.Copy();
            if (blockEntities.Remove(pos, out BlockEntity old)) old.OnBlockRemoved();
            if (blockId == 0) blockIds.Remove(pos);
            else blockIds[pos] = blockId;
            Block block = Blocks[blockId];
            if (block.EntityClass != null)
            {
                // byItemstack is ignored: the new block entity is made and initialized without it,
                // where the game hands the placing stack on to the block entity.
                BlockEntity be = (BlockEntity)Activator.CreateInstance(BlockEntityClasses[block.EntityClass]);
                be.Pos = pos;
                be.Block = block;
                blockEntities[pos] = be;
                be.Initialize(this);
            }
            MarkBlockDirty(pos);
            if (Side == EnumAppSide.Server) Host.Client.SetBlock(blockId, pos);
        }

        /// <summary>The block entity saves, unloads and loads again from the tree it saved, as when its chunk unloads and loads.</summary>
        public void ReloadBlockEntity(BlockPos pos)
        {
            BlockEntity old = blockEntities[pos];
            TreeAttribute tree = new TreeAttribute();
            old.ToTreeAttributes(tree);
            old.OnBlockUnloaded();
            BlockEntity be = (BlockEntity)Activator.CreateInstance(old.GetType());
            be.Pos = old.Pos;
            be.Block = old.Block;
            blockEntities[pos] = be;
            be.FromTreeAttributes(tree, this);
            be.Initialize(this);
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            Block block = GetBlock(pos);
            if (block.Id != 0) block.OnBlockBroken(this, pos.Copy(), byPlayer, dropQuantityMultiplier);
        }

        public void MarkBlockDirty(BlockPos pos) => Host.DirtyClientBlocks.Add(pos.Copy());
        public void MarkBlockEntityDirty(BlockPos pos) => Host.DirtyEntities.Add(pos.Copy());

        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (BlockFacing facing in BlockFacing.ALLFACES)
            {
                BlockPos neighbour = pos.AddCopy(facing);
                GetBlock(neighbour).OnNeighbourBlockChange(this, neighbour, pos);
            }
        }

        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            // accessFlag is ignored and any claim of another owner that covers pos denies access;
            // in the game the flag and the claim's granted permissions count too.
            return !Host.Claims.Any(c => c.Owner != player.PlayerUID && pos.X >= c.Min.X && pos.X <= c.Max.X && pos.Y >= c.Min.Y && pos.Y <= c.Max.Y && pos.Z >= c.Min.Z && pos.Z <= c.Max.Z);
        }

        internal Entity AddEntity(Entity entity)
        {
            entity.EntityId = ++lastId;
            entity.World = this;
            Entities.Add(entity);
            return entity;
        }

        public void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            // The velocity is ignored and the entity holds no stack, which shows only in the log
            // line; in the game the item entity carries the stack and moves with that velocity.
            AddEntity(new EntityItem { Code = new AssetLocation("item"), Pos = position });
            Log("spawn-item", $"{itemstack} at {position}");
        }

        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null)
        {
            return Entities.Where(e => Math.Pow(e.Pos.X - position.X, 2) + Math.Pow(e.Pos.Z - position.Z, 2) <= horRange * horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();
        }

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
        {
            // Nothing plays; dualCallByPlayer, randomizePitch, range and volume are ignored, where
            // the game plays the sound to players within range.
            Log("sound", $"{SoundName(location)} at {posx} {posy} {posz}");
        }

        /// <summary>Warns when the sound file (.ogg) is not among the assets.</summary>
        protected string SoundName(AssetLocation location)
        {
            string path = location.Path.EndsWith(".ogg") ? location.Path : location.Path + ".ogg";
            if (AssetPath(new AssetLocation(location.Domain, path)) == null) Log("warning", "missing sound " + location);
            return location.ToString();
        }
        #endregion

        #region Events
        public void PushEvent(string eventName, IAttribute data = null) => Log("event", $"{eventName} {data}");

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            listeners[++lastId] = new TickListener { Handler = onGameTick, Interval = millisecondInterval, Last = ElapsedMilliseconds };
            return lastId;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

        /// <summary>Calls each listener that is due, with the seconds since its last call.</summary>
        internal void RunTickListeners()
        {
            foreach (long id in listeners.Keys.ToArray())
            {
                if (!listeners.TryGetValue(id, out TickListener listener) || ElapsedMilliseconds - listener.Last < listener.Interval) continue;
                float dt = (ElapsedMilliseconds - listener.Last) / 1000f;
                listener.Last = ElapsedMilliseconds;
                listener.Handler(dt);
            }
        }

        #endregion

        class TickListener
        {
            public Action<float> Handler;
            public int Interval;
            public long Last;
        }

        class Asset : IAsset
        {
            readonly string file;
            public Asset(string file) { this.file = file; }
            public T ToObject<T>() => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
        }
    }

    public class ServerSide : GameSide, ICoreServerAPI
    {
        public ServerSide(GameHost host) : base(host, EnumAppSide.Server) { }
    }

    public class ClientSide : GameSide, ICoreClientAPI, IClientWorldAccessor, IClientEventAPI, IClientNetworkAPI, IRenderAPI, ITesselatorAPI
    {
        public readonly List<IRenderer> Renderers = new List<IRenderer>();
        /// <summary>The player whose client acts now: it sends the packets, and its camera draws.</summary>
        public Player ActingPlayer;
        StandardShader activeShader;

        public ClientSide(GameHost host) : base(host, EnumAppSide.Client) { }

        public new IClientWorldAccessor World => this;
        public new IClientEventAPI Event => this;
        public IRenderAPI Render => this;
        public ITesselatorAPI Tesselator => this;
        public IClientNetworkAPI Network => this;
        IClientPlayer IClientWorldAccessor.Player => ActingPlayer;

        public ILoadedSound LoadSound(SoundParams sound)
        {
            Log("sound-load", SoundName(sound.Location));
            return new LoadedSound(this, sound.Location);
        }

        /// <summary>Renderers are called in their render order.</summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null)
        {
            // renderStage and profilingName are ignored, so all renderers share one list sorted by
            // RenderOrder, where the game keeps renderers per stage.
            Renderers.Add(renderer);
            Renderers.Sort((a, b) => a.RenderOrder.CompareTo(b.RenderOrder));
        }
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove(renderer);

        /// <summary>Sends the packet to the server's block entity at pos, from the acting player.</summary>
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
        {
            // The packet reaches the server's block entity at once, within this call, where the
            // game sends it over the network.
            Host.Server.GetBlockEntity(pos)?.OnReceivedClientPacket(Host.Server.PlayerByUid(ActingPlayer.PlayerUID), packetId, data);
        }

        #region Rendering and tesselation
        public IShaderProgram CurrentActiveShader => activeShader;
        /// <summary>
        /// Both matrices are always identity here, where the game gives the current camera and
        /// projection.
        /// </summary>
        public float[] CameraMatrixOriginf => new Matrixf().Values;
        public float[] CurrentProjectionMatrix => new Matrixf().Values;

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null)
        {
            // The position and colorMul are ignored, where the game lights the shader from that
            // position and tints with colorMul.
            StandardShader shader = new StandardShader(this);
            shader.Use();
            return shader;
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            // Nothing goes to the GPU; the id comes from the counter shared with entities and tick
            // listeners.
            MultiTextureMeshRef meshRef = new MultiTextureMeshRef((int)++lastId);
            Log("upload", $"mesh#{meshRef.Id}, {data.Vertices.Count} vertices");
            return meshRef;
        }

        /// <summary>Logs the draw with a copy of the active shader's model matrix.</summary>
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            // Nothing is drawn and textureSampleName and textureNumber are ignored; only the mesh
            // id and the model matrix's translation are logged.
            float[] m = (float[])activeShader.Model.Clone();
            Log("draw", $"mesh#{mmr.Id} at {m[12]:0.##} {m[13]:0.##} {m[14]:0.##}", m);
        }

        // The stand-in draws no pixels, so these GL states change nothing.
        public void GlDisableCullFace() { }
        public void GlEnableCullFace() { }
        public void GLDepthMask(bool on) { }

        /// <summary>Each shape element becomes the eight corners of its box, in block units.</summary>
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata)
        {
            modeldata = new MeshData();
            AddElements(modeldata, shape.Elements);
        }

        static void AddElements(MeshData mesh, ShapeElement[] elements)
        {
            foreach (ShapeElement e in elements ?? new ShapeElement[0])
            {
                for (int i = 0; i < 8; i++)
                {
                    // Rotations and faces are ignored and each child's box is not offset by its
                    // parent's From, unlike the game's tesselator, which builds textured faces
                    // with child elements placed relative to their parent.
                    mesh.Vertices.Add(new Vec3f((float)((i & 1) == 0 ? e.From[0] : e.To[0]) / 16, (float)((i & 2) == 0 ? e.From[1] : e.To[1]) / 16, (float)((i & 4) == 0 ? e.From[2] : e.To[2]) / 16));
                }
                AddElements(mesh, e.Children);
            }
        }

        /// <summary>The block's shape, or a unit cube for a block without one.</summary>
        public void TesselateBlock(Block block, out MeshData modeldata)
        {
            AssetLocation shape = block.Shape?.Base;
            TesselateShape(block, TryGet(shape == null ? null : new AssetLocation(shape.Domain, "shapes/" + shape.Path + ".json"))?.ToObject<Shape>()
                ?? new Shape { Elements = new[] { new ShapeElement { From = new double[] { 0, 0, 0 }, To = new double[] { 16, 16, 16 } } } }, out modeldata);
        }
        #endregion

        class StandardShader : IStandardShaderProgram
        {
            readonly ClientSide side;
            public float[] Model = new Matrixf().Values;
            public StandardShader(ClientSide side) { this.side = side; }
            public float[] ModelMatrix { set => Model = value; }
            /// <summary>
            /// The view and projection matrices are discarded, where the game passes them to the
            /// shader.
            /// </summary>
            public float[] ViewMatrix { set { } }
            public float[] ProjectionMatrix { set { } }
            public void Use() => side.activeShader = this;
            public void Stop() { if (side.activeShader == this) side.activeShader = null; }
        }

        class LoadedSound : ILoadedSound
        {
            readonly GameSide side;
            readonly AssetLocation location;
            float pitch = 1;
            public LoadedSound(GameSide side, AssetLocation location) { this.side = side; this.location = location; }
            public void SetPitch(float val) => pitch = val;
            public void Start() => side.Log("sound", $"{location} pitch {pitch:0.###}");
            // The stand-in plays no audio, so volume, stopping and freeing change nothing.
            public void SetVolume(float val) { }
            public void Stop() { }
            public void Dispose() { }
        }
    }
}
