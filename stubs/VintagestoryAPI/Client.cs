// Stand-in for the game: the client API (rendering, tesselation, sounds, network, help hints),
// with only the members the mod and the stand-in call.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Opaque }
    public enum EnumSoundType { Entity }
    public enum EnumMouseButton { Right }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        IRenderAPI Render { get; }
        ITesselatorAPI Tesselator { get; }
        IClientNetworkAPI Network { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams sound);
    }

    public interface IClientPlayer : IPlayer
    {
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    public interface IClientEventAPI : IEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkAPI
    {
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IShaderProgram
    {
        void Use();
        void Stop();
    }

    public interface IStandardShaderProgram : IShaderProgram
    {
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
    }

    public interface IRenderAPI
    {
        IShaderProgram CurrentActiveShader { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        void GlDisableCullFace();
        void GlEnableCullFace();
        void GLDepthMask(bool on);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data);
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata);
        void TesselateBlock(Block block, out MeshData modeldata);
    }

    public interface ILoadedSound : IDisposable
    {
        void SetPitch(float val);
        void SetVolume(float val);
        void Start();
        void Stop();
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public bool DisposeOnFinish;
        public Vec3f Position;
        public float Volume = 1, Range = 32, ReferenceDistance = 3;
        public EnumSoundType SoundType;
    }

    /// <summary>Vertices in block units; scale, rotate and translate move them.</summary>
    public class MeshData
    {
        public List<Vec3f> Vertices = new List<Vec3f>();

        public MeshData Clone()
        {
            MeshData copy = new MeshData();
            foreach (Vec3f v in Vertices) copy.Vertices.Add(new Vec3f(v.X, v.Y, v.Z));
            return copy;
        }

        public MeshData Translate(Vec3f offset)
        {
            foreach (Vec3f v in Vertices) v.Add(offset.X, offset.Y, offset.Z);
            return this;
        }

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            foreach (Vec3f v in Vertices)
            {
                v.X = origin.X + (v.X - origin.X) * scaleX;
                v.Y = origin.Y + (v.Y - origin.Y) * scaleY;
                v.Z = origin.Z + (v.Z - origin.Z) * scaleZ;
            }
            return this;
        }

        /// <summary>Turns about the origin by radX, then radY, then radZ.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            foreach (Vec3f v in Vertices)
            {
                float x = v.X - origin.X, y = v.Y - origin.Y, z = v.Z - origin.Z, t;
                t = y * MathF.Cos(radX) - z * MathF.Sin(radX); z = y * MathF.Sin(radX) + z * MathF.Cos(radX); y = t;
                t = x * MathF.Cos(radY) + z * MathF.Sin(radY); z = z * MathF.Cos(radY) - x * MathF.Sin(radY); x = t;
                t = x * MathF.Cos(radZ) - y * MathF.Sin(radZ); y = x * MathF.Sin(radZ) + y * MathF.Cos(radZ); x = t;
                v.X = x + origin.X; v.Y = y + origin.Y; v.Z = z + origin.Z;
            }
            return this;
        }
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public readonly int Id;
        /// <summary>
        /// This is always true in this stub; in the game it reports whether the mesh has been
        /// uploaded.
        /// </summary>
        public bool Initialized => true;
        public bool Disposed { get; private set; }
        public MultiTextureMeshRef(int id) { Id = id; }
        /// <summary>
        /// Dispose here only sets the flag. The game's Dispose frees the uploaded meshes the
        /// reference holds.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public string HotKeyCode;
        public EnumMouseButton MouseButton;
        public bool RequireFreeHand;
        public ItemStack[] Itemstacks;
        public Func<WorldInteraction, BlockSelection, EntitySelection, ItemStack[]> GetMatchingStacks;
        public Func<WorldInteraction, BlockSelection, EntitySelection, bool> ShouldApply;
    }
}
