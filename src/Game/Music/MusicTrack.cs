/*
 * Layers up to four audio parts of one song by an intensity level from 0 to 4. Each level maps to
 * a set of parts. Changing level fades out parts that drop out and fades in new ones at the
 * current playback position. Parts that stay get the shared volume 0.1 + 0.225 × level. Once the
 * song stops, Update stops everything and blocks replay for 900 seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Music {
	public class MusicTrack : MonoBehaviour {
		public TrackPart LhQuiet;
		public TrackPart LhFull;
		public TrackPart RhQuiet;
		public TrackPart RhFull;
		
		public string TrackName;
		
		/// <summary>
		/// Time.time after which CanBePlayed becomes true again.
		/// </summary>
		private float canPlayAgain = 0f;
		public bool CanBePlayed => UnityEngine.Time.time > canPlayAgain;

		public int Level;
		private IEnumerable<TrackPart> currentAudio = Enumerable.Empty<TrackPart>();

		private void Update() {
			// Only the first active part is checked; at level 0 the check is skipped.
			if (this.Level > 0 && this.currentAudio.Any() && !this.currentAudio.First().Source.isPlaying) {
				StopAll();
				this.canPlayAgain = UnityEngine.Time.time + 900;
			}
		}

		public void IncreaseLevel() {
			if (this.Level >= 4) {
				return;
			}
			ChangeLevel(this.Level + 1);
		}

		public void DecreaseLevel() {
			if (this.Level <= 0) {
				return;
			}
			ChangeLevel(this.Level - 1);
		}

		public void SetLevel(int newLevel) {
			if (newLevel < 0) {
				newLevel = 0;
			}
			
			if (newLevel >= 4) {
				newLevel = 4;
			}
			
			ChangeLevel(newLevel);
		}

		public void StopAll() {
			this.currentAudio.ForEach(part => part.FadeOut());
			this.currentAudio = Enumerable.Empty<TrackPart>();
			this.Level = 0;
		}

		/// <summary>
		/// Example, level 2 to 3: LhQuiet fades out, LhFull fades in at LhQuiet's position and
		/// RhQuiet moves to volume 0.775.
		/// </summary>
		private void ChangeLevel(int newLevel) {
			if (this.Level == newLevel) {
				return;
			}

			// Read before Level changes, so the position comes from the parts still playing.
			float currentTrackTime = GetCurrentTrackTime();

			this.Level = newLevel;
			Debug.Log("New music level: " + this.Level);
			// Materialised so the Contains checks below see one fixed set.
			IEnumerable<TrackPart> newAudio = GetSources().ToList();

			this.currentAudio
				.Where(part => !newAudio.Contains(part))
				.ForEach(part => part.FadeOut());
		
			newAudio
				.Where(part => !this.currentAudio.Contains(part))
				.ForEach(part => {
					// A silent part starts from zero volume, so it fades in instead of jumping.
					if (!part.Source.isPlaying) {
						part.Source.volume = 0;	
					}
					part.FadeIn(0.1f + 0.225f * this.Level, currentTrackTime);
				});
		
			newAudio.Where(part => this.currentAudio.Contains(part))
				.ForEach(part => part.ChangeVolume(0.1f + 0.225f * this.Level));
			
			this.currentAudio = newAudio;
		}

		private float GetCurrentTrackTime() {
			switch (this.Level) {
				case 0:
					return 0;
				case 1:
					return this.LhQuiet.Time;
				case 2:
					return this.LhQuiet.Time;
				case 3:
					return this.LhFull.Time;
				case 4:
					return this.LhFull.Time;
				default:
					return 0;
			}
		}

		private IEnumerable<TrackPart> GetSources() {
			switch (this.Level) {
				case 0:
					return Enumerable.Empty<TrackPart>();
				case 1:
					return new List<TrackPart> {this.LhQuiet};
				case 2:
					return new List<TrackPart> {this.RhQuiet, this.LhQuiet};
				case 3:
					return new List<TrackPart> {this.RhQuiet, this.LhFull};
				case 4:
					return new List<TrackPart> {this.RhFull, this.LhFull};
				default:
					return Enumerable.Empty<TrackPart>();
			}
		}


	}
}
