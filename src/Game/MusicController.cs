/*
 * Plays a randomly chosen playable music track once enough trains are moving, and sets its
 * intensity level from the number of moving trains each frame. The shared state is playing,
 * currentTrack, the nextCheckForTrack time gate and forcedLevel. The debug methods set
 * forcedLevel, which stops automatic level changes until the track stops. A track whose level
 * reaches 0 ends playback, and the next pick waits PauseBetweenTrack seconds.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Music;
using Game.Train;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Game
{
    public class MusicController : MonoBehaviour
    {
        /// <summary>
        /// Both pauses are seconds, because they are added to Time.time.
        /// </summary>
        private const int PauseBetweenTrack = 400;
        private const int PauseBetweenCheck = 10;
        private const int MinimumMovingTrains = 2;
        
        public TrainController TrainController;

        public List<MusicTrack> AvailableTracks;

        private MusicTrack currentTrack;
        private bool playing;
        private float nextCheckForTrack;
        private bool forcedLevel;

        private void Update()
        {
            if (playing)
            {
                // Level 0 ends playback and starts the long pause.
                if (currentTrack.Level == 0)
                {
                    StopPlaying();
                    return;
                }
                if (!forcedLevel)
                {
                    currentTrack.SetLevel(GetMusicLevelForTraffic());
                }
            } else if (UnityEngine.Time.time > nextCheckForTrack && GetMovingTrainsCount() > MinimumMovingTrains)
            {
                // Reached only when nothing is playing, the wait has passed and at least three
                // trains are moving.
                ChooseRandomTrack();
                if (playing)
                {
                    currentTrack.SetLevel(GetMusicLevelForTraffic());
                }
            }
        }

        /// <summary>
        /// Starts a track if none is playing. Any change then sets forcedLevel, which holds until
        /// StopPlaying.
        /// </summary>
        [DebugMethod]
        public void IncreaseLevel()
        {
            if (!playing)
            {
                ChooseRandomTrack();
            }

            if (playing)
            {
                forcedLevel = true;
                currentTrack.IncreaseLevel();
            }
        }
        
        [DebugMethod]
        public void DecreaseLevel()
        {
            if (!playing)
            {
                ChooseRandomTrack();
            }
            
            if (playing)
            {
                forcedLevel = true;
                currentTrack.DecreaseLevel();
            }
        }
        
        /// <summary>
        /// Uses half the moving trains with a floor of 1. For example, 7 trains give 3, and 1 train
        /// gives 0, raised to 1.
        /// </summary>
        private int GetMusicLevelForTraffic()
        {
            var movingTrains = GetMovingTrainsCount();

            var level = movingTrains / 2;
            level = level < 1 ? 1 : level;
            return level;
        }

        private int GetMovingTrainsCount()
        {
            // A train counts as moving when its CurrentSpeed is above zero.
            return TrainController.Trains.Count(train => train.CurrentSpeed > 0);
        }

        /// <summary>
        /// When no track can be played, the next attempt waits PauseBetweenCheck seconds and
        /// playing stays false.
        /// </summary>
        private void ChooseRandomTrack()
        {
            var availableTracks = AvailableTracks.Where(track => track.CanBePlayed).ToList();
            if (!availableTracks.Any())
            {
                nextCheckForTrack = UnityEngine.Time.time + PauseBetweenCheck;
                return;
            }
            var index = Random.Range(0, availableTracks.Count);
            currentTrack = availableTracks[index];
            playing = true;
            Debug.Log("Starting the music track: " + currentTrack.TrackName);
        }

        /// <summary>
        /// Resets state without calling StopAll, which only Clear does.
        /// </summary>
        private void StopPlaying()
        {
            Debug.Log("Stopping the music track: " + currentTrack.TrackName);
            currentTrack = null;
            playing = false;
            forcedLevel = false;
            nextCheckForTrack = UnityEngine.Time.time + PauseBetweenTrack;
        }

        public void Clear()
        {
            if (playing)
            {
                currentTrack.StopAll();
                StopPlaying();
            }
        }
    }
}
