/*
 * Frames the board camera in two ways: ResetCamera fits the whole board from the combined bounds
 * of all its renderers, and FocusCameraToObjects fits a chosen set of railroad nodes. The two
 * raycast methods set the physics raycaster's event mask to hit no layers or all layers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game
{
    public class CameraController : MonoBehaviour
    {
        public BoardCamera BoardCamera;
        public Board.GameBoard GameBoard;
        public PhysicsRaycaster PhysicsRaycaster;

        public void ResetCamera()
        {
            var bounds = new Bounds();
            var first = true;
            foreach (var renderer in GameBoard.GetComponentsInChildren<Renderer>())
            {
                // The first renderer seeds the bounds so the default box at the origin is not
                // included. With no renderers, the default box is used as it is.
                if (first)
                {
                    bounds = renderer.bounds;
                    first = false;
                }
                bounds.Encapsulate(renderer.bounds);
            }

            if (Camera.main != null)
            {
                BoardCamera.ZoomToDisplayWhole(3532);
                BoardCamera.ZoomToBound(bounds);
            }
        }

        public void FocusCameraToObjects(List<Railroad.Node> nodes)
        {
            var bounds = new Bounds();
            var first = true;
            foreach (var node in nodes)
            {
                if (node.GetBoardNode() != null)
                {
                    if (first)
                    {
                        bounds = node.GetBoardNode().GetBounds();
                        first = false;
                    }                    
                    bounds.Encapsulate(node.GetBoardNode().GetBounds());
                }
            }

            // Leaves the camera unchanged when none of the nodes has a board node.
            if (!first)
                BoardCamera.ZoomToBound(bounds);
        }

        public void SetRaycastForGrid()
        {
            PhysicsRaycaster.eventMask = 0;
        }

        public void ResetRaycast()
        {
            PhysicsRaycaster.eventMask = -1;
        }
    }
}
