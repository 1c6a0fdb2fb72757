/*
 * Main loads a BoundingPolygon from XML, taken from the first argument or example/polygon.xml. It
 * builds the polygon's walls, prints each wall and the bounds, and then runs the game. The game
 * builds two rows of eight translations in its constructor. LoadContent writes a one-part square
 * model into the Content folder, loads it, initializes it with the device and then gives it a
 * texture; the tests show DrawInstances throws before Initialize. Each Draw resets device states,
 * passes the time in, and draws the top row in Regular mode and the bottom row in Leaves mode.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using AvatarLegendData.AI;
using AvatarLegendData.Graphics;
using ContentPipelineStub;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarLegendData.Example
{
    public class ExampleGame : Game
    {
        /// <summary>
        /// Both row arrays are sized by this, and the constructor fills every slot.
        /// </summary>
        const int RowLength = 8;

        GraphicsDeviceManager graphics;
        InstancedModel model;
        Matrix[] regularRow = new Matrix[RowLength];
        Matrix[] leavesRow = new Matrix[RowLength];

        public ExampleGame()
        {
            // XNA allows instancing only on the HiDef profile.
            graphics = new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
            // LoadContent also writes the .xnb under this folder, so Load only finds it while both
            // use the same root.
            Content.RootDirectory = "Content";
            for (int i = 0; i < RowLength; i++)
            {
                // x = i * 1.5 - 5.25 runs from -5.25 at i = 0 to 5.25 at i = 7, a row centred on x
                // = 0. With squares 1 wide this leaves 0.5 between neighbours; the top row spans y
                // 0.5 to 1.5 and the bottom row y -1.5 to -0.5.
                regularRow[i] = Matrix.CreateTranslation(i * 1.5f - 5.25f, 0.5f, 0);
                leavesRow[i] = Matrix.CreateTranslation(i * 1.5f - 5.25f, -1.5f, 0);
            }
        }

        protected override void LoadContent()
        {
            // A unit square facing the camera, wound clockwise as seen from it.
            VertexPositionNormalTexture[] vertices =
            {
                new VertexPositionNormalTexture(new Vector3(-0.5f, 0, 0), Vector3.UnitZ, new Vector2(0, 1)),
                new VertexPositionNormalTexture(new Vector3(-0.5f, 1, 0), Vector3.UnitZ, new Vector2(0, 0)),
                new VertexPositionNormalTexture(new Vector3(0.5f, 1, 0), Vector3.UnitZ, new Vector2(1, 0)),
                new VertexPositionNormalTexture(new Vector3(0.5f, 0, 0), Vector3.UnitZ, new Vector2(1, 1)),
            };
            // Two triangles, 0-1-2 and 0-2-3, keep the clockwise winding and together cover the
            // square.
            short[] indices = { 0, 1, 2, 0, 2, 3 };

            // The content pipeline stand-in writes the model's .xnb where Content loads it from.
            string folder = Path.Combine(AppContext.BaseDirectory, Content.RootDirectory);
            Directory.CreateDirectory(folder);
            InstancedModelWriter.Write(Path.Combine(folder, "Square.xnb"), (vertices, indices));
            model = Content.Load<InstancedModel>("Square");
            model.Initialize(GraphicsDevice);

            // The top half is opaque and the bottom half half-transparent (premultiplied), for both leaf passes.
            Color[] texels = new Color[16 * 16];
            for (int i = 0; i < texels.Length; i++)
                texels[i] = i < texels.Length / 2 ? Color.ForestGreen : Color.ForestGreen * 0.5f;
            Texture2D texture = new Texture2D(GraphicsDevice, 16, 16);
            texture.SetData(texels);
            model.SetTexture(texture);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            // A Leaves draw leaves blending and depth-read states behind.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            // This culls counter-clockwise triangles, so the square's clockwise faces stay
            // visible.
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            // The total running time is passed here, not the frame's delta, so the sway phase
            // follows the clock.
            model.UpdateElapsedTime((float)gameTime.TotalGameTime.TotalSeconds);
            Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.Up);
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, GraphicsDevice.Viewport.AspectRatio, 0.1f, 100);

            // The mode is held by the model, so it is set again before each row's draw.
            model.SetInstancingMode(InstancingMode.Regular);
            model.DrawInstances(regularRow, view, projection);
            model.SetInstancingMode(InstancingMode.Leaves);
            model.DrawInstances(leavesRow, view, projection);
            base.Draw(gameTime);
        }

        static void Main(string[] args)
        {
            // A relative default path is resolved against the current directory, not the
            // application folder.
            string path = args.Length > 0 ? args[0] : "example/polygon.xml";
            BoundingPolygon polygon;
            using (FileStream file = File.OpenRead(path))
                polygon = (BoundingPolygon)new XmlSerializer(typeof(BoundingPolygon)).Deserialize(file);
            // Walls, Min and Max are read only after BuildWalls, as the tests also do after
            // deserializing.
            polygon.BuildWalls();
            foreach (Wall2D wall in polygon.Walls)
                Console.WriteLine("Wall " + wall.Start + " to " + wall.End + ", normal " + wall.Normal);
            Console.WriteLine("Min " + polygon.Min + ", Max " + polygon.Max);

            // The game is disposed once Run returns.
            using (ExampleGame game = new ExampleGame())
                game.Run();
        }
    }
}
