using Game;
using Game.Utils;
using NUnit.Framework;
using TestUtils.UI.GameToolbar.UI.ConstructionTools;
using UI.GameToolbar.UI.ConstructionTools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.TestTools;

namespace IntegrationTests
{
	/// <summary>
	/// Test base that fixes a build configuration: in-city track and manual semaphores enabled,
	/// every other build type disabled, each costing 1.
	/// </summary>
	public class BaseBuildTest : BaseTestWithSceneSetup
	{
		/// <summary>
		/// Empty on purpose so derived fixtures can hide it with "new" and still call base.Setup().
		/// </summary>
		public void Setup()
		{
		}

		/// <summary>
		/// Called once per getter in the scene setup, so it must return an equivalent configuration
		/// every time.
		/// </summary>
		protected override RailroadBuildConfiguration GetConfiguration()
		{
			RailroadBuildConfiguration configurationWith = new RailroadBuildConfiguration();
			
			InCityTrackConfiguration configSlot = configurationWith.InCityTrackConfiguration;
#pragma warning disable IDE0037
            // Overwrites the value read on the line above; the read has no effect and only the
            // fresh object is stored back.
            configSlot = new InCityTrackConfiguration
			{
				Enabled = true,
				Cost = 1
			};
			configurationWith.InCityTrackConfiguration = configSlot;
			configSlot = configurationWith.TunnelConfiguration;
			// Tunnels, breakwaters and viaducts reuse InCityTrackConfiguration and are switched
			// off so tests only meet plain track.
			configSlot = new InCityTrackConfiguration
			{
				Enabled = false,
				Cost = 1
			};
			configurationWith.TunnelConfiguration = configSlot;
			configSlot = configurationWith.BreakwaterConfiguration;
			configSlot = new InCityTrackConfiguration
			{
				Enabled = false,
				Cost = 1
			};
			configurationWith.BreakwaterConfiguration = configSlot;
			configSlot = configurationWith.ViaductConfiguration;
			configSlot = new InCityTrackConfiguration
			{
				Enabled = false,
                Cost = 1
			};
			configurationWith.ViaductConfiguration = configSlot;
			configurationWith.PlatformConfiguration = new BasicBuildConfiguration
            {
                Enabled = false,
                Cost = 1
			};
            configurationWith.StationConfiguration = new BasicBuildConfiguration
            {
                Enabled = false,
                Cost = 1
            };
            configurationWith.WallConfiguration = new BasicBuildConfiguration
            {
                Enabled = false,
                Cost = 1
            };
            // Plain semaphores are off; the tests place semaphores through the game board or by
            // setting cell content instead.
            configurationWith.SemaphoreConfiguration = new StackableBuildConfiguration
            {
                Enabled = false,
                Cost = 1,
                MaxStack = 2,
                ExpensesPerStackLevel = 1
            };
            // The only semaphore kind left enabled; TestCanBuildSemaphoreThere asks about
            // SemaphoreType.Manual.
            configurationWith.ManualSemaphoreConfiguration = new StackableBuildConfiguration
            {
                Enabled = true,
                Cost = 1,
                MaxStack = 2,
                ExpensesPerStackLevel = 1
            };
            configurationWith.AutoSemaphoreConfiguration = new StackableBuildConfiguration
            {
                Enabled = false,
                Cost = 1,
                MaxStack = 2,
                ExpensesPerStackLevel = 1
            };
#pragma warning restore IDE0037
            return configurationWith;
		}
	}
}
