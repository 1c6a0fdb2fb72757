/*
 * Draws many copies of a content-loaded mesh with one instanced draw call per effect pass, feeding
 * each copy's world matrix from a second vertex stream. InstancedModel holds the parts, shared
 * lighting and a mode, and on each DrawInstances call copies its lighting into every part before
 * that part draws. Each part picks an effect technique from the mode, sets view, projection and
 * light parameters, uploads the transforms into a dynamic buffer bound at instance frequency, then
 * issues the draw. Initialize must run once with the device before drawing, because parts have no
 * device or binding array until then.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarLegendData.Graphics
{
    /// <summary>
    /// One mesh of the model: geometry and effect come from the content pipeline, while the device,
    /// instance buffer and bindings are set up at run time.
    /// </summary>
    public class InstancedModelPart
    {
        /// <summary>
        /// SetEffectParameters looks these technique names up in the effect, so the effect is
        /// expected to contain all three.
        /// </summary>
        const string HardwareRegularTechnique = "Hardware";
        const string HardwareLeavesTechnique = "HardwareLeaves";
        const string HardwareDepthTechnique = "HardwareDepth";

        [ContentSerializer]
        int indexCount;

        [ContentSerializer]
        int vertexCount;

        [ContentSerializer]
        int vertexStride;

        [ContentSerializer]
        VertexBuffer vertexBuffer;

        [ContentSerializer]
        IndexBuffer indexBuffer;

        /// <summary>
        /// With SharedResource, parts that reference the same effect in the content file get one
        /// Effect object, so parameters set through one part are seen by the others sharing it.
        /// </summary>
        [ContentSerializer(SharedResource = true)]
        Effect effect;

        GraphicsDevice graphicsDevice;

        //temporary values used when storing instance data
        DynamicVertexBuffer instanceVertexBuffer;
        /// <summary>
        /// Slot 0 holds the mesh vertices and slot 1 the per-instance transforms; the array is
        /// created in Initialize.
        /// </summary>
        VertexBufferBinding[] vertexBinding;
        /// <summary>
        /// One Matrix per instance, laid out as four Vector4 rows at byte offsets 0, 16, 32 and 48
        /// (64 bytes), exposed to the shader as blend weight channels 0 to 3.
        /// </summary>
        static VertexDeclaration instanceVertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
            new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
            new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
        );

        BlendState depth;

        [ContentSerializerIgnore]
        public Vector3 LightDirection { get; set; }

        [ContentSerializerIgnore]
        public Vector3 LightColor { get; set; }

        [ContentSerializerIgnore]
        public Vector3 AmbientLight { get; set; }

        /// <summary>
        /// Write-only and not reset per draw: the texture goes straight into the effect's Texture
        /// parameter and stays until replaced.
        /// </summary>
        [ContentSerializerIgnore]
        public Texture2D Texture { set { effect.Parameters["Texture"].SetValue(value); } }

        [ContentSerializerIgnore]
        public int IndexCount { get { return indexCount; } }

        [ContentSerializerIgnore]
        public int VertexCount { get { return vertexCount; } }

        [ContentSerializerIgnore]
        public int VertexStride { get { return vertexStride; } }

        [ContentSerializerIgnore]
        public VertexBuffer VertexBuffer { get { return vertexBuffer; } }

        [ContentSerializerIgnore]
        public IndexBuffer IndexBuffer { get { return indexBuffer; } }

        [ContentSerializerIgnore]
        public float ElapsedTime;

        private InstancedModelPart()
        {
        }

        /// <summary>
        /// Must run before any Draw, since PrepInstances uses the device and the binding array
        /// created here.
        /// </summary>
        internal void Initialize(GraphicsDevice device)
        {
            graphicsDevice = device;
            vertexBinding = new VertexBufferBinding[2];
        }

        public void Draw(InstancingMode instancingMode, Matrix[] instanceTransforms, Matrix view, Matrix projection)
        {
            Draw(instancingMode, instanceTransforms, view, projection, 0, instanceTransforms.Length);
        }

        /// <summary>
        /// Draws drawCount instances from transform startIndex on; startIndex + drawCount must not
        /// exceed the number of transforms uploaded.
        /// </summary>
        public void Draw(InstancingMode instancingMode, Matrix[] instanceTransforms, Matrix view, Matrix projection, int startIndex, int drawCount)
        {
            // Technique and shared parameters are set first, then the instance data and buffers
            // are bound, then the mode-specific states.
            SetEffectParameters(instancingMode, view, projection);
            PrepInstances(instanceTransforms);

            // Regular mode only sets alpha-test values; blend, depth and rasterizer states are
            // left as the caller had them.
            if (instancingMode == InstancingMode.Regular)
            {
                effect.Parameters["AlphaTestThreshold"].SetValue(0.0f);
                effect.Parameters["AlphaTestDirection"].SetValue(1.0f);
            }
            else if (instancingMode == InstancingMode.Leaves)
            {
                // Leaves draw twice: this first pass is opaque, writes depth and skips culling
                // with threshold 0.95 and direction 1; the second pass below flips the direction.
                effect.Parameters["AlphaTestDirection"].SetValue(1.0f);
                effect.Parameters["AlphaTestThreshold"].SetValue(0.95f);
                graphicsDevice.BlendState = BlendState.Opaque;
                graphicsDevice.DepthStencilState = DepthStencilState.Default;
                graphicsDevice.RasterizerState = RasterizerState.CullNone;
            }
            else if (instancingMode == InstancingMode.Depth)
            {
                // Depth mode sets opaque, depth-writing, two-sided state; its alpha-test values
                // stay whatever was last set on the effect.
                graphicsDevice.DepthStencilState = DepthStencilState.Default;
                graphicsDevice.RasterizerState = RasterizerState.CullNone;
                graphicsDevice.BlendState = BlendState.Opaque;
            }

            // Each pass issues one instanced draw of indexCount / 3 triangles, with startIndex as
            // the first instance; for example 36 indices give 12 triangles per instance, repeated
            // for drawCount instances.
            for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
            {
                EffectPass pass = effect.CurrentTechnique.Passes[i];
                pass.Apply();

                graphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, indexCount / 3, startIndex, drawCount);
            }

            // The second Leaves pass uses direction -1 with alpha blending and read-only depth, so
            // it draws over the opaque result without writing depth. These blend, depth and
            // sampler states remain on the device after Draw returns.
            if (instancingMode == InstancingMode.Leaves)
            {
                effect.Parameters["AlphaTestDirection"].SetValue(-1.0f);
                graphicsDevice.BlendState = BlendState.AlphaBlend;
                graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
                graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

                graphicsDevice.SetVertexBuffer(null);
                // Refills the buffer PrepInstances already sized, using SetDataOptions.None rather
                // than Discard, then rebinds both streams before drawing.
                instanceVertexBuffer.SetData(instanceTransforms, 0, instanceTransforms.Length, SetDataOptions.None);

                vertexBinding[0] = new VertexBufferBinding(vertexBuffer, 0, 0);
                vertexBinding[1] = new VertexBufferBinding(instanceVertexBuffer, 0, 1);

                graphicsDevice.SetVertexBuffers(vertexBinding);
                graphicsDevice.Indices = IndexBuffer;

                for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
                {
                    EffectPass pass = effect.CurrentTechnique.Passes[i];
                    pass.Apply();

                    graphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, indexCount / 3, startIndex, drawCount);
                }
            }
        }

        /// <summary>
        /// Grows the instance buffer when the array is larger and never shrinks it; a smaller array
        /// reuses the bigger buffer and fills only its leading entries.
        /// </summary>
        private void PrepInstances(Matrix[] instances)
        {
            if (instanceVertexBuffer == null || instances.Length > instanceVertexBuffer.VertexCount)
            {
                if (instanceVertexBuffer != null)
                    instanceVertexBuffer.Dispose();

                instanceVertexBuffer = new DynamicVertexBuffer(graphicsDevice, instanceVertexDeclaration, instances.Length, BufferUsage.WriteOnly);
            }

            graphicsDevice.SetVertexBuffer(null);
            instanceVertexBuffer.SetData(instances, 0, instances.Length, SetDataOptions.Discard);
            // The third argument is the instance frequency: 0 advances per vertex, 1 advances once
            // per instance.
            vertexBinding[0] = new VertexBufferBinding(vertexBuffer, 0, 0);
            vertexBinding[1] = new VertexBufferBinding(instanceVertexBuffer, 0, 1);

            graphicsDevice.SetVertexBuffers(vertexBinding);
            graphicsDevice.Indices = IndexBuffer;
        }

        /// <summary>
        /// A value outside the three cases leaves the previously selected technique in place.
        /// </summary>
        private void SetEffectParameters(InstancingMode instancingMode, Matrix view, Matrix projection)
        {
            switch (instancingMode)
            {
                case InstancingMode.Regular:
                    effect.CurrentTechnique = effect.Techniques[HardwareRegularTechnique];
                    break;
                case InstancingMode.Leaves:
                    effect.CurrentTechnique = effect.Techniques[HardwareLeavesTechnique];
                    break;
                case InstancingMode.Depth:
                    effect.CurrentTechnique = effect.Techniques[HardwareDepthTechnique];
                    break;
            }

            effect.Parameters["View"].SetValue(view);
            effect.Parameters["Projection"].SetValue(projection);
            effect.Parameters["LightDirection"].SetValue(LightDirection);
            effect.Parameters["DiffuseLight"].SetValue(LightColor);
            effect.Parameters["AmbientLight"].SetValue(AmbientLight);
            // Only the leaves technique receives Time; other modes leave it unchanged.
            if (instancingMode == InstancingMode.Leaves)
            {
                effect.Parameters["Time"].SetValue(ElapsedTime);
            }
        }
    }

    /// <summary>
    /// Owns the parts and the shared lighting; each draw copies the lighting and current mode into
    /// every part.
    /// </summary>
    public class InstancedModel
    {
        [ContentSerializer]
        List<InstancedModelPart> modelParts;

        /// <summary>
        /// Null until Initialize; DrawInstances checks it to refuse drawing before setup.
        /// </summary>
        GraphicsDevice graphicsDevice;
        InstancingMode instancingMode;

        [ContentSerializerIgnore]
        public List<InstancedModelPart> ModelParts { get { return modelParts; } }

        [ContentSerializerIgnore]
        public Vector3 LightDirection { get; set; }

        [ContentSerializerIgnore]
        public Vector3 LightColor { get; set; }

        [ContentSerializerIgnore]
        public Vector3 AmbientLight { get; set; }

        private InstancedModel()
        {
        }

        public void Initialize(GraphicsDevice device)
        {
            // Only the first call has effect, so later calls keep any lighting set after it
            // instead of resetting to the defaults.
            if (graphicsDevice != null)
                return;

            // Default light comes along (-1,-1,-1) normalized, about (-0.577,-0.577,-0.577), with
            // diffuse 1.25 and ambient 0.25 per channel.
            LightDirection = Vector3.Normalize(new Vector3(-1, -1, -1));
            LightColor = new Vector3(1.25f, 1.25f, 1.25f);
            AmbientLight = new Vector3(0.25f, 0.25f, 0.25f);

            graphicsDevice = device;
            foreach (InstancedModelPart part in modelParts)
                part.Initialize(device);
        }

        public InstancingMode InstancingMode { get { return instancingMode; } }

        /// <summary>
        /// Parts get the mode on each DrawInstances call, so a change applies from the next draw.
        /// </summary>
        public void SetInstancingMode(InstancingMode mode)
        {
            if (instancingMode != mode)
                instancingMode = mode;
        }

        /// <summary>
        /// The value only reaches the effect when a part draws in Leaves mode.
        /// </summary>
        public void UpdateElapsedTime(float elapsedTime)
        {
            foreach (InstancedModelPart part in modelParts)
                part.ElapsedTime = elapsedTime;
        }

        public void SetTexture(Texture2D texture)
        {
            foreach (var part in modelParts)
                part.Texture = texture;
        }

        public void DrawInstances(Matrix[] instanceTransforms, Matrix view, Matrix projection)
        {
            if (graphicsDevice == null)
                throw new InvalidOperationException("InstancedModel.Initialize must be called before DrawInstances.");

            // An empty transform array returns before any device state is touched.
            if (instanceTransforms.Length == 0)
                return;

            foreach (InstancedModelPart part in modelParts)
            {
                part.LightDirection = LightDirection;
                part.LightColor = LightColor;
                part.AmbientLight = AmbientLight;

                part.Draw(instancingMode, instanceTransforms, view, projection);
            }
        }

        public void DrawInstances(Matrix[] instanceTransforms, Matrix view, Matrix projection, int startIndex, int drawCount)
        {
            if (graphicsDevice == null)
                throw new InvalidOperationException("InstancedModel.Initialize must be called before DrawInstances.");

            if (instanceTransforms.Length == 0)
                return;

            if (drawCount == 0)
                return;

            // Each part still uploads the whole transform array; only the drawn instance range is
            // limited.
            foreach (InstancedModelPart part in modelParts)
            {
                part.LightDirection = LightDirection;
                part.LightColor = LightColor;
                part.AmbientLight = AmbientLight;

                part.Draw(instancingMode, instanceTransforms, view, projection, startIndex, drawCount);
            }
        }
    }

    public enum InstancingMode
    {
        Regular,
        Leaves,
        Depth
    }
}
