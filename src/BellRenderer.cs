/*
 * Draws a bell as three meshes (rotor, bell body and clapper) at one block position during the
 * opaque render stage, driven by the angles of a shared BellSimulation. Each drawn frame first
 * advances the simulation clock, then builds one model matrix for rotor and bell from bellAngle
 * and a second for the clapper from clapperAngle. Both matrices yaw the model about the block
 * centre and then swing it about a pivot given by rotorAxis. Nothing is drawn or advanced while
 * the simulation reports it is standing still, and Dispose unregisters the renderer and frees the
 * three uploaded meshes.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace SoundOfConfession
{
    public class BellRenderer : IRenderer, IDisposable
    {
        private ICoreClientAPI api;
        private BlockPos pos;
        /// <summary>
        /// Shared scratch matrix; Identity() resets it before each of the two matrices built per
        /// frame, so nothing carries over between them.
        /// </summary>
        public Matrixf ModelMat = new Matrixf();
        private MultiTextureMeshRef rotorMeshref;
        private MultiTextureMeshRef bellMeshref;
        private MultiTextureMeshRef clapperMeshref;
        /// <summary>
        /// Pivot of the swing in sixteenths of a block: each component is divided by 16, so (8, 12,
        /// 8) becomes (0.5, 0.75, 0.5) in block units.
        /// </summary>
        private Vec3f rotorAxis;
        public float phase;
        public float amplitude;
        public float frequency;
        private float angleYRad;
        private BellSimulation bellSimulation;
        /// <summary>
        /// The meshes are uploaded here once and stay owned by this renderer until Dispose nulls
        /// the references.
        /// </summary>
        public BellRenderer(ICoreClientAPI coreClientAPI, BlockPos pos, BellSimulation bellSimulation, MeshData bellMesh, MeshData clapperMesh, MeshData rotorMesh, Vec3f rotorAxis, float angleYRad)
        {
            api = coreClientAPI;
            this.pos = pos;
            this.bellSimulation = bellSimulation;
            this.rotorAxis = rotorAxis;
            this.angleYRad = angleYRad;
            rotorMeshref = coreClientAPI.Render.UploadMultiTextureMesh(rotorMesh);
            bellMeshref = coreClientAPI.Render.UploadMultiTextureMesh(bellMesh);
            clapperMeshref = coreClientAPI.Render.UploadMultiTextureMesh(clapperMesh);
        }
        public double RenderOrder => 0.5;

        public int RenderRange => 24;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (stage != EnumRenderStage.Opaque) return;
            // While standing still the simulation clock is not advanced either, because
            // IncrementSimulationTime is only reached further down.
            if (this.bellSimulation.isStandingStill) return;
            // The references are null after Dispose, so a frame that arrives late draws nothing.
            if (rotorMeshref == null || bellMeshref == null || clapperMeshref == null) return;

            IRenderAPI rapi = api.Render;
            Vec3d cameraPos = api.World.Player.Entity.CameraPos;

            // Culling is off so faces seen from behind still draw; it is switched back on after
            // the shader stops.
            rapi.GlDisableCullFace();

            IStandardShaderProgram prog;
            try
            {
                prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z, null);
            }
            catch (NullReferenceException e)
            {
                api.Logger.Warning("[SoundOfConfession] PreparedStandardShader failed for bell at {0}: {1}", pos, e);
                return;
            }
            // The view matrix is camera-relative, which is why the model translation below
            // subtracts the camera position.
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            // Advancing before reading the angles means bell and clapper use angles from the same
            // simulation step.
            this.bellSimulation.IncrementSimulationTime(deltaTime);
            // Reading the chain from the vertex side: lift by the pivot, swing about X by
            // bellAngle, drop back, yaw about the block centre (0.5, 0.5, 0.5), then move to the
            // camera-relative block position.
            prog.ModelMatrix = ModelMat.Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate(0.5f, 0.5f, 0.5f)
                .RotateY(angleYRad)
                .Translate(-0.5f, -0.5f, -0.5f)
                .Translate(rotorAxis.X / 16f, rotorAxis.Y / 16f, rotorAxis.Z / 16f)
                .RotateX(bellSimulation.bellAngle)
                .Translate(-rotorAxis.X / 16f, -rotorAxis.Y / 16f, -rotorAxis.Z / 16f)
                .Values;
            rapi.RenderMultiTextureMesh(rotorMeshref, "tex", 0);
            rapi.RenderMultiTextureMesh(bellMeshref, "tex", 0);

            // Same transform as the bell except for the swing angle, so the clapper pivots on the
            // same axis but moves independently.
            prog.ModelMatrix = ModelMat.Identity()
                .Translate(pos.X - cameraPos.X, pos.Y - cameraPos.Y, pos.Z - cameraPos.Z)
                .Translate(0.5f, 0.5f, 0.5f)
                .RotateY(angleYRad)
                .Translate(-0.5f, -0.5f, -0.5f)
                .Translate(rotorAxis.X / 16f, rotorAxis.Y / 16f, rotorAxis.Z / 16f)
                .RotateX(bellSimulation.clapperAngle)
                .Translate(-rotorAxis.X / 16f, -rotorAxis.Y / 16f, -rotorAxis.Z / 16f)
                .Values;
            rapi.RenderMultiTextureMesh(clapperMeshref, "tex", 0);
            
            // The shader is stopped before culling is restored so later renderers start from the
            // default state.
            prog.Stop();
            rapi.GlEnableCullFace();
        }

        public void Dispose()
        {
            // Only the Opaque stage is unregistered, matching the only stage OnRenderFrame draws
            // in.
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            bellMeshref?.Dispose();
            clapperMeshref?.Dispose();
            rotorMeshref?.Dispose();
            bellMeshref = null;
            clapperMeshref = null;
            rotorMeshref = null;
        }
    }
}
