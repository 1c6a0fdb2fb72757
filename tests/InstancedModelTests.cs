/*
 * Draws models through a real MonoGame device into a 32 by 32 render target and reads the pixels
 * back. Each test writes an .xnb with InstancedModelWriter into a temp folder and loads it with a
 * new ContentManager. It initializes the model, sets a texture and lighting, and calls
 * DrawInstances inside Render, which fixes the device states first. One static game, device and
 * target are shared, so the assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using AvatarLegendData.Graphics;
using ContentPipelineStub;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

// MonoGame runs graphics calls only on the first thread that touches it.
[assembly: CollectionBehavior(MaxParallelThreads = 1)]

namespace AvatarLegendData.Tests
{
    public class InstancedModelTests
    {
        const int Size = 32;
        /// <summary>
        /// Static initializers run in textual order, so Game must stay above Target, which needs
        /// its device.
        /// </summary>
        static readonly Game Game = CreateGame();
        static GraphicsDevice Device { get { return Game.GraphicsDevice; } }
        /// <summary>
        /// The Depth24 buffer lets DepthStencilState.Default test depth between instances.
        /// </summary>
        static readonly RenderTarget2D Target = new RenderTarget2D(Device, Size, Size, false, SurfaceFormat.Color, DepthFormat.Depth24);
        static readonly Color Background = Color.Blue;

        // Pixels of a Size by Size target, y down; z runs from 0 (near) to -10 (far).
        static readonly Matrix Projection = Matrix.CreateOrthographicOffCenter(0, Size, Size, 0, 0, 10);

        static Game CreateGame()
        {
            Game game = new Game();
            GraphicsDeviceManager graphics = new GraphicsDeviceManager(game) { GraphicsProfile = GraphicsProfile.HiDef };
            ((IGraphicsDeviceManager)graphics).CreateDevice();
            return game;
        }

        // A unit square from (x, 0) facing +z.
        static (VertexPositionNormalTexture[], short[]) Square(float x)
        {
            // In y-up terms these run counter-clockwise, but the projection flips y, so on screen
            // they wind clockwise and survive CullCounterClockwise. Here v = 0 sits at y = 0, the
            // top on screen.
            VertexPositionNormalTexture[] vertices =
            {
                new VertexPositionNormalTexture(new Vector3(x, 0, 0), Vector3.UnitZ, new Vector2(0, 0)),
                new VertexPositionNormalTexture(new Vector3(x + 1, 0, 0), Vector3.UnitZ, new Vector2(1, 0)),
                new VertexPositionNormalTexture(new Vector3(x + 1, 1, 0), Vector3.UnitZ, new Vector2(1, 1)),
                new VertexPositionNormalTexture(new Vector3(x, 1, 0), Vector3.UnitZ, new Vector2(0, 1)),
            };
            return (vertices, new short[] { 0, 1, 2, 0, 2, 3 });
        }

        static InstancedModel Load(string name, params (VertexPositionNormalTexture[], short[])[] parts)
        {
            // All tests share this folder, and each passes a different name, so their files never
            // overwrite one another.
            string folder = Path.Combine(Path.GetTempPath(), "InstancedModelTests");
            Directory.CreateDirectory(folder);
            InstancedModelWriter.Write(Path.Combine(folder, name + ".xnb"), parts);
            // A new ContentManager on each call means no earlier test's cached asset is returned.
            return new ContentManager(Game.Services, folder).Load<InstancedModel>(name);
        }

        // A texture one row high whose texels are the given colours, left to right.
        static Texture2D Texture(params Color[] texels)
        {
            Texture2D texture = new Texture2D(Device, texels.Length, 1);
            texture.SetData(texels);
            return texture;
        }

        /// <summary>
        /// Scaling comes before translation. Place(8, 2, 2) turns the unit square into pixels 2 to
        /// 10 on both axes at depth z = -1.
        /// </summary>
        static Matrix Place(float size, float x, float y, float z = -1)
        {
            return Matrix.CreateScale(size) * Matrix.CreateTranslation(x, y, z);
        }

        static Color[] Render(Action draw)
        {
            // Every render starts from the background and from the same states as
            // ExampleGame.Draw, so earlier draws in Leaves mode can't leak state.
            Device.SetRenderTarget(Target);
            Device.Clear(Background);
            Device.BlendState = BlendState.Opaque;
            Device.DepthStencilState = DepthStencilState.Default;
            Device.RasterizerState = RasterizerState.CullCounterClockwise;
            draw();
            Device.SetRenderTarget(null);
            Color[] pixels = new Color[Size * Size];
            Target.GetData(pixels);
            return pixels;
        }

        static Color At(Color[] pixels, int x, int y)
        {
            // Pixels are stored row by row, y times Size plus x.
            return pixels[y * Size + x];
        }

        static void AssertNear(Color expected, Color actual)
        {
            // Each RGB channel may be off by 2, for rounding, and alpha is not compared.
            Assert.True(Math.Abs(expected.R - actual.R) <= 2 && Math.Abs(expected.G - actual.G) <= 2
                && Math.Abs(expected.B - actual.B) <= 2, "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void LoadsPartsThatShareOneEffectAndInitializesOnce()
        {
            (VertexPositionNormalTexture[] vertices, short[] indices) triangle = Square(2);
            // The triangle keeps all four vertices but indexes only three of them. This gives the
            // parts different index counts and equal vertex counts.
            triangle.indices = new short[] { 0, 1, 2 };
            InstancedModel model = Load("TwoParts", Square(0), triangle);

            Assert.Equal(new[] { 6, 3 }, model.ModelParts.Select(p => p.IndexCount));
            Assert.Equal(new[] { 4, 4 }, model.ModelParts.Select(p => p.VertexCount));
            // The stride is 32 bytes: position, normal and texture coordinate take 3 + 3 + 2
            // floats of 4 bytes each.
            Assert.Equal(new[] { 32, 32 }, model.ModelParts.Select(p => p.VertexStride));
            Matrix[] one = { Place(8, 0, 0) };
            // Drawing before Initialize throws.
            Assert.Throws<InvalidOperationException>(() => model.DrawInstances(one, Matrix.Identity, Projection));

            model.Initialize(Device);
            Assert.Equal(new Vector3(1.25f), model.LightColor);
            model.LightDirection = -Vector3.UnitZ;
            model.LightColor = Vector3.Zero;
            model.AmbientLight = Vector3.One;
            // Calling Initialize again leaves the lighting set above, as the next assertion
            // checks.
            model.Initialize(Device);
            Assert.Equal(Vector3.One, model.AmbientLight);

            // The texture set through the first part alone reaches the second part's draw.
            model.ModelParts[0].Texture = Texture(Color.Red);
            Color[] pixels = Render(() => model.DrawInstances(one, Matrix.Identity, Projection));
            AssertNear(Color.Red, At(pixels, 4, 4));
            AssertNear(Color.Red, At(pixels, 22, 2));
        }

        static InstancedModel LoadSquare(string name, Texture2D texture)
        {
            InstancedModel model = Load(name, Square(0));
            model.Initialize(Device);
            model.SetTexture(texture);
            return model;
        }

        [Fact]
        public void RegularDrawsEachInstanceWhereItsTransformPlacesItLit()
        {
            InstancedModel model = LoadSquare("Regular", Texture(new Color(200, 100, 40)));
            // Light straight onto the squares: 0.25 ambient plus 0.5 diffuse.
            model.LightDirection = -Vector3.UnitZ;
            model.LightColor = new Vector3(0.5f);
            model.AmbientLight = new Vector3(0.25f);
            Matrix[] transforms = { Place(8, 2, 2), Place(8, 18, 18) };

            // The normal (0,0,1) faces the reversed light direction, so dot = 1 and light = 0.25 +
            // 0.5 = 0.75. (200,100,40) × 0.75 gives (150,75,30).
            Color[] pixels = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection));
            AssertNear(new Color(150, 75, 30), At(pixels, 5, 5));
            AssertNear(new Color(150, 75, 30), At(pixels, 21, 21));
            // Each 8 by 8 square covers 64 pixel centres, so two squares give 128.
            Assert.Equal(2 * 8 * 8, pixels.Count(p => p != Background));

            // An empty transform array draws nothing.
            pixels = Render(() => model.DrawInstances(new Matrix[0], Matrix.Identity, Projection));
            Assert.All(pixels, p => Assert.Equal(Background, p));
        }

        [Fact]
        public void RangeDrawsOnlyTheInstancesFromStartIndex()
        {
            InstancedModel model = LoadSquare("Range", Texture(Color.White));
            Matrix[] transforms = { Place(8, 2, 2), Place(8, 12, 12), Place(8, 22, 22) };

            // Start 1 with count 2 draws the second and third squares and skips the first.
            Color[] pixels = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection, 1, 2));
            Assert.Equal(Background, At(pixels, 5, 5));
            Assert.NotEqual(Background, At(pixels, 15, 15));
            Assert.NotEqual(Background, At(pixels, 25, 25));

            // A count of 0 draws nothing.
            pixels = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection, 1, 0));
            Assert.All(pixels, p => Assert.Equal(Background, p));
        }

        [Fact]
        public void LeavesDrawOpaqueAndBlendedTexelsAndSwayWithTime()
        {
            // Two opaque green texels, then two half-transparent red ones (premultiplied).
            InstancedModel model = LoadSquare("Leaves", Texture(Color.Lime, Color.Lime, new Color(128, 0, 0, 128), new Color(128, 0, 0, 128)));
            model.LightColor = Vector3.Zero;
            model.AmbientLight = Vector3.One;
            model.SetInstancingMode(InstancingMode.Leaves);
            // The square spans pixels 8 to 24. Pixel 12 has u ≈ 0.28, inside the lime texels, and
            // pixel 20 has u ≈ 0.78, inside the red ones.
            Matrix[] transforms = { Place(16, 8, 8) };

            model.UpdateElapsedTime(0);
            Color[] still = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection));
            AssertNear(Color.Lime, At(still, 12, 16));
            // Premultiplied blending gives red (128,0,0) plus the blue background × (1 - 128/255),
            // which is (128,0,127).
            AssertNear(new Color(128, 0, 127), At(still, 20, 16));

            // Once sin(Time) leaves zero, the vertices above the base shift sideways, so the test
            // only checks that the image changed.
            model.UpdateElapsedTime(MathHelper.PiOver2);
            Color[] swayed = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection));
            Assert.NotEqual(still, swayed);
        }

        [Fact]
        public void DepthWritesNearerInstancesDarker()
        {
            InstancedModel model = LoadSquare("Depth", Texture(Color.White));
            model.SetInstancingMode(InstancingMode.Depth);
            // With far at 10, z = -2 gives depth 0.2 and z = -8 gives depth 0.8. Times 255 these
            // are 51 and 204.
            Matrix[] transforms = { Place(8, 2, 2, -2), Place(8, 18, 18, -8) };

            Color[] pixels = Render(() => model.DrawInstances(transforms, Matrix.Identity, Projection));
            AssertNear(new Color(51, 51, 51), At(pixels, 5, 5));
            AssertNear(new Color(204, 204, 204), At(pixels, 21, 21));
        }
    }
}
