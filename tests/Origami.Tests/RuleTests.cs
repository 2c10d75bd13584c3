/*
 * Checks the individual rules the game's jobs rest on, grouped by topic into xUnit classes that
 * share the Session helpers. Some tests drive play through commands and frames, as the job tests
 * do. Others reach straight into players, map cells and the Game object: setting BotSpeed,
 * positions, owners or waypoints by hand, then calling a single method. Seeded starts fix the
 * random bots, so long multi-frame runs are repeatable.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

// The rules the jobs rest on
public class CaptureRules : Session
{
    /// <summary>
    /// The route is up to start.Y + 4, right to start.X + 3, down to start.Y + 1, then left into
    /// the base. The tail is 3 + 3 + 3 + 1 = 10 cells and closes the 2x2 area from start.X + 1..2
    /// by start.Y + 2..3. Adding the 9 base cells gives 23. Cells below the last leg are not
    /// enclosed and stay unowned, and Steps returns to 0.
    /// </summary>
    [Fact]
    public void AnEnclosedAreaIsCapturedAndAnEscapedOneIsNot()
    {
        Start(bots: false);
        StartRound();
        Point start = Local.StartPosition;

        // up, right, down beside the base and back in from the right: the cells under the last leg stay open
        TurnAt(start.X, start.Y + 4, "UIMoveRight");
        TurnAt(start.X + 3, start.Y + 4, "UIMoveDown");
        TurnAt(start.X + 3, start.Y + 1, "UIMoveLeft");
        Frames(27);

        Assert.Equal(0, Local.Steps);
        Assert.Equal(Local, Map[start.X + 2, start.Y + 2].Owner);
        Assert.Equal(Local, Map[start.X + 1, start.Y + 3].Owner);
        Assert.Null(Map[start.X + 3, start.Y].Owner);
        Assert.Null(Map[start.X + 2, start.Y - 1].Owner);
        Assert.Equal(9 + 10 + 4, Local.BlocksCaptured);
    }

    /// <summary>
    /// A bot still on its 9-cell base loses 4 cells to Local. After InvalidateBounds and ClearTail
    /// on the local player, it counts 5 and lives. Taking its remaining cells the same way kills it
    /// and raises KilledCount to 1.
    /// </summary>
    [Fact]
    public void APlayerWhoseBaseWasTakenIsRecountedAndDiesWithNoneLeft()
    {
        Start();
        Settings.BotSpeed = 0;
        StartRound();
        Player bot = Players.First(p => p != null && !p.IsLocal && p.IsAlive && p.BlocksCaptured == 9);
        List<Place> cells = Map.Cast<Place>().Where(p => p.Owner == bot).ToList();

        foreach (Place place in cells.Take(4))
        {
            place.Owner = Local;
        }
        bot.InvalidateBounds();
        host.Game.ClearTail(Local);
        Assert.True(bot.IsAlive);
        Assert.Equal(5, bot.BlocksCaptured);

        foreach (Place place in cells.Skip(4))
        {
            place.Owner = Local;
        }
        bot.InvalidateBounds();
        host.Game.ClearTail(Local);
        Assert.False(bot.IsAlive);
        Assert.Equal(1, Get<int>("KilledCount"));
    }
}

public class DeathRules : Session
{
    /// <summary>
    /// Heading straight up without bots, the player dies when its row reaches WorldSize, one past
    /// the last valid index.
    /// </summary>
    [Fact]
    public void TheBorderKills()
    {
        Start(bots: false);
        StartRound();
        while (Local.IsAlive)
        {
            Frames(1);
        }

        Assert.Equal(Settings.WorldSize, Local.MapPosition.Y);
        UntilTitle();
        Assert.Equal("New Best  0.4%", Text("GameOverMessage"));
    }

    /// <summary>
    /// With bots frozen, one bot placed on the player's base dies alone when met after 9 frames.
    /// The one placed outside at start.Y + 3 dies together with the player 18 frames later, and the
    /// death message names it.
    /// </summary>
    [Fact]
    public void HeadOnBothDieUnlessOnTheirOwnBase()
    {
        Start();
        Settings.BotSpeed = 0;
        StartRound();
        Point start = Local.StartPosition;
        Player[] bots = Players.Where(p => p != null && !p.IsLocal && p.IsAlive).Take(2).ToArray();

        // one bot stands on the player's base, the other outside it, in the player's way
        bots[0].MapPosition = new Point(start.X, start.Y + 1);
        bots[1].MapPosition = new Point(start.X, start.Y + 3);
        Frames(9);
        Assert.False(bots[0].IsAlive);
        Assert.True(Local.IsAlive);

        Frames(18);
        Assert.False(bots[1].IsAlive);
        Assert.False(Local.IsAlive);
        UntilTitle();
        Assert.Equal("Killed By " + bots[1].Name + ". Destroy him and get 50 coins!", Text("KilledByMessage"));
    }

    /// <summary>
    /// The player keeps heading up to leave a tail above the base. A bot is placed one cell to its
    /// right at start.Y + 2, with its world position offset by half the world size, and sent left
    /// at speed 6. Within 12 frames it crosses the tail and kills the player while surviving.
    /// </summary>
    [Fact]
    public void ABotCuttingTheTailKillsThePlayer()
    {
        Start();
        Settings.BotSpeed = 0;
        StartRound();
        Point start = Local.StartPosition;
        Player bot = Players.First(p => p != null && !p.IsLocal && p.IsAlive);
        TurnAt(start.X, start.Y + 4, "UIMoveUp");

        // the bot heads into the tail from the right
        bot.Put(new Vector2(start.X + 1 - Settings.WorldSize / 2, start.Y + 2 - Settings.WorldSize / 2));
        bot.MapPosition = new Point(start.X + 1, start.Y + 2);
        bot.Direction = Vector2.left;
        Settings.BotSpeed = 6;
        Frames(12);

        Assert.False(Local.IsAlive);
        Assert.True(bot.IsAlive);
        UntilTitle();
        Assert.Equal("Killed By " + bot.Name + ". Destroy him and get 50 coins!", Text("KilledByMessage"));
    }
}

public class BotRules : Session
{
    /// <summary>
    /// On seed 5, every 5 frames for 3600 frames, each living bot's cell must lie inside the map.
    /// So must each waypoint it has built but not yet used (StepsUsed up to StepsBuilt).
    /// </summary>
    [Fact]
    public void WaypointsAndBotsStayOnTheMap()
    {
        Start(seed: 5);
        for (int frame = 0; frame < 3600; frame += 5)
        {
            Frames(5);
            foreach (Player bot in Players.Skip(1).Take(Settings.PlayersCount - 1).Where(p => p.IsAlive))
            {
                Assert.InRange(bot.MapPosition.X, 0, Settings.WorldSize - 1);
                Assert.InRange(bot.MapPosition.Y, 0, Settings.WorldSize - 1);
                for (int i = bot.Bot.StepsUsed; i < bot.Bot.StepsBuilt; i++)
                {
                    Assert.InRange(bot.Bot.Waypoints[i].X, 0, Settings.WorldSize - 1);
                    Assert.InRange(bot.Bot.Waypoints[i].Y, 0, Settings.WorldSize - 1);
                }
            }
        }
    }

    /// <summary>
    /// Waits for a bot with at least 4 tail steps, clears its waypoints and asks for a path to the
    /// closest base cell. Each waypoint must be one orthogonal step from the last, never on the
    /// bot's own tail, and the path must end at that cell.
    /// </summary>
    [Fact]
    public void TheWayHomeGoesRoundTheTail()
    {
        Start(seed: 2);
        Player bot = null;
        for (int i = 0; i < 3000 && bot == null; i++)
        {
            Frames(1);
            bot = Players.Skip(1).Take(Settings.PlayersCount - 1).FirstOrDefault(p => p.IsAlive && p.Steps >= 4);
        }
        Point home = host.Game.ClosestPointInBase(bot);
        bot.Bot.StepsBuilt = 0;

        host.Game.FindPath(bot, bot.MapPosition, home);

        Assert.True(bot.Bot.StepsBuilt > 0);
        Point previous = bot.MapPosition;
        for (int i = 0; i < bot.Bot.StepsBuilt; i++)
        {
            Point next = bot.Bot.Waypoints[i];
            Assert.Equal(1, System.Math.Abs(next.X - previous.X) + System.Math.Abs(next.Y - previous.Y));
            Assert.Equal(0, bot.Tail[next.X, next.Y]);
            previous = next;
        }
        Assert.Equal(home.X, previous.X);
        Assert.Equal(home.Y, previous.Y);
    }

    /// <summary>
    /// Facing right from (10, 10) toward (8, 12), a path moving left first would reverse the
    /// heading. So it goes up to (10, 12) before turning left to (8, 12).
    /// </summary>
    [Fact]
    public void AFreshPathNeverTurnsBack()
    {
        Player player = new Player { Bot = new Bot(), Direction = Vector2.right };

        Game.AddWaypointsFromPointToPoint(player, new Point(10, 10), new Point(8, 12));

        Point[] steps = player.Bot.Waypoints.Take(player.Bot.StepsBuilt).ToArray();
        Assert.Equal(new[] { (10, 11), (10, 12), (9, 12), (8, 12) }, steps.Select(p => (p.X, p.Y)));
    }

    /// <summary>
    /// Bot names lose quotes and a ".io" suffix, and commas are dropped. A name from the list given
    /// here is replaced by "origami io" and five digits.
    /// </summary>
    [Fact]
    public void BotNamesAreCleaned()
    {
        Start();
        Set("Names", new List<string> { "\"Fred.io\"" });
        Assert.Equal("Fred", host.Game.GetBotName());

        Set("Names", new List<string> { "Big, Bad" });
        Assert.Equal("Big Bad", host.Game.GetBotName());

        Set("Names", new List<string> { "Pen is" });
        Assert.Matches("^origami io [0-9]{5}$", host.Game.GetBotName());
    }
}

public class LeaderboardRules : Session
{
    /// <summary>
    /// On seed 4, after 1200 frames, each non-empty panel's number before "%" is parsed with the
    /// invariant culture. The numbers must be in descending order, and the top one above the 0.4% a
    /// fresh base gives.
    /// </summary>
    [Fact]
    public void TheLeaderboardIsInScoreOrder()
    {
        Start(seed: 4);
        StartRound();
        Frames(1200);

        float[] scores = Enumerable.Range(1, Settings.ScorePanelsCount).Select(i => Text("ScoreValueText" + i))
            .Where(t => t.Length > 0).Select(t => float.Parse(t.Substring(0, t.IndexOf('%')), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.True(scores.Length > 1);
        Assert.Equal(scores.OrderByDescending(s => s), scores);
        Assert.True(scores[0] > 0.4f);
    }
}

public class ScreenRules : Session
{
    /// <summary>
    /// With only the starting 20 coins the 200-coin unlock fails: the buy dialog stays, the balance
    /// is unchanged and no unlock is saved.
    /// </summary>
    [Fact]
    public void TooFewCoinsUnlockNothing()
    {
        Start();
        Do("UIOpenSkins", "UIUnlockAvator 4", "UIDoUnlockAvator");

        Assert.True(Shown("SingleItemBuy"));
        Assert.Equal("20", Text("CoinsText"));
        Assert.Equal(string.Empty, PlayerPrefs.GetString("avators"));
    }

    /// <summary>
    /// Escape leaves help and control selection open until a control is chosen. After the
    /// right-hand second joystick is chosen, Escape closes selection and the analog joystick is
    /// anchored with anchorMin (1, 0).
    /// </summary>
    [Fact]
    public void TheBackKeyKeepsHelpAndControlsUntilAControlIsChosen()
    {
        Start();
        Do("UIStartTournament", "key Escape");
        Frames(1);
        Assert.True(Shown("HelpScreen"));

        Do("UICloseHelp", "key Escape");
        Frames(1);
        Assert.True(Shown("ControlSelectionScreen"));

        Do("UIRightJoystick2Selected", "key Escape");
        Frames(1);
        Assert.False(Shown("ControlSelectionScreen"));
        Assert.True(Shown("JoystickAnalog"));
        Assert.Equal(new Vector2(1, 0), ((RectTransform)host.Objects["JoystickAnalog"].transform).anchorMin);
    }
}

public class RateRules : Session
{
    /// <summary>
    /// Seeds the three rate-related prefs, then plays one round to death so the post-round rate or
    /// ad logic runs.
    /// </summary>
    void PlayRound(int gamesBefore, float playedBefore, int rateHidden)
    {
        PlayerPrefs.SetInt("games", gamesBefore);
        PlayerPrefs.SetFloat("sumtime", playedBefore);
        PlayerPrefs.SetInt("ratehidden", rateHidden);
        Start();
        StartRound();
        DieOnOwnTail();
    }

    [Fact]
    public void NotBeforeEnoughGames()
    {
        // One earlier game is not enough for the rate dialog, so an interstitial follows instead.
        PlayRound(1, 1000, 0);
        Assert.Null(MNPopup.Showing);
        Assert.Equal(1, host.Game.CountOfInterstitialShown());
    }

    [Fact]
    public void LaterAsksAgainAfterMorePlay()
    {
        // With ratehidden at 1 the dialog stays closed, and both ratehidden and the played time
        // are reset to 0.
        PlayRound(5, 1000, 1);
        Assert.Null(MNPopup.Showing);
        Assert.Equal(0, PlayerPrefs.GetInt("ratehidden"));
        Assert.Equal(0f, PlayerPrefs.GetFloat("sumtime"));
    }

    [Fact]
    public void NoThanksIsFinal()
    {
        // Declining stores ratehidden 2, and the next death shows no dialog.
        PlayRound(5, 1000, 0);
        Do("dialog DECLINED");
        Assert.Equal(2, PlayerPrefs.GetInt("ratehidden"));

        StartRound();
        DieOnOwnTail();
        Assert.Null(MNPopup.Showing);
    }
}

public class AdAndPurchaseRules : Session
{
    /// <summary>
    /// A second death right after the first shows no new interstitial. Only after 45 * 60 frames
    /// (45 seconds at 60 fps) does another one follow.
    /// </summary>
    [Fact]
    public void InterstitialsAreAtLeast45SecondsApart()
    {
        Start();
        StartRound();
        DieOnOwnTail();
        StartRound();
        DieOnOwnTail();
        Assert.Equal(1, host.Game.CountOfInterstitialShown());

        Frames(45 * 60);
        StartRound();
        DieOnOwnTail();
        Assert.Equal(2, host.Game.CountOfInterstitialShown());
    }

    [Fact]
    public void APaidPurchaseGrantsCoinsOrRemovesAds()
    {
        Start();
        Do("BuyCoins2");
        Assert.Equal("20", Text("CoinsText"));

        host.Iap.ProcessPurchase(new PurchaseEventArgs(new Product("coins_pack_2")));
        Assert.Equal("2020", Text("CoinsText"));
        Assert.Equal(2020, PlayerPrefs.GetInt("coins"));

        host.Iap.ProcessPurchase(new PurchaseEventArgs(new Product("remove_ads")));
        Assert.False(Shown("RemoveAdsButton"));
        Assert.Equal(1, PlayerPrefs.GetInt("noads"));
        StartRound();
        DieOnOwnTail();
        Assert.Equal(0, host.Game.CountOfInterstitialShown());
    }
}
