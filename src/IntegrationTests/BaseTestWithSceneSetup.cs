using Game.Board;
using Game.Board.Build.InCityTracks;
using Game.Board.Build.Semaphores;
using Game.Board.Build.Tunnels;
using Game.Board.Build.Viaducts;
using Game.Railroad.Semaphore;
using NUnit.Framework;
using System;
using UI.GameToolbar.UI.ConstructionTools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.TestTools;

namespace IntegrationTests
{
	/// <summary>
	/// Turns the fixture's RailroadBuildConfiguration into the SceneLoadConfiguration the level
	/// loader reads.
	/// </summary>
	public abstract class BaseTestWithSceneSetup : BaseTest
	{
		protected abstract RailroadBuildConfiguration GetConfiguration();

		/// <summary>
		/// The level storage must be set before anything reads LevelConfiguration, so run this
		/// before ActivateAll or any board query.
		/// </summary>
		public void SetupScene()
		{
			base.SetupScene();

			SceneLoadConfiguration config = new SceneLoadConfiguration();
			config.CityTracks = GetInCityTrackConfiguration();
			config.Tunnels = GetTunnelConfiguration();
			config.Breakwaters = GetBreakwaterConfiguration();
			config.Viaducts = GetViaductConfiguration();
			config.Platforms = GetPlatformConfiguration();
			config.Stations = GetStationConfiguration();
			config.Walls = GetWallConfiguration();
			config.Semaphores = GetSemaphoreConfiguration();
            config.ManualSemaphores = GetManualSemaphoreConfiguration();
            config.AutoSemaphores = GetAutoSemaphoreConfiguration();

            // Static storage shared by every test; each test replaces it through this method.
            LevelConfiguration.LevelStorage = config;
		}

		/// <summary>
		/// Clears the static repositories so boards from one test do not leak into the next.
		/// ViaductRepository is cleared here too, though viaducts are disabled.
		/// </summary>
		protected override void UnloadScene()
		{
			InCityTrackRepository.OnSceneUnload();
			TunnelsRepository.OnSceneUnload();
			BreakwatersRepository.OnSceneUnload();
			ViaductRepository.OnSceneUnload();
			PlatformRepository.OnSceneUnload();
			StationRepository.OnSceneUnload();
			WallRepository.OnSceneUnload();
			SemaphoreRepository.OnSceneUnload();
		}

		/// <summary>
		/// Each getter calls GetConfiguration again, so one scene setup builds the configuration
		/// ten times.
		/// </summary>
		private BasicSceneBoardLoadConfiguration GetInCityTrackConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.InCityTrackConfiguration.Enabled;
			result.Cost = configuration.InCityTrackConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetTunnelConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.TunnelConfiguration.Enabled;
			result.Cost = configuration.TunnelConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetBreakwaterConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.BreakwaterConfiguration.Enabled;
			result.Cost = configuration.BreakwaterConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetViaductConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.ViaductConfiguration.Enabled;
			result.Cost = configuration.ViaductConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetPlatformConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.PlatformConfiguration.Enabled;
			result.Cost = configuration.PlatformConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetStationConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.StationConfiguration.Enabled;
			result.Cost = configuration.StationConfiguration.Cost;
			return result;
		}

		private BasicSceneBoardLoadConfiguration GetWallConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			BasicSceneBoardLoadConfiguration result = new BasicSceneBoardLoadConfiguration();
			result.Enabled = configuration.WallConfiguration.Enabled;
			result.Cost = configuration.WallConfiguration.Cost;
			return result;
		}

		private StackableSceneLoadConfiguration GetSemaphoreConfiguration()
		{
			RailroadBuildConfiguration configuration = GetConfiguration();
			StackableSceneLoadConfiguration result = new StackableSceneLoadConfiguration();
			result.Enabled = configuration.SemaphoreConfiguration.Enabled;
			result.Cost = configuration.SemaphoreConfiguration.Cost;
			result.MaxStack = configuration.SemaphoreConfiguration.MaxStack;
			result.ExpensesPerStackLevel = configuration.SemaphoreConfiguration.ExpensesPerStackLevel;
#pragma warning disable IDE0054
			// Two timing entries: index 0 for Auto semaphores at 10 per colour, index 1 for type
			// None at 20 per colour.
			result.ColorsTimes = new SemaphoreTimes[2];
#pragma warning restore IDE0054
			result.ColorsTimes[0] = new SemaphoreTimes
			{
				ColorTime = 10,
				YellowTime = 10,
				BlackTime = 10,
				WhiteTime = 10,
				Type = SemaphoreType.Auto
			};
			result.ColorsTimes[1] = new SemaphoreTimes
			{
				ColorTime = 20,
				YellowTime = 20,
				BlackTime = 20,
				WhiteTime = 20,
				Type = SemaphoreType.None
			};

			return result;
		}
        /// <summary>
        /// Same timings as GetSemaphoreConfiguration, so auto and plain semaphores behave alike in
        /// tests.
        /// </summary>
        private StackableSceneLoadConfiguration GetAutoSemaphoreConfiguration()
        {
            RailroadBuildConfiguration configuration = GetConfiguration();
            StackableSceneLoadConfiguration result = new StackableSceneLoadConfiguration();
            result.Enabled = configuration.AutoSemaphoreConfiguration.Enabled;
            result.Cost = configuration.AutoSemaphoreConfiguration.Cost;
            result.MaxStack = configuration.AutoSemaphoreConfiguration.MaxStack;
            result.ExpensesPerStackLevel = configuration.AutoSemaphoreConfiguration.ExpensesPerStackLevel;
#pragma warning disable IDE0054
            result.ColorsTimes = new SemaphoreTimes[2];
#pragma warning restore IDE0054
            result.ColorsTimes[0] = new SemaphoreTimes
            {
                ColorTime = 10,
                YellowTime = 10,
                BlackTime = 10,
                WhiteTime = 10,
                Type = SemaphoreType.Auto
            };
            result.ColorsTimes[1] = new SemaphoreTimes
            {
                ColorTime = 20,
                YellowTime = 20,
                BlackTime = 20,
                WhiteTime = 20,
                Type = SemaphoreType.None
            };

            return result;
        }
        /// <summary>
        /// Leaves ColorsTimes unset, unlike the other two semaphore getters.
        /// </summary>
        private StackableSceneLoadConfiguration GetManualSemaphoreConfiguration()
        {
            RailroadBuildConfiguration configuration = GetConfiguration();
            StackableSceneLoadConfiguration result = new StackableSceneLoadConfiguration();
            result.Enabled = configuration.ManualSemaphoreConfiguration.Enabled;
            result.Cost = configuration.ManualSemaphoreConfiguration.Cost;
            result.MaxStack = configuration.ManualSemaphoreConfiguration.MaxStack;
            result.ExpensesPerStackLevel = configuration.ManualSemaphoreConfiguration.ExpensesPerStackLevel;

            return result;
        }
    }
}
