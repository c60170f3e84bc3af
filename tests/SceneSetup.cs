using System;
using System.IO;
using NUnit.Framework;
using UnityEngine;

/// <summary>
/// Once for the whole test run: registers the game's scene "Main" (the same builder the game runs) and
/// gives the saves a fresh temporary folder.
/// </summary>
[SetUpFixture]
public class SceneSetup
{
    private string dataPath;

    [OneTimeSetUp]
    public void RegisterScene()
    {
        MainScene.Register();
        dataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataPath);
        Application.persistentDataPath = dataPath;
        // In the engine the tests start with the player already running (Time.time > 0), so the
        // autosave that each new GameController makes comes in the first frame of every test.
        EngineLoop.Frame();
    }

    [OneTimeTearDown]
    public void RemoveSaves()
    {
        if (Directory.Exists(dataPath))
        {
            Directory.Delete(dataPath, true);
        }
    }
}
