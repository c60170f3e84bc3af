using System;
using System.Globalization;
using System.Linq;
using Game;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's start: <c>Game [level] [seconds]</c>. Loads the scene "Main" with the level (default:
/// LevelConfiguration's, the campaign) and runs the frame loop until Application.Quit, or for the
/// given seconds of game time.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            LevelConfiguration.CurrentLevel = args[0];
        }
        var seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : float.PositiveInfinity;

        Console.WriteLine($"Starting level '{LevelConfiguration.CurrentLevel}'" +
                          (float.IsPositiveInfinity(seconds) ? " until quit" : $" for {seconds:0.##} s"));
        MainScene.Register();
        SceneManager.LoadScene(MainScene.SceneName);
        EngineLoop.Run(seconds);

        var game = GameController.Current;
        if (game != null)
        {
            Console.WriteLine($"Stopped after {UnityEngine.Time.time:0.##} s: game clock {game.TimeController.CurrentTime:hh\\:mm\\:ss}, " +
                              $"{game.TrainController.Trains.Count()} trains on the board, " +
                              $"{game.TrainController.TrainsToDispatchCount()} to dispatch" +
                              (game.ModalDialog.IsEnabled() ? $", dialog '{game.ModalDialog.TitleText.text}' open" : ""));
        }
    }
}
