/*
 * Controls one AudioSource's volume through a single fade coroutine, and any new volume request
 * stops the running fade before starting another. The coroutine clamps the target to 0–1 and
 * starts playback when the target is audible. It then moves the volume by deltaTime/time each
 * frame, so a full 0 to 1 change takes about time seconds: 5 for fades, 10 by default. It stops
 * the source once the volume reaches zero.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Game.Music {
	public class TrackPart : MonoBehaviour {
		private const float ChangeVolumeTime = 10f;
		private const float FadeTime = 5f;

		public string TrackPartName;
		public AudioSource Source;
		
		public float Time => this.Source.time;

		private Coroutine changeVolumeCoroutine;


		/// <summary>
		/// A part that is not playing has nothing to fade.
		/// </summary>
		public void FadeOut() {
			if (!this.Source.isPlaying) {
				return;
			}
			ChangeVolume(0, FadeTime);
		}

		/// <summary>
		/// A part that is still playing, for example while it fades out, keeps its position and
		/// turns back to the target volume.
		/// </summary>
		public void FadeIn(float targetVolume, float startTime) {
			if (!this.Source.isPlaying) {
				this.Source.time = startTime;
			}
			ChangeVolume(targetVolume, FadeTime);
		}
	
		public void ChangeVolume(float targetVolume, float fadeTime = ChangeVolumeTime) {
			if (this.changeVolumeCoroutine != null) {
				StopCoroutine(this.changeVolumeCoroutine);
			}

			this.changeVolumeCoroutine = StartCoroutine(ChangeVolume(this.Source, targetVolume, fadeTime));
		}

		private IEnumerator ChangeVolume(AudioSource audioSource, float targetVolume, float time) {
			if (targetVolume > 1) {
				targetVolume = 1;
			}
			
			if (targetVolume < 0) {
				targetVolume = 0;
			}

			if (targetVolume > 0.01 && !audioSource.isPlaying) {
				Debug.Log("Starting part: " + this.TrackPartName);
				audioSource.Play();
			}
			
			while (Math.Abs(audioSource.volume - targetVolume) > 0.01) {
				if (audioSource.volume > targetVolume) {
					audioSource.volume -= UnityEngine.Time.deltaTime / time;
				} else {
					audioSource.volume += UnityEngine.Time.deltaTime / time;	
				}

				yield return null;
			}

			if (Math.Abs(targetVolume - 0) < 0.01) {
				audioSource.Stop();
				Debug.Log("Stopping part: " + this.TrackPartName);
			}
		}
	}
}
