/*
 * Drives an orthographic main camera over the board. Update reads the scroll wheel to step the
 * zoom and the Horizontal/Vertical axes to pan, and every position it sets passes through
 * PixelPerfectPosition. Zoom is kept to whole track pixel levels, where orthographic size is 4 ×
 * screen height / level. The snap grid for x and y depends on that level, so each zoom step is
 * followed by a re-snap. SavedBoardCamera copies the raw position and size out and back without
 * snapping.
 */
using System;
using UnityEngine;
using InputControl;

public class BoardCamera : MonoBehaviour {

    public float moveSpeedMinZoom, moveSpeedMaxZoom;

    private int? trackPixelHeight;
    private Camera mainCamera;

    private void Awake() {
        mainCamera = Camera.main;
    }

    private float Zoom {
        get { return mainCamera.orthographicSize; }
        set { mainCamera.orthographicSize = value; }
    }

    private Vector3 CameraPosition {
        get { return mainCamera.transform.position; }
        set { mainCamera.transform.position = value; }
    }

    private void Update() {
        float zoomDelta = Input.GetAxis("Mouse ScrollWheel");
        // Scroll input is ignored while the pointer is over UI.
        if (zoomDelta != 0f && !InputController.IsMouseOverUI()) {
            AdjustZoom(zoomDelta);
        }

        float xDelta = Input.GetAxis("Horizontal");
        float zDelta = Input.GetAxis("Vertical");
        if (xDelta != 0f || zDelta != 0f) {
            AdjustPosition(xDelta, zDelta);
        }
    }

    /// <summary>
    /// Rounds the size to the nearest whole level: on a 1080-pixel screen a size of 2000 gives
    /// level 4320 / 2000 = 2.16, which rounds to 2, so the size becomes 2160.
    /// </summary>
    public void ZoomToDisplayWhole(int height) {
        mainCamera.orthographicSize = PixelPerfectZoom(height / mainCamera.aspect);
    }

    /// <summary>
    /// Only moves the camera, 10 units below and left of the bounds centre and at depth -100; the
    /// zoom is left as it is.
    /// </summary>
    public void ZoomToBound(Bounds bounds) {
        mainCamera.transform.position = PixelPerfectPosition(
            new Vector3(
                bounds.center.x - 10,
                bounds.center.y - 10,
                -100
        ));
    }

    private void AdjustPosition(float xDelta, float zDelta) {
        var move = new Vector3(xDelta, zDelta, 0f).normalized;
        // The direction is normalized and its length is taken from the larger axis, so diagonal
        // input moves no faster than straight input. Mathf.Lerp clamps Zoom to 0..1 when using it
        // as t.
        float magnitude = Mathf.Max(Mathf.Abs(xDelta), Mathf.Abs(zDelta));
        float dist = Mathf.Lerp(moveSpeedMinZoom, moveSpeedMaxZoom, Zoom) * magnitude * Time.deltaTime;

        CameraPosition = PixelPerfectPosition(CameraPosition + move * dist);
    }

    private void AdjustZoom(float delta) {
        // The level is read from the camera only once, truncated. After that, this field rather
        // than the camera is the source for scroll steps.
        if (!trackPixelHeight.HasValue) {
            trackPixelHeight = (int) TrackPixelHeight(Zoom);
        }

        // Each scroll event moves exactly one level whatever the size of delta. A higher level
        // gives a smaller orthographic size, so a positive delta zooms in.
        trackPixelHeight = trackPixelHeight + Math.Sign(delta);

        if (trackPixelHeight > 4) {
            trackPixelHeight = 4;
        }

        if (trackPixelHeight < 1) {
            trackPixelHeight = 1;
        }


        Zoom = OrthographicSizeForTrackWidth(trackPixelHeight.Value);
        // The position is snapped again because the alignment grid changes with the level.
        CameraPosition = PixelPerfectPosition(CameraPosition);
    }

    // Calculate pixel-perfect position for current zoom.
    private Vector3 PixelPerfectPosition(Vector3 position) {

        var y1 = position.y;
        var x1 = position.x;

        // TrackPixelHeight and OrthographicSizeForTrackWidth are inverses: size = screenHeight * 4
        // / level. Only x and y are snapped, and the depth z passes through unchanged.
        var height = (int) TrackPixelHeight(mainCamera.orthographicSize);
        // The level is truncated here. At level 2, x = 5.3 becomes Align(5.3, 4, 0) = 4; at level
        // 1 it becomes Align(5.3, 8, 2) = 2.
        switch (height) {
            case 1:
                x1 = Align(x1, 8, 2);
                y1 = Align(y1, 8, 2);
                break;
            case 2:
                x1 = Align(x1, 4, 0);
                y1 = Align(y1, 4, 0);
                break;
            case 3:
                x1 = Align(x1, 8, 6);
                y1 = Align(y1, 8, 4);
                break;
            case 4:
                x1 = Align(x1, 2, 1);
                y1 = Align(y1, 2, 0);
                break;

            default:
                x1 = Align(x1, height, height / 2);
                y1 = Align(y1, height, height / 2);
                break;
        }

        return new Vector3(x1, y1, position.z);
    }

    private static float PixelPerfectZoom(float orthographicSize) {
        return OrthographicSizeForTrackWidth((int) Math.Round(TrackPixelHeight(orthographicSize)));
    }

    // Align down to the nearest x == k * b + o pixels.
    private static float Align(float x, int b, int o) {
        // Flooring rounds toward negative infinity, so x = -1 with b = 4 and o = 0 gives -4, not
        // 0.
        x -= o;
        x /= b;
        return ((int) Math.Floor(x)) * b + o;
    }

    private static float OrthographicSizeForTrackWidth(int trackWidth) {
        return Screen.currentResolution.height * 8f / 2f / trackWidth;
    }

    private static float TrackPixelHeight(float orthographicSize) {
        return Screen.currentResolution.height * 8f / 2f / orthographicSize;
    }

    [Serializable]
    public class SavedBoardCamera {

        private readonly float x;
        private readonly float y;
        private readonly float z;
        private readonly float zoom;

        public SavedBoardCamera(BoardCamera boardCamera) {
            x = boardCamera.CameraPosition.x;
            y = boardCamera.CameraPosition.y;
            z = boardCamera.CameraPosition.z;
            zoom = boardCamera.Zoom;
        }

        /// <summary>
        /// Restores the raw values with no snapping, and leaves the cached scroll level unchanged.
        /// </summary>
        public void Load(BoardCamera boardCamera) {
            boardCamera.CameraPosition = new Vector3(x, y, z);
            boardCamera.Zoom = zoom;
        }
    }


}
