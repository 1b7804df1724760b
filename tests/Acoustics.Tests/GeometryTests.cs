/*
 * Checks the plug-in's geometry helpers directly. Both point-in-polygon variants must handle a
 * concave outline, and a triangle must lie between floor and ceiling within the outline. Triangle
 * comparison must ignore a rotation of the vertices, and area must be half the cross product's
 * length.
 */
using System;
using X3g.Plugin;
using Xunit;

namespace Acoustics.Tests
{
    public class GeometryTests
    {
        private static readonly GeVec2f[] Square =
            { new GeVec2f(0, 0), new GeVec2f(4, 0), new GeVec2f(4, 4), new GeVec2f(0, 4) };

        [Fact]
        public void PointInPolygonFollowsConcaveOutlines()
        {
            // A U shape: two arms with a notch between them at 2 < x < 4, y > 2.
            GeVec2f[] u =
            {
                new GeVec2f(0, 0), new GeVec2f(6, 0), new GeVec2f(6, 6), new GeVec2f(4, 6),
                new GeVec2f(4, 2), new GeVec2f(2, 2), new GeVec2f(2, 6), new GeVec2f(0, 6)
            };
            // Both implementations must give the same answers. (1,5) lies in the left arm and
            // (5,1) in the base. (3,4) lies in the notch, and (7,1) lies right of the outline.
            foreach (Func<float, float, GeVec2f[], bool> inside in
                     new Func<float, float, GeVec2f[], bool>[] { MathCalc.PointInPolygon, MathCalc.PointInPolygon2 })
            {
                Assert.True(inside(1, 5, u));
                Assert.True(inside(5, 1, u));
                Assert.False(inside(3, 4, u));
                Assert.False(inside(7, 1, u));
                // A two-point outline encloses nothing.
                Assert.False(inside(1, 1, new[] { new GeVec2f(0, 0), new GeVec2f(2, 2) }));
            }
        }

        [Fact]
        public void TriangleIsInsideBetweenFloorAndCeilingWithinTheOutline()
        {
            // Heights half an EPSILON beyond floor and ceiling still count as inside.
            float below = -MathCalc.EPSILON / 2, above = 2.5f + MathCalc.EPSILON / 2;
            Assert.True(new Triangle(new GeVec3f(1, 1, below), new GeVec3f(3, 1, above), new GeVec3f(1, 3, 0)).IsInside(0, 2.5f, Square));
            // A vertex 0.1 above the ceiling rejects the triangle.
            Assert.False(new Triangle(new GeVec3f(1, 1, 0), new GeVec3f(3, 1, 2.6f), new GeVec3f(1, 3, 0)).IsInside(0, 2.5f, Square));
            // A single vertex outside the outline, at x = 5, rejects the triangle.
            Assert.False(new Triangle(new GeVec3f(1, 1, 0), new GeVec3f(5, 1, 0), new GeVec3f(1, 3, 0)).IsInside(0, 2.5f, Square));
        }

        [Fact]
        public void TriangleIsSameInAnyVertexOrder()
        {
            GeVec3f a = new GeVec3f(0, 0, 0), b = new GeVec3f(3, 0, 0), c = new GeVec3f(0, 0, 4);
            Assert.True(new Triangle(a, b, c).IsSame(new Triangle(c, a, b)));
            // Moving one vertex by 1 in y makes the triangles differ.
            Assert.False(new Triangle(a, b, c).IsSame(new Triangle(a, b, new GeVec3f(0, 1, 4))));
        }

        [Fact]
        public void TriangleAreaIsHalfTheCrossProduct()
        {
            // The edges (3,0,0) and (0,0,4) have a cross product of length 12, half of which is 6.
            Assert.Equal(6f, new Triangle(new GeVec3f(0, 0, 0), new GeVec3f(3, 0, 0), new GeVec3f(0, 0, 4)).GetArea());
        }
    }
}
