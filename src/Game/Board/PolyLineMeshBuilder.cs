/*
 * Builds a flat ribbon mesh of fixed width along one or more polylines and writes it into a given
 * Unity Mesh. Geometry accumulates in the vertex, triangle and color lists: Clear empties them,
 * each AddSegment appends quads for one polyline, and Finish copies everything into the mesh.
 * Several segments can therefore form one mesh, and Triangulate runs all three steps for a single
 * polyline. A static helper also fits a trigger BoxCollider along one line segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Board
{
    public class PolylineMeshBuilder
    {
        private readonly Mesh managedMesh;
        private readonly float width;

        private List<Vector3> vertices = new List<Vector3>();
        private List<int> triangles = new List<int>();
        private List<Color> colors = new List<Color>();

        public PolylineMeshBuilder(Mesh managedMesh, float width)
        {
            this.managedMesh = managedMesh;
            this.width = width;
        }

        public void Triangulate(List<Vector3> polyline, Color color)
        {
            Clear();
            AddSegment(polyline, color);
            Finish();
        }

        public void Clear()
        {
            vertices.Clear();
            triangles.Clear();
            colors.Clear();
        }

        public void AddSegment(List<Vector3> polyline, Color color)
        {
            // Fewer than two input points add no quads.
            if (polyline.Count < 2) return;

            /** Remove double points in the polyline */
            polyline = polyline
                .Where((v, i) => (i == 0 || v != polyline[i - 1])).ToList();

            /** Build cross-sections with two vertices for each */

            var crossSections = new List<Vector3[]>();
            // Each point gets a cross-section of two vertices, one on either side. At interior
            // points the normal bisects the corner; at the two ends it is perpendicular to the
            // single segment.
            for (int i = 0; i < polyline.Count; ++i)
            {
                var point = polyline[i];

                /** Determine the segments */
                Vector3 segmentLeft = (i == 0) ? Vector3.zero : point - polyline[i - 1];
                // Both segment vectors point toward the current point, so at an interior point
                // their normalized sum lies along the corner's bisector.
                Vector3 segmentRight = (i == polyline.Count - 1) ? Vector3.zero : point - polyline[i + 1];

                Vector3 normal;
                if (segmentLeft == Vector3.zero)
                {
                    normal = new Vector3(-segmentRight.y, segmentRight.x, 0);
                }
                else if (segmentRight == Vector3.zero)
                {
                    normal = new Vector3(-segmentLeft.y, segmentLeft.x, 0);
                }
                else
                {
                    normal = Vector3.Normalize(segmentLeft) + Vector3.Normalize(segmentRight);
                }

                // On a straight interior run the two normalized vectors cancel out, so the
                // perpendicular of the right segment is used instead.
                if (normal == Vector3.zero)
                {
                    normal = new Vector3(-segmentRight.y, segmentRight.x, 0);
                }
                normal = Vector3.Normalize(normal);

                /** Determine length of the cross-section (based on angle) */
                var angle = (segmentLeft != Vector3.zero)
                    ? Vector3.Angle(segmentLeft, normal)
                    : Vector3.Angle(normal, segmentRight);
                // Half the width divided by the sine of the angle between segment and normal keeps
                // the ribbon's width constant through corners. Example: on a straight run the
                // angle is 90°, sin is 1, and the offset is width/2. At a right-angle corner the
                // angle is 45°, sin is about 0.707, and the offset is about 0.71 × width.
                var length = ((width / 2f) / (float)System.Math.Sin(angle / 180 * System.Math.PI));

                /** Make the cross-section and add it to the list */
                var first = point + normal * length;
                var second = point + normal * -length;
                crossSections.Add(new Vector3[] { first, second });
            }

            /** Triangulate */
            for (int i = 1; i < crossSections.Count; ++i)
            {
                // Each pair of consecutive cross-sections forms one quad per polyline segment.
                AddQuad(new List<Vector3>
                {
                    crossSections[i - 1][0],
                    crossSections[i - 1][1],
                    crossSections[i][0],
                    crossSections[i][1],
                }, color);
            }
        }

        public void Finish()
        {
            // Mesh.Clear comes first because Unity rejects a smaller vertex array while old
            // triangles still index higher vertices.
            managedMesh.Clear();
            managedMesh.vertices = vertices.ToArray();
            managedMesh.triangles = triangles.ToArray();
            managedMesh.colors = colors.ToArray();
            managedMesh.RecalculateNormals();
        }

        /// <summary>
        /// Adds a trigger BoxCollider and moves and rotates the whole gameObject. The box ends up
        /// centred on the segment, with its z axis running from first to next and its depth equal
        /// to the segment length.
        /// </summary>
        public static BoxCollider GetBoxCollider(Vector3 first, Vector3 next, GameObject gameObject)
        {
            var collider = gameObject.AddComponent<BoxCollider>();
            gameObject.transform.position = Vector3.Lerp(first, next, 0.5f);
            collider.size = new Vector3(96, 2, Vector3.Distance(first, next));
            collider.isTrigger = true;
            var rotateTo = Quaternion.LookRotation(next - first, Vector3.forward);
            collider.transform.rotation = rotateTo;
            return collider;
        }

        private void AddQuad(List<Vector3> corners, Color color)
        {
            // The three other corners are sorted by the sign of their angle around the first
            // corner about the z axis. In a convex quad they all lie within half a turn of it, so
            // this gives a consistent winding for the fan below.
            var pivot = corners.First();
            var comparer = new ClockwiseComparer(pivot);

            var clockwise = corners.Skip(1)
                .OrderBy(i => i, comparer)
                .ToList();

            AddQuad(pivot, clockwise[0], clockwise[1], clockwise[2], color);
        }

        private void AddQuad(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, Color color)
        {
            int vc = this.vertices.Count;
            this.vertices.Add(v1);
            this.vertices.Add(v2);
            this.vertices.Add(v3);
            this.vertices.Add(v4);
            // Two triangles fan out from the first vertex, (0,1,2) and (0,2,3), offset by the
            // vertex count before this quad.
            this.triangles.Add(vc);
            this.triangles.Add(vc + 1);
            this.triangles.Add(vc + 2);
            this.triangles.Add(vc);
            this.triangles.Add(vc + 2);
            this.triangles.Add(vc + 3);
            this.colors.Add(color);
            this.colors.Add(color);
            this.colors.Add(color);
            this.colors.Add(color);
        }

        private class ClockwiseComparer : IComparer<Vector3>
        {
            private readonly Vector3 pivot;

            public ClockwiseComparer(Vector3 pivot)
            {
                this.pivot = pivot;
            }

            public int Compare(Vector3 x, Vector3 y)
            {
                Vector3 p = x - pivot;
                Vector3 q = y - pivot;
                return Math.Sign(Vector3.SignedAngle(p, q, Vector3.forward));
            }
        }
    }
}
