/*
 * Draws an auto block as a row of coloured bars along its length and sizes a box collider to cover
 * it. Awake creates the mesh and its builder, so Triangulate must be called after it. Each
 * Triangulate call clears the whole mesh and rebuilds it from the block's current state.
 */
using System.Collections.Generic;
using Game.Railroad;
using JetBrains.Annotations;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Game.Board
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class AutoBlockMesh : MonoBehaviour
    {
        private Mesh mesh;

        private BoxCollider customCollider;
        private PolylineMeshBuilder meshBuilder;

        private void Awake()
        {
            GetComponent<MeshFilter>().mesh = mesh = new Mesh();
            customCollider = gameObject.GetComponent<BoxCollider>();
            meshBuilder = new PolylineMeshBuilder(mesh, TrackMetrics.TrackWidth);
            mesh.name = "AutoBlock Mesh";
        }
        
        public void Triangulate(BoardAutoBlock boardAutoBlock)
        {
            // Spacing of Blocks
            float blockGap = 40f; 

            Vector3 blockSpacing = new Vector3(blockGap,0,0);
            // Each bar's length is what remains after a 40-unit gap before, between and after the
            // bars, split evenly. For example, length 400 with 3 blocks gives (400 - 160) / 3 =
            // 80, so the bars span 40–120, 160–240 and 280–360.
            Vector3 blockScale = new Vector3((boardAutoBlock.LengthVector.x - (blockGap*(boardAutoBlock.AutoBlock.BlocksCount + 1)))/boardAutoBlock.AutoBlock.BlocksCount, 0, 0);
            meshBuilder.Clear();
         
            Vector3  blockStart = blockSpacing;
            Vector3  blockEnd = blockStart + blockScale;
            for (int i = 0; i < boardAutoBlock.AutoBlock.BlocksCount; i++)
            {
                meshBuilder.AddSegment(new List<Vector3>() {blockStart, blockEnd}, boardAutoBlock.BlockColor(i, boardAutoBlock));
                blockStart = blockEnd + blockSpacing;
                blockEnd = blockStart + blockScale;
            }
            meshBuilder.Finish();
            Vector3 size = GetComponent<Renderer>().bounds.size;
            size.y += 80;
            customCollider.center = Vector3.Lerp(Vector3.zero, boardAutoBlock.LengthVector, 0.5f);
            customCollider.size = size;
        }
        
        
    }
}
