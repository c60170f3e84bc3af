/*
 * Builds a track's visible strip mesh and its trigger colliders. Each Triangulate overload feeds
 * points, shifted into the owning board track's local frame, to a PolylineMeshBuilder, then calls
 * TriangulateFinish. TriangulateFinish adds one box trigger per segment between consecutive track
 * points, but only when none exist yet. ClearColliders empties the list so the next triangulation
 * rebuilds them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Game.Board
{
	[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
	public class TrackMesh : MonoBehaviour
	{
		/// <summary>
		/// Colliders built by TriangulateFinish; a non-empty list makes later calls skip rebuilding
		/// until ClearColliders runs.
		/// </summary>
		readonly List<BoxCollider> colliders = new List<BoxCollider>();
		private Mesh mesh;
		private PolylineMeshBuilder meshBuilder;
		private BoardTrack boardTrack;


        private void Awake()
		{
			GetComponent<MeshFilter>().mesh = mesh = new Mesh();
			meshBuilder = new PolylineMeshBuilder(mesh, TrackMetrics.TrackWidth);
			mesh.name = "Track Mesh";
			boardTrack = GetComponentInParent<BoardTrack>();
		}

		public void Triangulate(BoardTrack boardTrack)
		{
			// Points are made relative to the track's position before the builder gets them.
			meshBuilder.Triangulate(NormalizePoints(boardTrack, boardTrack.TrackPoints), boardTrack.CurrentColor);
            TriangulateFinish(boardTrack);
	    }

	    public void Triangulate(BoardTrack boardTrack, Bounds bounds)
	    {
	        // Zero-size bounds means there is nothing to leave a gap for, so the whole track is
	        // drawn as one strip.
	        if (bounds.size == Vector3.zero)
	        {
	            Triangulate(boardTrack);
	            return;
	        }

	        var originalPoints = boardTrack.TrackPoints;
	        if (originalPoints.Count != 2)
	        {
	            throw new System.Exception("Text can be only on straight track.");
	        }

	        // Extra margin on each side of the bounds. With center x 100 and extents x 30, the
	        // strip stops at x 50 and resumes at x 150.
	        const float customTextBoundsExtents = 20f;

            var pointsBeforeText = new List<Vector3>()
        	        {
        	            originalPoints[0]
        	        };
	        
            var beforeText = originalPoints[0];
	        // Only x is replaced, so the gap edge keeps the y and z of the start point; the gap
	        // assumes the track runs along x.
	        beforeText.x = bounds.center.x - bounds.extents.x - customTextBoundsExtents;
            pointsBeforeText.Add(beforeText);

	        var pointsAfterText = new List<Vector3>();
	        
            var afterText = originalPoints[1];
	        afterText.x = bounds.center.x + bounds.extents.x + customTextBoundsExtents;
            pointsAfterText.Add(afterText);
	        pointsAfterText.Add(originalPoints[1]);

            // The builder is cleared, both pieces are added as separate segments, and Finish is
            // called, leaving a gap between them.
            meshBuilder.Clear();
            meshBuilder.AddSegment(NormalizePoints(boardTrack, pointsBeforeText), boardTrack.CurrentColor);
            meshBuilder.AddSegment(NormalizePoints(boardTrack, pointsAfterText), boardTrack.CurrentColor);
            meshBuilder.Finish();
            TriangulateFinish(boardTrack);
        }


        private void TriangulateFinish(BoardTrack boardTrack)
		{
            // Returns early when colliders already exist or there is no segment (fewer than two
            // points).
            if (colliders.Any() || boardTrack.TrackPoints.Count <= 1)
		    {
                return;
		    }

		    for (var i = 0; i < boardTrack.TrackPoints.Count - 1; i++)
		    {
		        var go = new GameObject("trackCollider:" + boardTrack.Track.Name + ":" + i);
		        var p2 = boardTrack.TrackPoints[i + 1];
		        var p1 = boardTrack.TrackPoints[i];
		        go.transform.parent = transform;
		        var col = go.AddComponent<BoxCollider>();
		        // Position is set after parenting and uses the raw track points, so it is a world
		        // position at the segment midpoint.
		        go.transform.position = Vector3.Lerp(p1, p2, 0.5f);
		        // Zero width, 8 units high, and as long as the segment; the rotation below points
		        // the box's z axis along it.
		        col.size = new Vector3(0, 8f, Vector3.Distance(p1, p2));
		        col.isTrigger = true;
		        var dir = Quaternion.LookRotation(p2 - p1);
		        col.transform.rotation = dir;

		        colliders.Add(col);
		    }
		}

        private static List<Vector3> NormalizePoints(Component boardTrack, IEnumerable<Vector3> points)
		{
		    // This subtracts the track's world position only; it does not account for rotation or
		    // scale.
		    return points.Select(point => point - boardTrack.transform.position).ToList();
        }

		public void ClearColliders()
		{
            foreach (var boxCollider in colliders)
		    {
		        // The whole child object is removed, not just the component.
		        DestroyImmediate(boxCollider.gameObject);
		    }
		    colliders.Clear();
		}
    }
}
