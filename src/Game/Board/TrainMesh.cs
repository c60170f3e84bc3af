/*
 * Builds a train's coloured strip mesh from its track overlays and uses the same mesh as a convex
 * trigger collider. Triangulate redraws the strip and returns its bounds. OnTriggerEnter ends the
 * game when another train's mesh touches this one and the two trains share an occupied node that
 * is not in the shunting state.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using UnityEngine;


namespace Game.Board
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class TrainMesh : MonoBehaviour
    {
        private Mesh mesh;
        private MeshCollider meshCollider;
        private PolylineMeshBuilder meshBuilder;
        private Colors colors;
        private BoardTrain boardTrain;

        private void Awake()
        {
            colors = GameController.Current.Colors;
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            // The collider is added here and gets its mesh later, in Triangulate.
            meshCollider = gameObject.AddComponent<MeshCollider>();
            meshBuilder = new PolylineMeshBuilder(mesh, TrainMetrics.TrainHeight);
            mesh.name = "Train Mesh";
            boardTrain = GetComponentInParent<BoardTrain>();
        }

        public Bounds Triangulate(List<BoardTrain.TrackOverlay> trackOverlays, bool highlight)
        {
            meshBuilder.Clear();

            foreach (var trackOverlay in trackOverlays) {
                // Locomotives and passenger cars have their own colours; any other prototype gets
                // the cargo colour.
                var color = trackOverlay.Prototype is Locomotive ? colors.LocomotiveColor :
                    trackOverlay.Prototype is PassengerCar ? colors.PassangerCarColor : colors.CargoCarColor;

                // Highlighting takes precedence: a highlighted train in shunting mode gets only
                // the 0.6 blend toward the highlight colour, not the shunting tint.
                if (highlight) {
                    color = Color.Lerp(color, colors.HighlightedColor, 0.6f);
                } else if (boardTrain.Train.OperationMode == OperationMode.Shunting) {
                    color = Color.Lerp(color, colors.ShuntingColor, 0.4f);
                }

                meshBuilder.AddSegment(trackOverlay.Overlay, color);
            }
            meshBuilder.Finish();
            // This is assigned after Finish so the collider takes the new geometry.
            meshCollider.sharedMesh = mesh;
            meshCollider.convex = true;
            meshCollider.isTrigger = true;
            // These bounds are the mesh's own bounds, in this object's local space.
            return mesh.bounds;
        }


        private void OnTriggerEnter(Collider other)
        {
            var trainMesh = other.GetComponent<TrainMesh>();
            if (trainMesh == null)
            {
                return;
            }
            // Touching meshes alone is not a crash: the trains must also share an occupied node.
            var intersect = trainMesh.boardTrain.Train.OccupiedNodes.Intersect(boardTrain.Train.OccupiedNodes);
            var collision = intersect.FirstOrDefault();
            // Only the first common node is checked, so a shared node in the shunting state is
            // ignored.
            if (collision == null || collision.AllocationState == Railroad.Node.State.Shunting)
            {
                return;
            }
            GameController.Current.TrainCrashGameOver(boardTrain.Train.Schedule.ReportingNumber, trainMesh.boardTrain.Train.Schedule.ReportingNumber);
        }
    }
}
