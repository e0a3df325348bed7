/*
 * Draws a column of rope copies from one shared mesh below a transmission block and bobs the
 * column up and down while the transmission is active. Each opaque frame eases pullStrength toward
 * 1 when active or 0 when inactive, counts the unbroken rope blocks directly below, and builds the
 * mesh from the first rope block found if needed. It then advances animationTime while there is
 * any pull and turns time and strength into one vertical offset shared by every copy. The
 * previously active shader is stopped before drawing and resumed afterwards.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace SoundOfConfession
{
    /// <summary>
    /// Renders the segmented rope below a transmission block and applies a sinusoidal
    /// animation when bell transmission is active.
    /// </summary>
    public class BellRopeRenderer : IRenderer, IDisposable
    {
        private readonly ICoreClientAPI api;
        private readonly BlockEntityBellTransmission transmission;

        private MultiTextureMeshRef ropeMeshRef;
        /// <summary>
        /// Keeps its value when the pull fades out, so a new pull resumes the wave from the same
        /// phase rather than from zero.
        /// </summary>
        private float animationTime;
        /// <summary>
        /// Always between 0 and 1, because Approach never overshoots its target.
        /// </summary>
        private float pullStrength;

        /// <summary>
        /// Amplitude is the deepest dip in blocks and Speed is in cycles per second, giving a
        /// period of about 3.33 s.
        /// </summary>
        private const float Amplitude = 0.7f;
        private const float Speed = 0.3f;
        /// <summary>
        /// Strength change per second: reaching full pull takes about 3.33 s at 0.3, and easing
        /// fully off takes 10 s at 0.1.
        /// </summary>
        private const float PullInSpeed = 0.3f;
        private const float PullOutSpeed = 0.1f;

        private readonly Matrixf modelMat = new Matrixf();

        public BellRopeRenderer(ICoreClientAPI api, BlockEntityBellTransmission transmission)
        {
            this.api = api;
            this.transmission = transmission;
        }

        public double RenderOrder => 0.55;
        public int RenderRange => 32;

        /// <summary>
        /// Renders each rope segment with a shared mesh, animating only while the
        /// transmission is active or still easing off.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (stage != EnumRenderStage.Opaque) return;
            if (api == null || transmission == null) return;

            IWorldAccessor world = transmission.Api?.World;
            if (world == null) return;

            UpdatePullStrength(deltaTime);

            // Nothing is drawn once the rope is fully at rest and the transmission is inactive.
            if (pullStrength <= 0.001f && !transmission.Active) return;
            int segmentCount = CountRopeSegments();
            // Counting stops at the first non-rope block, so a gap directly below the transmission
            // draws nothing even if rope lies further down.
            if (segmentCount <= 0) return;
            // Returns false when no rope block is found, so the mesh build is retried on a later
            // frame.
            if (!EnsureMesh()) return;

            if (pullStrength > 0.001f)
                animationTime += deltaTime;

            float offsetY = GetRopeOffsetY(animationTime, pullStrength);

            IRenderAPI rapi = api.Render;
            Vec3d cameraPos = api.World.Player.Entity.CameraPos;
            BlockPos originPos = transmission.Pos;

            // The caller's shader is stopped here and resumed in the finally block, so other
            // renderers keep their shader state.
            IShaderProgram prevShader = rapi.CurrentActiveShader;
            prevShader?.Stop();

            IStandardShaderProgram shader = null;
            try
            {
                rapi.GLDepthMask(true);
                rapi.GlDisableCullFace();

                shader = rapi.PreparedStandardShader(originPos.X, originPos.Y, originPos.Z, null);
                shader.ViewMatrix = rapi.CameraMatrixOriginf;
                shader.ProjectionMatrix = rapi.CurrentProjectionMatrix;

                // The inclusive bound draws segmentCount + 1 copies; with i = 0 the first copy
                // sits at the transmission block's own height.
                for (int i = 0; i <= segmentCount; i++)
                {
                    shader.ModelMatrix = modelMat.Identity()
                        .Translate(originPos.X - cameraPos.X, originPos.Y - i - cameraPos.Y + offsetY, originPos.Z - cameraPos.Z)
                        .Values;

                    rapi.RenderMultiTextureMesh(ropeMeshRef, "tex", 0);
                }
            }
            finally
            {
                shader?.Stop();
                rapi.GlEnableCullFace();
                prevShader?.Use();
            }
        }

        /// <summary>
        /// Rebuilds the mesh when it is missing, not yet initialised or already disposed, and
        /// reports whether a usable mesh exists.
        /// </summary>
        private bool EnsureMesh()
        {
            if (ropeMeshRef != null && ropeMeshRef.Initialized && !ropeMeshRef.Disposed)
                return true;

            Block ropeBlock = FindFirstRopeBlock();
            if (ropeBlock == null) return false;

            api.Tesselator.TesselateBlock(ropeBlock, out MeshData mesh);
            // Scales about the block centre, widening X and Z by 1% while leaving Y unchanged.
            mesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 1.01f, 1f, 1.01f);
            ropeMeshRef = api.Render.UploadMultiTextureMesh(mesh);

            return ropeMeshRef != null;
        }

        /// <summary>
        /// Unlike CountRopeSegments, this scan skips over non-rope blocks and returns the first
        /// rope block within maxRopeLength below.
        /// </summary>
        private Block FindFirstRopeBlock()
        {
            // Search depth comes from the block's maxRopeLength attribute, with 32 used when it is
            // absent.
            int maxRopeLength = transmission.Block?.Attributes?["maxRopeLength"].AsInt(32) ?? 32;
            BlockPos searchPos = transmission.Pos.AddCopy(0, -1, 0);

            for (int i = 0; i < maxRopeLength; i++)
            {
                Block block = api.World.BlockAccessor.GetBlock(searchPos);
                if (block is BlockBellRope)
                    return block;

                searchPos = searchPos.AddCopy(0, -1, 0);
            }

            return null;
        }

        private int CountRopeSegments()
        {
            int maxRopeLength = transmission.Block?.Attributes?["maxRopeLength"].AsInt(32) ?? 32;
            BlockPos searchPos = transmission.Pos.AddCopy(0, -1, 0);
            int length = 0;

            for (int i = 0; i < maxRopeLength; i++)
            {
                if (!(api.World.BlockAccessor.GetBlock(searchPos) is BlockBellRope))
                    break;

                length++;
                searchPos = searchPos.AddCopy(0, -1, 0);
            }

            return length;
        }

        /// <summary>
        /// Interpolates rope pull strength towards the transmission state.
        /// </summary>
        private void UpdatePullStrength(float deltaTime)
        {
            float target = transmission.Active ? 1f : 0f;
            float rate = transmission.Active ? PullInSpeed : PullOutSpeed;
            // The maximum step scales with frame time: at 60 fps and PullInSpeed 0.3, strength
            // rises by about 0.005 per frame.
            pullStrength = Approach(pullStrength, target, deltaTime * rate);
        }

        /// <summary>
        /// Moves current toward target by at most maxDelta and clamps at the target; for example
        /// 0.98 toward 1 with a step of 0.05 gives 1.
        /// </summary>
        private float Approach(float current, float target, float maxDelta)
        {
            if (current < target)
            {
                current += maxDelta;
                return current > target ? target : current;
            }

            if (current > target)
            {
                current -= maxDelta;
                return current < target ? target : current;
            }

            return current;
        }

        private float GetRopeOffsetY(float time, float strength)
        {
            float phase = time * Speed * 2f * MathF.PI;
            // The wave runs from 0 at phase 0 down to -0.7 at half a period; for example at t ≈
            // 1.67 s it is -0.7.
            float sine = -Amplitude * (0.5f - 0.5f * GameMath.Cos(phase));
            const float segmentOffset = -0.015f;
            // The constant dip is added before scaling, so at strength 1 the lowest offset is
            // -0.715, and at strength 0.5 it is -0.3575.
            return strength * (segmentOffset + sine);
        }

        /// <summary>
        /// Cleans up the mesh reference and unregisters the renderer.
        /// </summary>
        public void Dispose()
        {
            // Unregisters from the Opaque stage, the only stage it draws in, and frees the shared
            // rope mesh.
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            ropeMeshRef?.Dispose();
            ropeMeshRef = null;
        }
    }
}
