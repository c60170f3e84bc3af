/*
 * Shows one auto block on the game board as a row of block bars, two direction arrows and an info
 * panel holding the train count, all placed relative to the block's start point. InitAutoBlock
 * sets the grid end points and must run before anything that reads LengthVector. Refresh chooses
 * the arrows, label and elevation from the visual state and the block's trains, then rebuilds the
 * bars through AutoBlockMesh, which calls back into BlockColor once per bar. A label click either
 * buys the block or cycles the detail panel through the trains in it, remembering the last one
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Node = Game.Railroad.Node;

namespace Game.Board
{
    public class BoardAutoBlock : BoardConnection
    {
        public UnityEngine.Vector2[] GridPoints { get; private set; }
        public UnityEngine.Vector3 LengthVector
        {
            get
            {
                // This is the vector from the block's current local position to its scaled end
                // point, so every child placement below is made relative to the start.
                return GameBoard.ScalePoint(GridPoints[1], 0) - transform.localPosition;
            }
        }

        public Game.Railroad.AutoBlock AutoBlock;
        
        public AutoBlockMesh AutoBlockMesh;
        public SpriteRenderer DirectionArrow1;
        public SpriteRenderer DirectionArrow2;
        public GameObject InfoPanel;
        public TextMeshProUGUI InfoPanelText;
        
        private List<Vector3> trackPoints;
        private Train.Train lastSelectedTrain = null;
        

        public void InitAutoBlock(Vector2 gridStartPoint, Vector2 gridEndPoint)
        {
            GridPoints = new Vector2[2];
            GridPoints[0] = gridStartPoint;
            GridPoints[1] = gridEndPoint;
            transform.localPosition = GameBoard.ScalePoint(GridPoints[0], 0);
            
            
            Vector3 labelPos = Vector3.Lerp(Vector3.zero, LengthVector, 0.5f);
            DirectionArrow1.transform.localPosition = new Vector3(labelPos.x - 70, labelPos.y, labelPos.z + 45);
            DirectionArrow2.transform.localPosition = new Vector3(labelPos.x + 70, labelPos.y, labelPos.z + 45);
            InfoPanel.transform.localPosition = new Vector3(labelPos.x, labelPos.y, labelPos.z + TrackMetrics.AutoBlockTextOffset);


        }

        void Awake()
        {            
            // Colors must be set before any Refresh, because BlockColor reads from it.
            Colors = GameController.Current.Colors;
            DirectionArrow1.gameObject.SetActive(false);
            DirectionArrow2.gameObject.SetActive(false);
            HideLabel();

        }
        protected override Game.Railroad.Connection Connection => AutoBlock;

        public override void Refresh()
        {
            // In buy and speed states the arrows are hidden and the label sits at the midpoint
            // with no z offset; its visibility is left as it was.
            if ((State == VisualState.HighlightedForBuy) ||
                (State == VisualState.PossibleToBuy) || 
                (State == VisualState.BySpeed))
            {
                DirectionArrow1.gameObject.SetActive(false);
                DirectionArrow2.gameObject.SetActive(false);
                PositionLabel(0);
            }
            else
            {
                 if (AutoBlock.Trains.Any())
                {
                    DirectionArrow1.gameObject.SetActive(true);
                    // Arrow direction follows the first listed train only: the arrows are
                    // unflipped when it heads East and flipped for any other direction.
                    DirectionArrow1.flipX = AutoBlock.Trains.First().Direction != RailroadDirection.East;
                    DirectionArrow2.gameObject.SetActive(true);
                 
                    DirectionArrow2.flipX = AutoBlock.Trains.First().Direction != RailroadDirection.East;
                    ShowLabel();
                    SetLabel(AutoBlock.Trains.Count.ToString());
                 }
                 else
                 {
                    DirectionArrow1.gameObject.SetActive(false);
                    DirectionArrow2.gameObject.SetActive(false);
                    HideLabel();
                 }
                 PositionLabel(TrackMetrics.AutoBlockTextOffset);
            }
            
            
            // The bars are rebuilt on every refresh so that their colours track which blocks hold
            // a train.
            AutoBlockMesh.Triangulate(this);
            
            // Elevation is chosen in priority order: highlighted states raise the block most, then
            // buy or route candidates and blocks that are allocated, occupied or shunting; after
            // that, inactive blocks sink below zero and everything else sits at zero.
            if (State == VisualState.HighlightedForBuy ||
                State == VisualState.HighlightedForRouteDestination ||
                State == VisualState.BySpeed)
            {
                SetElevation(0.1f);
            }
            else if (State == VisualState.PossibleToBuy ||
                     State == VisualState.PossibleRouteDestination ||
                     AutoBlock.AllocationState == Node.State.Allocated ||
                     AutoBlock.AllocationState == Node.State.Occupied |
                     AutoBlock.AllocationState == Node.State.Shunting)
            {
                SetElevation(0.05f);
            }
            else if (!AutoBlock.Active)
            {
                SetElevation(-0.1f);
            }
            else
            {
                SetElevation(0);
            }
        }
        
        private void PositionLabel(float zOffset)
        {
            Vector3 labelPos = Vector3.Lerp(Vector3.zero, LengthVector, 0.5f);
            if (InfoPanel.transform.localPosition.z ==  labelPos.z + zOffset)
            {
                return;
            }

            InfoPanel.transform.localPosition = new Vector3(labelPos.x, labelPos.y, labelPos.z + zOffset);
        }

        private void SetElevation(float elevation)
        {
            // This copies the world position, replaces z with the negated elevation and writes the
            // result back as the local position, so an elevation of 0.1 gives z = -0.1.
            var position = transform.position;
            position.z = -elevation;
            transform.localPosition = position;
        }

        public override Vector3 GetPosition()
        {
            return Vector3.Lerp(transform.position, transform.position + LengthVector, 0.5f);
        }

        public Color BlockColor(int blockIndex, BoardAutoBlock boardAutoBlock)
        {
            // A block holding a train always shows the occupied colour. Otherwise the connection's
            // current colour is used, except that an occupied current colour is replaced by the
            // allocated colour.
            if (boardAutoBlock.AutoBlock.TrainInBlock[blockIndex] != null)
            {
                return Colors.OccupiedColor;
            }
            if (CurrentColor != Colors.OccupiedColor)
            {
                return CurrentColor;
            }

            return Colors.AllocatedColor; // Just to change the color according to the latest train that has left the section.
        }


        void OnMouseEnter()
        {
            // Hovering highlights only an active block that is offered as a route destination, or
            // any block that is offered for purchase.
            if (AutoBlock.Active && State == VisualState.PossibleRouteDestination)
            {
                HighlightForRoute();
            }
            else if (State == VisualState.PossibleToBuy)
            {
                HighlightForBuild();
            }
        }

        void OnMouseExit()
        {
            // Leaving reverts a highlight to its candidate state; the route case also refreshes,
            // which redraws the arrows, label and elevation.
            if (State == VisualState.HighlightedForRouteDestination)
            {
                PossibleToRoute();
                Refresh();
            }
            else if (State == VisualState.HighlightedForBuy)
            {
                PossibleToBuy();
            }

        }
        
        public override void Clear()
        {
            Destroy(AutoBlock);
            ReturnToPool();
        }

        public override Bounds GetBounds()
        {
            return AutoBlockMesh.GetComponent<Renderer>().bounds;
        }

        
        [UsedImplicitly]
        public void LabelClicked()
        {
            // We clicked to the label, when buying something or in speed-buy, buy a block.
            if (State == VisualState.BySpeed  || State == VisualState.PossibleToBuy)
            {
                GameController.Current.BuyController.BuyNode(AutoBlock, true);
                return;
            }
            Train.Train train = null;
            var afterLast = false;
            // Clicking repeatedly cycles through the trains. It picks the first train after the
            // last one selected, and wraps round to the first train present.
            foreach ((int key, Train.Train value) in AutoBlock.TrainInBlock)
            {
                if (value == null)
                {
                    continue;
                }
                
                if (value==lastSelectedTrain)
                {
                    afterLast = true;
                    // The last train is kept as a fallback for when it is the only one, so
                    // repeated clicks keep showing it.
                    train ??= value;
                }
                else if (afterLast || train == null)
                {
                    train = value;
                    if (afterLast) break;
                }
            }

            // Nothing happens when every block is empty.
            if (train == null)
            {
                return;
            }
            lastSelectedTrain = train;
            GameController.Current.DetailPanel.ShowTrain(train, true);
        }


        public override void ShowLabel()
        {
            InfoPanel.gameObject.SetActive(true);
        }

        public override void HideLabel()
        {
            InfoPanel.gameObject.SetActive(false);
        }

        public override void SetLabel(string standardLabel)
        {
            SetLabel(standardLabel, null);
        }

        public override void SetLabel(string standardLabel, string onHoverLabel)
        {
            this.standardLabel = standardLabel;
            this.onHoverLabel = onHoverLabel;
                
            InfoPanelText.text =  standardLabel;
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            if (onHoverLabel == null)
            {
                return;
            }
            this.InfoPanelText.SetText(onHoverLabel);

        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            this.InfoPanelText.SetText(standardLabel);
        }
    }
}
