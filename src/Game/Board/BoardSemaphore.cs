/*
 * Pooled board sprite for a railroad semaphore: it places itself from a grid point, mirrors its
 * sprite and glow to the semaphore's direction, and repaints from the semaphore's type, acting
 * flag, active flag and allocation state together with its own visual state. Each state method
 * sets State, enables or disables the box collider and then calls Refresh, which picks the sprite,
 * the sprite colour and the glow. Pointer hover switches between Normal and the route highlight.
 * Awake must run before any other call, because it caches the renderer, the collider and the
 * shared palette from GameController.Current.
 */
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board {
    /// <summary>
    /// Board game object for semaphore.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(BoxCollider))]
    public class BoardSemaphore : Pool.PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler {
        private SpriteRenderer spriteRenderer;
        private Colors colors;
        private BoxCollider boxCollider;
        public SpriteRenderer Glow;

        public Sprite AutoSemaphoreSprite;
        public Sprite ShuntingSemaphoreSprite;
        public Sprite NotActingSemaphoreSprite;
        public Sprite ManualSemaphoreSprite;


        [SerializeField]
        public global::Game.Railroad.Semaphore Semaphore;

        /// <summary>
        /// World position derived from Point by GameBoard.ScalePoint; it places the transform and
        /// is what GetPosition returns.
        /// </summary>
        private Vector3 ScaledPoint { get; set; }
        public Vector2 Point { get; private set; }
        public VisualState State { get; private set; }
        private float colliderCenterX;

        public void Awake() {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            boxCollider = GetComponentInChildren<BoxCollider>();
            colors = GameController.Current.Colors;
            colliderCenterX = boxCollider.center.x;
        }

        /// <summary>
        /// Updates direction, so the semaphore knows which when to display
        /// </summary>
        public void UpdateDirection() {
            // A west-facing semaphore is mirrored and its glow moved to the positive x offset; any
            // other direction uses the unflipped sprite and the negated offset. The offset size
            // depends only on whether the type is Auto; all other types share the manual offset.
            if (Semaphore.Direction == RailroadDirection.West) {
                spriteRenderer.flipX = true;
                Glow.flipX = true;
                var glowTransform = Glow.transform;
                var localPosition = glowTransform.localPosition;
                localPosition = new Vector3(Semaphore.Type == global::Game.Railroad.Semaphore.SemaphoreType.Auto ? SemaphoreMetrics.GlowOffsetXAuto : SemaphoreMetrics.GlowOffsetXManual, localPosition.y, localPosition.z);
                // localPosition is a struct copy, so it has to be written back to the transform
                // for the move to take effect.
                glowTransform.localPosition = localPosition;
            } else {
                spriteRenderer.flipX = false;
                Glow.flipX = false;
                var glowTransform = Glow.transform;
                var localPosition = glowTransform.localPosition;
                localPosition = new Vector3(Semaphore.Type == global::Game.Railroad.Semaphore.SemaphoreType.Auto ? -SemaphoreMetrics.GlowOffsetXAuto : -SemaphoreMetrics.GlowOffsetXManual, localPosition.y, localPosition.z);
                glowTransform.localPosition = localPosition;
            }

            // Repaints so the new orientation and glow position show at once.
            Refresh();
        }

        public void InitSemaphore(Vector2 point) {
            // Signals are lifted by an elevation of 0.12, switches by 0.3.
            ScaledPoint = GameBoard.ScalePoint(point, SemaphoreMetrics.SemaphoreElevation);
            // Both the raw grid point and the scaled world point are kept; only the scaled one
            // positions the transform.
            Point = point;

            transform.position = ScaledPoint;

        }

        public void Refresh() {
            // A pooled instance may have no semaphore assigned yet, and then nothing is updated.
            if (Semaphore == null){
                return;
            }
            // Update Glow
            Glow.gameObject.SetActive(Semaphore.Active && Semaphore.IsActing);
            Glow.color = DetermineGlowColor();


            //Update Sprite Renderer
            spriteRenderer.enabled = true;
            spriteRenderer.color = DetermineColor();
            // A non-acting semaphore shows its own sprite whatever its type; otherwise Auto and
            // Shunting have dedicated sprites and every other type falls back to the manual
            // sprite.
            if (!Semaphore.IsActing) {
                spriteRenderer.sprite = NotActingSemaphoreSprite;
            } else {
                switch (Semaphore.Type) {
                    case global::Game.Railroad.Semaphore.SemaphoreType.Auto:
                        spriteRenderer.sprite = AutoSemaphoreSprite;
                        break;
                    case global::Game.Railroad.Semaphore.SemaphoreType.Shunting:
                        spriteRenderer.sprite = ShuntingSemaphoreSprite;
                        break;
                    default:
                        spriteRenderer.sprite = ManualSemaphoreSprite;
                        break;
                }
            }
        }

        public bool IsHighlighted() {
            return State == VisualState.HighlightedForRouteDestination;
        }

        public Vector3 GetPosition() {
            return ScaledPoint;
        }

        public void Hide() {
            State = VisualState.Hidden;
            // Disabling the collider stops a hidden semaphore from receiving pointer hits; every
            // other state method turns it back on.
            boxCollider.enabled = false;
            Refresh();
        }

        public void PossibleToBuy() {
            State = VisualState.PossibleToBuy;
            boxCollider.enabled = true;
            Refresh();
        }

        public void PossibleToRoute() {
            State = VisualState.PossibleRouteDestination;
            boxCollider.enabled = true;
            Refresh();
        }

        public void HighlightForRoute() {
            State = VisualState.HighlightedForRouteDestination;
            boxCollider.enabled = true;
            Refresh();
        }

        public void HighlightForBuild() {
            State = VisualState.HighlightedForBuy;
            boxCollider.enabled = true;
            Refresh();
        }

        public void Deselect() {
            State = VisualState.Normal;
            boxCollider.enabled = true;
            Refresh();
        }

        public void Select() {
            State = VisualState.Selected;
            boxCollider.enabled = true;
            Refresh();
        }

        public void Clear() {
            // The assigned semaphore is destroyed before the board object goes back to the pool.
            Destroy(Semaphore);
            ReturnToPool();
        }

        /// <summary>
        /// Set the name of the semaphore
        /// </summary>
        /// <inheritdoc />
        public void SetName(string nodeName) {
            name = nodeName;
        }

        public Bounds GetBounds() {
            return spriteRenderer.bounds;
        }

        public void OnPointerEnter(PointerEventData eventData) {
            // Hover highlights only an active, free semaphore in Normal state, so it never
            // replaces a selection, build or route-candidate state.
            if (Semaphore.Active && State == VisualState.Normal && Semaphore.AllocationState == Node.State.Free) {
                HighlightForRoute();
            }
        }

        public void OnPointerExit(PointerEventData eventData) {
            // Only the hover highlight is undone; other states stay after the pointer leaves.
            if (State == VisualState.HighlightedForRouteDestination) {
                Deselect();
            }
        }

        /// <summary>
        /// The visual state picks the colour (in Normal, Allocated gives AllocatedColor and any
        /// other allocation state the default), then an inactive semaphore turns NonActiveColor
        /// unless the state is HighlightedForBuy, PossibleToBuy or Hidden. For example, an inactive
        /// selected semaphore shows NonActiveColor, while an inactive one offered for purchase
        /// shows PossibleBuildColor.
        /// </summary>
        private Color DetermineColor() {
            if (Semaphore == null){
                return colors.DefaultColor;
            }

            var color = this.colors.DefaultColor;
            var changeIfNotActive = true;
            switch (State) {
                case VisualState.Normal:
                    switch (Semaphore.AllocationState) {
                        case Node.State.Allocated:
                            color = this.colors.AllocatedColor;
                            break;
                        default:
                            color = this.colors.DefaultColor;
                            break;
                    }
                    break;
                case VisualState.Selected:
                    color = this.colors.SemaphoreSelectedColor;
                    break;
                case VisualState.PossibleRouteDestination:
                    color = this.colors.PossibleColor;
                    break;
                case VisualState.HighlightedForRouteDestination:
                    color = this.colors.HighlightedColor;
                    break;
                case VisualState.HighlightedForBuy:
                    color = this.colors.HighlightedColor;
                    changeIfNotActive = false;
                    break;
                case VisualState.PossibleToBuy:
                    color = this.colors.PossibleBuildColor;
                    changeIfNotActive = false;
                    break;
                case VisualState.Hidden:
                    color = this.colors.NonActiveColor;
                    changeIfNotActive = false;
                    break;
            }

            if (changeIfNotActive && !Semaphore.Active) {
                return this.colors.NonActiveColor;
            }

            return color;
        }

        /// <summary>
        /// The glow is AllocatedColor only when allocated; free, occupied and shunting states all
        /// use OccupiedColor.
        /// </summary>
        private Color DetermineGlowColor() {
            switch (Semaphore.AllocationState) {
                case Node.State.Allocated:
                    return colors.AllocatedColor;
                default:
                    return colors.OccupiedColor;
            }
        }
    }
}
