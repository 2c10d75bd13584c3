using System;
using System.IO;
using System.Reflection;
using GoogleMobileAds.Api;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Game, Time, Input and PlayerPrefs are static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A game as examples/Host builds and joins it, driven the way the host's commands do
public abstract class Session : IDisposable
{
    /// <summary>
    /// Settings are static, so their values are saved here and restored in Dispose.
    /// </summary>
    readonly int playersCount = Settings.PlayersCount;
    readonly float botSpeed = Settings.BotSpeed;
    readonly TextWriter console = Console.Out;
    readonly StringWriter printed = new StringWriter();

    protected Host host;

    protected Session()
    {
        PlayerPrefs.DeleteAll();
        Console.SetOut(printed);

        // as at a fresh start of the app, the rewarded video has no listeners of earlier games
        foreach (EventInfo e in typeof(RewardBasedVideoAd).GetEvents())
        {
            // These are the events' backing fields. Nulling them drops every listener added by
            // earlier tests.
            typeof(RewardBasedVideoAd).GetField(e.Name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(RewardBasedVideoAd.Instance, null);
        }
        // and the day's leaderboard holds no scores of earlier tests
        ((System.Collections.IDictionary)typeof(PlayGamesPlatform).GetField("boards", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PlayGamesPlatform.Instance)).Clear();
    }

    public void Dispose()
    {
        Settings.PlayersCount = playersCount;
        Settings.BotSpeed = botSpeed;
        Console.SetOut(console);
    }

    // Builds the scene and starts it; bots = false leaves the map to the local player
    protected void Start(int seed = 1, bool bots = true)
    {
        if (!bots)
        {
            Settings.PlayersCount = 1;
        }
        // The seed is set before the host is built, so the bots' random choices repeat from run to
        // run.
        UnityEngine.Random.InitState(seed);
        host = new Host();
    }

    protected void Do(params string[] lines)
    {
        foreach (string line in lines)
        {
            host.Do(line);
        }
    }

    protected void Frames(int count) => host.Frames(count);

    // What the game and the stand-ins printed so far
    protected string Printed => printed.ToString();

    protected string Text(string name) => host.Objects[name].GetComponent<Text>().text;

    protected bool Shown(string name) => host.Objects[name].activeInHierarchy;

    protected T Get<T>(string field) => (T)typeof(Game).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(host.Game);

    /// <summary>
    /// Unlike Get, Set reaches only non-public fields.
    /// </summary>
    protected void Set(string field, object value) => typeof(Game).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(host.Game, value);

    protected Player Local => Get<Player>("LocalPlayer");

    protected Player[] Players => Get<Player[]>("Players");

    protected Place[,] Map => Get<Place[,]>("Map");

    // Starts a round; the first one's help is closed and the swipe control picked
    protected void StartRound()
    {
        Do("UIStartTournament");
        if (Shown("HelpScreen"))
        {
            Do("UICloseHelp", "UISwipeSelected", "UIHideControlSelection");
        }
    }

    // Runs frames until the local player is one tile before (x, y), then turns: the turn happens on (x, y)
    protected void TurnAt(int x, int y, string move)
    {
        // The cap keeps a test from hanging if the target is never reached. The move is sent one
        // tile early so the turn lands on (x, y).
        for (int i = 0; i < 20000 && Local.IsAlive; i++)
        {
            if (Local.MapPosition.X + (int)Local.Direction.x == x && Local.MapPosition.Y + (int)Local.Direction.y == y)
            {
                break;
            }
            Frames(1);
        }
        Do(move);
    }

    // A loop from the base: up out of it, right, down and back in from the right; it closes 5 cells
    protected void Loop()
    {
        Point start = Local.StartPosition;
        Frames(5);
        TurnAt(start.X, start.Y + 4, "UIMoveRight");
        TurnAt(start.X + 3, start.Y + 4, "UIMoveDown");
        TurnAt(start.X + 3, start.Y, "UIMoveLeft");
        TurnAt(start.X + 1, start.Y, "UIMoveUp");
        Frames(9);
    }

    // The player turns back into its own tail, whichever way it heads, once it has left two tail cells
    protected void DieOnOwnTail()
    {
        for (int i = 0; i < 20000 && Local.IsAlive && Local.Steps < 2; i++)
        {
            Frames(1);
        }
        Point p = Local.MapPosition;
        // side is ahead turned clockwise, for example up (0,1) becomes right (1,0). Turning side,
        // then back, then back again leads into the second tail cell.
        Vector2 ahead = Local.Direction, side = new Vector2(ahead.y, -ahead.x);
        TurnAt(p.X + (int)ahead.x, p.Y + (int)ahead.y, MoveCommand(side));
        TurnAt(p.X + (int)(ahead.x + side.x), p.Y + (int)(ahead.y + side.y), MoveCommand(ahead * -1));
        TurnAt(p.X + (int)side.x, p.Y + (int)side.y, MoveCommand(side * -1));
        UntilTitle();
    }

    /// <summary>
    /// Any vector other than up, down or left maps to "UIMoveRight".
    /// </summary>
    protected static string MoveCommand(Vector2 to) => to == Vector2.up ? "UIMoveUp" : to == Vector2.down ? "UIMoveDown" : to == Vector2.left ? "UIMoveLeft" : "UIMoveRight";

    // Runs frames until the round is over and the title shows again
    protected void UntilTitle()
    {
        for (int i = 0; i < 20000 && !Shown("TitleUI"); i++)
        {
            Frames(1);
        }
    }
}
