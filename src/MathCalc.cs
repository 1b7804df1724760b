/*
 * Vector arithmetic and 2D point-in-polygon tests, with float comparisons that allow a small
 * tolerance. Triangle uses these helpers to compute areas and to check whether vertices lie inside
 * a room outline and its height band. PointInPolygon is an even-odd crossing test.
 */
using System;
using X3g.Plugin;

namespace Acoustics
{
    public static class MathCalc
    {
        /// <summary>
        /// Absolute tolerance used by Equal and by Triangle.HasVertex. It is a writable static
        /// field, so changing it affects both.
        /// </summary>
        public static float EPSILON = 0.000001f;


        public static GeVec3f CrossProduct(GeVec3f point1, GeVec3f point2)
        {
            return new GeVec3f(
                        point1.y * point2.z - point2.y * point1.z,
                        point1.z * point2.x - point2.z * point1.x,
                        point1.x * point2.y - point2.x * point1.y
            );
        }

        public static float DotProduct(GeVec3f point1, GeVec3f point2)
        {
            return point1.x * point2.x + point1.y * point2.y + point1.z * point2.z;
        }

        public static bool PointInPolygon(GeVec2f point, GeVec2f[] polygon)
        {
            return PointInPolygon(point.x, point.y, polygon);
        }

        public static bool PointInPolygon2(Single px, Single py, GeVec2f[] polygon)
        {
            GeVec2f point_1, point_2;

            bool c = false;

            if (polygon.Length < 3) return c;

            GeVec2f last_point = new GeVec2f(polygon[polygon.Length - 1].x, polygon[polygon.Length - 1].y);

            for (int i = 0; i < polygon.Length; i++)
            {
                GeVec2f current_point = new GeVec2f(polygon[i].x, polygon[i].y);
                if (current_point.x > last_point.x)
                {
                    point_1 = last_point;
                    point_2 = current_point;
                }
                else
                {
                    point_1 = current_point;
                    point_2 = last_point;
                }

                // An edge counts when px lies in its half-open x-span and the point is below the
                // edge line, so each toggle marks a crossing of an upward ray.
                if (current_point.x < px == (px <= last_point.x) && (py - point_1.y) * (point_2.x - point_1.x) < (point_2.y - point_1.y) * (px - point_1.x))
                {
                    c = !c;
                }

                last_point = current_point;
            }

            return c;
        }

        public static bool PointInPolygon(float px, float py, GeVec2f[] polygon)
        {
            bool isInside = false;
            if (polygon.Length < 3) return false;

            //Casting ray: x + iy + ti : t > 0
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                // An edge counts only when py lies in its half-open y-range, with the lower end
                // included. A vertex on the ray is therefore counted once, and horizontal edges
                // never reach the division.
                if (((polygon[i].y <= py) && (py < polygon[j].y)) ||
                   ((polygon[j].y <= py) && (py < polygon[i].y)))
                {
                    // Toggles when the edge's x at height py is right of px. For the square
                    // (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the right edge passes, so
                    // the result is true.
                    if (px - polygon[i].x < (polygon[j].x - polygon[i].x) * (py - polygon[i].y) / (polygon[j].y - polygon[i].y))
                        isInside = !isInside;
                }

            }

            return isInside;
        }

        public static bool Equal(float p1, float p2)
        {
            return Math.Abs(p1 - p2) < EPSILON;
        }

        public static bool LesserEqual(float p1, float p2)
        {
            // The tolerance lets 2.0000005 count as at most 2.
            return p1 <= p2 || Equal(p1, p2);
        }

        public static bool GreaterEqual(float p1, float p2)
        {
            return p1 >= p2 || Equal(p1, p2);
        }
    }
}
