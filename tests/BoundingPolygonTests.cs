/*
 * Tests polygons read through XmlSerializer and then passed to BuildWalls. For a rectangle they
 * check that walls join consecutive points and close back to the first, and they check each wall's
 * normal and the bounds. They also check that serializing writes back only the point elements.
 * They then cover the two-point and one-point cases.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using AvatarLegendData.AI;
using Microsoft.Xna.Framework;
using Xunit;

namespace AvatarLegendData.Tests
{
    public class BoundingPolygonTests
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(BoundingPolygon));

        /// <summary>
        /// Same order as Main: deserialize first, then BuildWalls.
        /// </summary>
        static BoundingPolygon Read(string xml)
        {
            BoundingPolygon polygon = (BoundingPolygon)Serializer.Deserialize(new StringReader(xml));
            polygon.BuildWalls();
            return polygon;
        }

        [Fact]
        public void LoadedRectangleGetsClosedWallsNormalsAndBounds()
        {
            BoundingPolygon polygon = Read("<BoundingPolygon>" +
                "<P><X>0</X><Y>0</Y></P><P><X>4</X><Y>0</Y></P>" +
                "<P><X>4</X><Y>2</Y></P><P><X>0</X><Y>2</Y></P></BoundingPolygon>");

            Vector2[] corners = { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 2), new Vector2(0, 2) };
            // Each normal is the wall direction turned a quarter to the left: (4,0)→(4,2) has
            // direction (0,2), which gives (-1,0). For these counter-clockwise corners every
            // normal points inward.
            Vector2[] normals = { Vector2.UnitY, -Vector2.UnitX, -Vector2.UnitY, Vector2.UnitX };
            Assert.Equal(corners, polygon.Points);
            Assert.Equal(4, polygon.Walls.Count);
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(corners[i], polygon.Walls[i].Start);
                // The modulo makes the last wall run from (0,2) back to (0,0).
                Assert.Equal(corners[(i + 1) % 4], polygon.Walls[i].End);
                Assert.Equal(normals[i], polygon.Walls[i].Normal);
            }
            Assert.Equal(new Vector2(0, 0), polygon.Min);
            Assert.Equal(new Vector2(4, 2), polygon.Max);

            // Only the points go back out.
            StringWriter writer = new StringWriter();
            Serializer.Serialize(writer, polygon);
            XElement root = XElement.Parse(writer.ToString());
            Assert.Equal(new[] { "P", "P", "P", "P" }, root.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void TwoPointsGiveOneWallAndOnePointNone()
        {
            BoundingPolygon two = Read("<BoundingPolygon><P><X>1</X><Y>1</Y></P><P><X>3</X><Y>1</Y></P></BoundingPolygon>");
            // Two points give one wall only, with no second wall closing back to the start.
            Wall2D wall = Assert.Single(two.Walls);
            Assert.Equal(new Vector2(1, 1), wall.Start);
            Assert.Equal(new Vector2(3, 1), wall.End);

            BoundingPolygon one = Read("<BoundingPolygon><P><X>1</X><Y>1</Y></P></BoundingPolygon>");
            Assert.Empty(one.Walls);
            // A lone point leaves Min above Max on both axes, an inverted box, rather than Min =
            // Max = the point.
            Assert.True(one.Min.X > one.Max.X && one.Min.Y > one.Max.Y);
        }
    }
}
