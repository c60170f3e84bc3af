/*
 * Models a rail segment between two end points, backed by a board track for geometry and display.
 * Entry is allowed only when the track is free and active and every track in ConflictingTracks is
 * too. After each train arrives or leaves, the Shunting object is created or dropped to follow the
 * allocation state. Station platforms start inactive with their semaphores disabled and locked,
 * and activating such a track turns on its station sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
	public class Track : Connection {
		/// <summary>
		/// Tracks that must also be free and active before this one can be entered.
		/// </summary>
		public readonly List<Track> ConflictingTracks = new List<Track>();
		public Game.Board.BoardTrack BoardTrack;

		public Station Station { get; private set; }
		public int StationNumber { get; private set; }

		public override Game.Board.BoardConnection BoardConnection => this.BoardTrack;
		public Shunting Shunting { get; private set; }

		public override float Length => this.BoardTrack.Length;

		/// <summary>
		/// Returns true if at least one EndPoint is instance of Sink
		/// </summary>
		public bool IsSinkTrack => EndPoints.OfType<Sink>().Any();
		/// <summary>
		/// Grid point at the end without a neighbour, checking end 0 first; throws when both ends
		/// are connected.
		/// </summary>
		public Vector2 FreeEndGridPoint {
			get {
				if (this.EndPoints[0] == null) return BoardTrack.GridTrackPoints.First();
				if (this.EndPoints[1] == null) return BoardTrack.GridTrackPoints.Last();
				throw new InvalidOperationException("No free end");
			}
		}

		/// <summary>
		/// A null board track is accepted but skips the back-link and naming.
		/// </summary>
		public void InitTrack(Game.Board.BoardTrack boardTrack) {
			this.BoardTrack = boardTrack;
			if (boardTrack != null) {
				boardTrack.Track = this;
				UpdateName();
			}
		}

		/// <summary>
		/// Names the track by its western and eastern grid points plus point count; when x is
		/// equal, the lower y counts as western. For example, points from (5,2) to (3,2) name it
		/// from (3,2) to (5,2).
		/// </summary>
		public void UpdateName() {
			if (this.BoardTrack.GridTrackPoints == null) {
				return;
			}

			Vector2 pointFirst = this.BoardTrack.GridTrackPoints.First();
			Vector2 pointLast = this.BoardTrack.GridTrackPoints.Last();
			
			Vector2 westernPoint;
			Vector2 easternPoint;

			if (pointFirst.x < pointLast.x) {
				westernPoint = pointFirst;
				easternPoint = pointLast;
			} else if (pointFirst.x > pointLast.x) {
				westernPoint = pointLast;
				easternPoint = pointFirst;
			} else {
				westernPoint = pointFirst.y < pointLast.y ? pointFirst : pointLast;
				easternPoint = pointFirst.y < pointLast.y ? pointLast : pointFirst;
			}
			
			SetName(westernPoint.x, westernPoint.y, easternPoint.x, easternPoint.y, this.BoardTrack.GridTrackPoints.Count);
		}

		public override Game.Board.Highlightable GetBoardNode() {
			return this.BoardTrack;
		}

		/// <summary>
		/// The from node is not used; the answer depends only on this track and its conflicts.
		/// </summary>
		public override bool CanEnter(Node from) {
			if (CanEnter()) {
				return this.ConflictingTracks.All(track => track.CanEnter());
			}

			return false;
		}

		private bool CanEnter() {
			return this.AllocationState == State.Free && this.Active;
		}

		protected override void AfterReceiveTrain(Train.Train train) {
			base.AfterReceiveTrain(train);
			UpdateShunting();
		}

		protected override void AfterReleaseTrain(Train.Train train) {
			base.AfterReleaseTrain(train);
			UpdateShunting();
		}

		/// <summary>
		/// Keeps Shunting non-null exactly while the allocation state is Shunting; an existing
		/// instance is kept, not replaced.
		/// </summary>
		public void UpdateShunting() {
			if (this.AllocationState == State.Shunting && this.Shunting == null) {
				this.Shunting = new Shunting(this);
			}
			if (this.AllocationState != State.Shunting && this.Shunting != null) {
				this.Shunting = null;
			}
		}
		/*
		 * Adds a station to the track, is called by the station during Point initialization
		 */
		public void SetStation(Station station, int platformNumber) {
			StationNumber = platformNumber;
			this.Station = station;
			Active = false; //station track is not active when created (it can be shown via settings menu)
			
			// We need this not to show into schedule, station's EntrySemaphore will let them train by their need
			this.EndPoints.OfType<Semaphore>().ForEach(semaphore => {
				semaphore.Active = false;
				semaphore.Locked = true;
			});

			this.BoardTrack.Refresh();
		}

		protected override void Activate() {
			base.Activate();
			if (this.Station != null && this.Station.StationSign != null) {
				this.Station.StationSign.SignEnabled = true;
			}
		}

		/// <summary>
		/// A point whose grid position matches neither end is ignored.
		/// </summary>
		public override void AddNeighbour(Point point) {
			if (point.GridPoint == BoardTrack.GridTrackPoints.First()) {
				this.EndPoints[0] = point;
			} else if (point.GridPoint == BoardTrack.GridTrackPoints.Last()) {
				this.EndPoints[1] = point;
			}
		}

		/// <summary>
		/// Angles in (0, 180] from the given point mean West, everything else including 0 means
		/// East; for example, 90 gives West and 270 gives East.
		/// </summary>
		public override RailroadDirection HeadingFrom(Point point) {
			float angle = BoardTrack.Angle(point.GridPoint);
			if (0 < angle && angle <= 180) {
				return RailroadDirection.West;
			}
			return RailroadDirection.East;
		}

		public void ResetMaxSpeed() {
			MaxSpeedIdx = 0;
		}
	}
}
