/*
 * Holds a polygon as an ordered list of points, serialized as XML elements named P, and derives
 * from it edge segments with perpendicular normals plus an axis-aligned bounding box. Walls, Min
 * and Max are not serialized, so BuildWalls must run after the points are loaded or changed and
 * before those fields are read.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace AvatarLegendData.AI
{
    public class BoundingPolygon
    {
        [XmlElement("P")]
        public List<Vector2> Points;

        [XmlIgnore]
        public List<Wall2D> Walls;

        [XmlIgnore]
        public Vector2 Min;
        [XmlIgnore]
        public Vector2 Max;

        public BoundingPolygon()
        {
            Points = new List<Vector2>();
            Walls = new List<Wall2D>();
        }

        public void BuildWalls()
        {
            // Start from inverted extremes so the first point compared replaces them; with fewer
            // than two points they stay inverted, leaving Min above Max.
            Min = new Vector2(float.MaxValue);
            Max = new Vector2(float.MinValue);

            Walls.Clear();
            if (Points.Count <= 1)
                return;

            // Consecutive pairs touch every point, so Min and Max span all points once there are
            // at least two.
            for (int i = 1; i < Points.Count; i++)
            {
                Vector2 p1 = Points[i - 1];
                Vector2 p2 = Points[i];

                Walls.Add(new Wall2D(p1, p2));

                if (p1.X < Min.X)
                    Min.X = p1.X;
                if (p2.X < Min.X)
                    Min.X = p2.X;

                if (p1.X > Max.X)
                    Max.X = p1.X;
                if (p2.X > Max.X)
                    Max.X = p2.X;

                if (p1.Y < Min.Y)
                    Min.Y = p1.Y;
                if (p2.Y < Min.Y)
                    Min.Y = p2.Y;

                if (p1.Y > Max.Y)
                    Max.Y = p1.Y;
                if (p2.Y > Max.Y)
                    Max.Y = p2.Y;
            }

            // Only three or more points get the closing last-to-first wall; two points give a
            // single open segment.
            if (Points.Count > 2)
                Walls.Add(new Wall2D(Points[Points.Count - 1], Points[0]));
        }
    }

    public class Wall2D
    {
        public Vector2 Start;
        public Vector2 End;
        public Vector2 Normal;

        public Wall2D()
        {
        }

        public Wall2D(Vector2 start, Vector2 end)
        {
            Start = start;
            End = end;
            CalculateNormal();
        }

        /// <summary>
        /// The normal is the unit edge direction turned a quarter turn counterclockwise: from (0,0)
        /// to (2,0) the edge is (1,0) and Normal is (0,1).
        /// </summary>
        private void CalculateNormal()
        {
            Vector2 edge = Vector2.Normalize(Vector2.Subtract(End, Start));
            Normal.X = -edge.Y;
            Normal.Y = edge.X;
        }
    }
}
