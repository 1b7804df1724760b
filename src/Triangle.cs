/*
 * Represents a triangle as three vertices. It supports area measurement, rescaling, containment in
 * a room outline and height band, and matching another triangle by vertex positions within
 * MathCalc.EPSILON.
 */
using X3g.Plugin;

namespace Acoustics
{
	public class Triangle
	{
		public GeVec3f[] V = new GeVec3f[3];

		public Triangle(GeVec3f v1, GeVec3f v2, GeVec3f v3) {
			V[0] = v1;
			V[1] = v2;
			V[2] = v3;
		}


		public Triangle(GeVec3f[] v) {
			V[0] = v[0];
			V[1] = v[1];
			V[2] = v[2];
		}

		/// <summary>
		/// Reads the entries at startIndex through startIndex+2, as the furniture loop does with a
		/// flat vertex list.
		/// </summary>
		public Triangle(GeVec3f[] v, int startIndex) {
			V[0] = v[startIndex];
			V[1] = v[startIndex + 1];
			V[2] = v[startIndex + 2];
		}

		public GeVec3f GetNormal()
        {
			// The cross product of (V1−V0) and (V1−V2) has a length of twice the area. For
			// (0,0,0),(1,0,0),(0,1,0) it is (0,0,−1), so GetArea returns 0.5.
			var u = new GeVec3f(V[1].x - V[0].x, V[1].y - V[0].y, V[1].z - V[0].z);
			var v = new GeVec3f(V[1].x - V[2].x, V[1].y - V[2].y, V[1].z - V[2].z);
			return MathCalc.CrossProduct(u, v);
        }

		public float GetArea()
        {
			GeVec3f normal = GetNormal();
            return normal.Length / 2;
        }

		public bool IsInside(float floor, float ceil, GeVec2f[] polygon)
        {
            foreach (GeVec3f vec in V)
            {
				// Each vertex must pass both tests, so a triangle that crosses the boundary is
				// rejected whole.
				if (!(MathCalc.GreaterEqual(vec.z, floor) && MathCalc.LesserEqual(vec.z, ceil)))
					return false;

				if (!MathCalc.PointInPolygon(vec.x, vec.y, polygon))
					return false;
            }

			return true;
        }

        public bool HasVertex(GeVec3f vertex)
        {
			return HasVertex(vertex, MathCalc.EPSILON);
        }

		public bool HasVertex(GeVec3f vertex, float tol)
        {
			return V[0].IsSame(vertex, tol) || V[1].IsSame(vertex, tol) || V[2].IsSame(vertex, tol);
        }

		public bool IsSame(Triangle other)
        {
			// The match ignores vertex order, so the same vertices in any order count as the same
			// triangle.
			return other.HasVertex(V[0]) && other.HasVertex(V[1]) && other.HasVertex(V[2]);
        }

		public void Scale(float factor)
        {
			V[0] *= factor;
			V[1] *= factor;
			V[2] *= factor;
        }
	}
}
