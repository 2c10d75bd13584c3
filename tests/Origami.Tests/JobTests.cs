/*
 * Drives the game end to end, one xUnit test per player-facing job, through the helpers inherited
 * from Session. Each test calls Start (optionally with a saved PlayerPrefs value set first), then
 * issues UI commands with Do and advances time with Frames. It then reads back screen objects,
 * text, PlayerPrefs, printed log lines and player state. Across these tests one map cell of
 * movement takes 9 frames, so frame counts are chosen as multiples of 9. The final test instead
 * runs Host.dll twice as a separate process sharing one working folder, to check what persists
 * between runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GooglePlayGames;
using UnityEngine;
using Xunit;

// One test for each thing the game lets a player do
public class JobTests : Session
{
    /// <summary>
    /// Before any round the title stays up while bots already move: the bot's position is sampled
    /// before 60 frames and must differ after them. The stored best score of 7.5 shows as "7.5%".
    /// </summary>
    [Fact]
    public void StartShowsTheTitleWhileBotsPlay()
    {
        PlayerPrefs.SetFloat("bestscore", 7.5f);
        Start();
        Vector2 bot = Players[1].WorldPosition;
        Frames(60);

        Assert.True(Shown("TitleUI"));
        Assert.False(Shown("GameUI"));
        Assert.Equal("0%", Text("LastScoreText"));
        Assert.Equal("7.5%", Text("BestScoreText"));
        Assert.Equal("nickname", host.Objects["LocalNameText"].GetComponent<UnityEngine.UI.InputField>().text);
        Assert.Equal(Settings.InitialCoins.ToString(), Text("CoinsText"));
        Assert.NotEqual(bot, Players[1].WorldPosition);
    }

    /// <summary>
    /// The new round's base is the 3x3 block around StartPosition, so the nine offsets from -1 to 1
    /// in each axis must all be owned by Local. Those 9 cells read as "0.4%". The player heads up
    /// at once, reaching StartPosition.Y + 2 within 20 frames.
    /// </summary>
    [Fact]
    public void ARoundSpawnsTheLocalPlayerOnA3x3Base()
    {
        Start();
        StartRound();

        Point start = Local.StartPosition;
        Assert.True(Shown("GameUI"));
        // Range(-1, 3) yields -1, 0 and 1, so this visits the 3 x 3 = 9 cells centred on the
        // start.
        Assert.Equal(9, Enumerable.Range(-1, 3).SelectMany(dx => Enumerable.Range(-1, 3).Select(dy => Map[start.X + dx, start.Y + dy])).Count(p => p.Owner == Local));
        Assert.Equal("0.4%", Text("ScoreValueLocalText"));
        Assert.Equal("You", Text("LocalNameObject"));
        Assert.All(Enumerable.Range(1, Settings.ScorePanelsCount), i => Assert.Contains("% ", Text("ScoreValueText" + i)));

        Frames(20);
        Assert.Equal(start.Y + 2, Local.MapPosition.Y);
    }

    /// <summary>
    /// Asking to move down while heading up is ignored: after 9 frames the player is still one cell
    /// higher. A right turn is taken, and after 18 more frames it sits one column right and two
    /// rows up.
    /// </summary>
    [Fact]
    public void SteeringTurnsButNeverBackOnItself()
    {
        Start();
        StartRound();
        Point start = Local.StartPosition;

        Do("UIMoveDown");
        Frames(9);
        Assert.Equal(start.Y + 1, Local.MapPosition.Y);

        Do("UIMoveRight");
        Frames(18);
        Assert.Equal(start.X + 1, Local.MapPosition.X);
        Assert.Equal(start.Y + 2, Local.MapPosition.Y);
    }

    /// <summary>
    /// Loop gives 25 captured cells, shown as "1.1%". The local entry appears in a score panel with
    /// the suffix " You". The camera target size grows linearly with the captured count, compared
    /// to 3 decimal places.
    /// </summary>
    [Fact]
    public void ALoopBackIntoTheBaseCapturesTheAreaItCloses()
    {
        Start();
        StartRound();
        Loop();

        Assert.Equal(25, Local.BlocksCaptured);
        Assert.Equal("1.1%", Text("ScoreValueLocalText"));
        Assert.Contains(Enumerable.Range(1, Settings.ScorePanelsCount), i => Text("ScoreValueText" + i) == "1.1% You");
        Assert.Equal(Settings.StartZoom + 25 * Settings.ZoomRatio, Get<float>("nextSize"), 3);
    }

    /// <summary>
    /// With the default control, a 200-pixel drag to the right steers right. The second joystick
    /// moves its handle to (0, 67) while held and resets it to zero on release. The point control
    /// steers toward where a touch lands, here left.
    /// </summary>
    [Fact]
    public void TouchControlsSteer()
    {
        Start();
        StartRound();

        Do("touch Began 540 960");
        Frames(1);
        Do("touch Moved 740 960");
        Frames(1);
        Assert.Equal(Vector2.right, Local.NextDirection);

        Do("UIShowControlSelection", "UILeftJoystick2Selected", "UIHideControlSelection");
        Do("touch Moved 250 500");
        Frames(1);
        Assert.Equal(Vector2.up, Local.NextDirection);
        Assert.True(new Vector2(0, 67) == ((RectTransform)host.Objects["JoystickHandler"].transform).anchoredPosition);
        Do("touch Ended 250 500");
        Frames(1);
        Assert.Equal(Vector2.zero, ((RectTransform)host.Objects["JoystickHandler"].transform).anchoredPosition);

        Do("UIShowControlSelection", "UIPointSelected", "UIHideControlSelection");
        Frames(9);
        Do("touch Began 200 960");
        Frames(1);
        Assert.Equal(Vector2.left, Local.NextDirection);
    }

    /// <summary>
    /// Dying on the first round, with only the 9-cell base, shows 0.4% as a new best and the
    /// suicide message, and earns no coins.
    /// </summary>
    [Fact]
    public void DeathShowsTheScoreAndTheCoinsEarned()
    {
        Start();
        StartRound();
        DieOnOwnTail();

        Assert.True(Shown("TitleUI"));
        Assert.Equal("New Best  0.4%", Text("GameOverMessage"));
        Assert.Equal("Killed himself!", Text("KilledByMessage"));
        Assert.True(Shown("CoinsEarnedPanel"));
        Assert.Equal("0", Text("CoinsTotalText"));
        Assert.Equal("0.4%", Text("LastScoreText"));
    }

    /// <summary>
    /// With BotSpeed 0 the bot stays put. Writing one tail cell three rows above the start by hand,
    /// into the Tail grid, the TailX/TailY arrays at index Steps, and through UpdateEdges, puts it
    /// in the player's path. After 27 frames (3 cells x 9) the player crosses it and kills the bot,
    /// and the bot is alive again within 120 frames. The one kill is shown as 1 and totals 3 coins.
    /// </summary>
    [Fact]
    public void CuttingABotsTailKillsItAndEarnsCoins()
    {
        Start();
        StartRound();
        Player bot = Players[1];
        Point start = Local.StartPosition;

        // the bots stand still; this one's tail lies across the player's way
        Settings.BotSpeed = 0;
        bot.Tail[start.X, start.Y + 3] = 1;
        bot.TailX[bot.Steps] = start.X;
        bot.TailY[bot.Steps] = start.Y + 3;
        bot.Steps++;
        bot.UpdateEdges(start.X, start.Y + 3);
        Frames(27);

        Assert.False(bot.IsAlive);
        Assert.Equal(1, Get<int>("KilledCount"));

        Frames(120);
        Assert.True(bot.IsAlive);

        DieOnOwnTail();
        Assert.Equal("1", Text("CoinsForKillsText"));
        Assert.Equal("3", Text("CoinsForKillsTotalText"));
        Assert.Equal("3", Text("CoinsTotalText"));
    }

    /// <summary>
    /// Plays 3000 frames, restarting a round whenever the title returns, and records whether any
    /// living bot ever attacked, stole or ran home. It checks every frame that each bot's column
    /// stays on the map.
    /// </summary>
    [Fact]
    public void BotsLoopAttackStealAndRunHome()
    {
        PlayerPrefs.SetInt("games", 6);
        PlayerPrefs.SetInt("joystick", 0);
        Start();
        bool attacked = false, stole = false, ranHome = false;
        for (int frame = 0; frame < 3000; frame++)
        {
            if (Shown("TitleUI"))
            {
                StartRound();
            }
            if (frame % 40 == 20)
            {
                // Every 40 frames, offset by 20, the local player turns through left, up, right,
                // down in turn. For example, frame 20 gives index 0 (left) and frame 60 gives
                // index 1 (up).
                Do(new[] { "UIMoveLeft", "UIMoveUp", "UIMoveRight", "UIMoveDown" }[frame / 40 % 4]);
            }
            Frames(1);
            Player[] bots = Players.Skip(1).Take(Settings.PlayersCount - 1).Where(p => p.IsAlive).ToArray();
            // The flags are OR-accumulated, so one frame showing the state is enough to pass.
            attacked |= bots.Any(b => b.Bot.IsAttacking);
            stole |= bots.Any(b => b.Bot.IsStealing);
            ranHome |= bots.Any(b => b.Bot.IsRunningAway);
            Assert.All(bots, b => Assert.InRange(b.MapPosition.X, 0, Settings.WorldSize - 1));
        }

        // At least one bot must have grown beyond its 9-cell starting base.
        Assert.Contains(Players.Skip(1), b => b.BlocksCaptured > 9);
        Assert.True(attacked);
        Assert.True(stole);
        Assert.True(ranHome);
    }

    /// <summary>
    /// After a loop and a death the 2 coins earned fly into the wallet, giving the 20 shown at
    /// start plus 2. The sum is written to the "coins" pref too.
    /// </summary>
    [Fact]
    public void FlyingCoinsAddTheCoinsEarnedToTheWallet()
    {
        Start();
        StartRound();
        Loop();
        DieOnOwnTail();
        Assert.Equal("2", Text("CoinsJustEarnedFlyingText"));

        Do("show FlyingCoins", "send FlyingCoins AddCoins");

        Assert.Equal("22", Text("CoinsText"));
        Assert.Equal(22, PlayerPrefs.GetInt("coins"));
    }

    /// <summary>
    /// The OK button stays hidden and hiding the screen does nothing until a control is picked.
    /// Choosing the left joystick saves "joystick" as 1, and the next round shows the arrow
    /// joystick, not the analog one.
    /// </summary>
    [Fact]
    public void AControlMustBePickedBeforeOkAndARoundShowsIt()
    {
        Start();
        Do("UIShowControlSelection");
        Assert.False(Shown("ControlSettingsOKBtn"));
        Do("UIHideControlSelection");
        Assert.True(Shown("ControlSelectionScreen"));

        Do("UILeftJoystickSelected");
        Assert.True(Shown("ControlSettingsOKBtn"));
        Assert.True(Shown("LeftJoystickSelectedShow"));
        Do("UIHideControlSelection");
        Assert.False(Shown("ControlSelectionScreen"));
        Assert.True(Shown("TitleUI"));
        Assert.Equal(1, PlayerPrefs.GetInt("joystick"));

        Do("UIStartTournament", "UICloseHelp");
        Assert.True(Shown("JoystickArrow"));
        Assert.False(Shown("JoystickAnalog"));
    }

    /// <summary>
    /// The first tournament start opens help, and the player does not move during 30 frames while
    /// it is open. Closing help leads to the control selection screen.
    /// </summary>
    [Fact]
    public void TheFirstRoundOpensHelpThenAsksForControls()
    {
        Start();
        Do("UIStartTournament");
        Assert.True(Shown("HelpScreen"));
        Frames(30);
        Assert.Equal(Local.StartPosition.Y, Local.MapPosition.Y);

        Do("UICloseHelp");
        Assert.False(Shown("HelpScreen"));
        Assert.True(Shown("ControlSelectionScreen"));
    }

    /// <summary>
    /// The avatar, face color and trail position changes are saved as "avator" 4, "avatorcolor" 8
    /// and "trailcolor" 5. The next round's local player takes those ids.
    /// </summary>
    [Fact]
    public void ChosenSkinsAreSavedAndUsedByTheNextRound()
    {
        PlayerPrefs.SetString("avators", "0,0,0,1,1,0,0,0,0");
        Start();
        Do("UIOpenSkins", "UIAvatarPos 1");
        Frames(1);
        Do("UIAvatarColorPos 2");
        Frames(1);
        Do("UIAvatarTrailPos -1");
        Frames(1);
        Do("UISkinSelected");

        Assert.False(Shown("SkinsUI"));
        Assert.Equal(4, PlayerPrefs.GetInt("avator"));
        Assert.Equal(8, PlayerPrefs.GetInt("avatorcolor"));
        Assert.Equal(5, PlayerPrefs.GetInt("trailcolor"));

        StartRound();
        Assert.Equal(4, Local.FaceId);
        Assert.Equal(8, Local.FaceColorId);
        Assert.Equal(5, Local.TrailColorId);
    }

    /// <summary>
    /// With 1000 coins, avatar 4 costs 200 and leaves 800, and the unlocked list is saved in
    /// "avators". A second unlock request for the same avatar opens no buy dialog and costs
    /// nothing.
    /// </summary>
    [Fact]
    public void CoinsUnlockAnAvatarOnce()
    {
        PlayerPrefs.SetInt("coins", 1000);
        Start();
        Do("UIOpenSkins", "UIUnlockAvator 4");
        Assert.True(Shown("SingleItemBuy"));
        Assert.Equal("200", Text("SingleItemBuyCost"));

        Do("UIDoUnlockAvator");
        Assert.Equal("800", Text("CoinsText"));
        Assert.Equal("0,0,0,1,1,0,0,0,0", PlayerPrefs.GetString("avators"));
        Assert.False(Shown("SingleItemBuy"));
        Assert.True(Shown("AvatarPurchasedAnim"));
        Do("send AvatarPurchasedAnim DisableAfter");
        Assert.False(Shown("AvatarPurchasedAnim"));

        Do("UIUnlockAvator 4");
        Assert.False(Shown("SingleItemBuy"));
        Assert.Equal("800", Text("CoinsText"));
    }

    /// <summary>
    /// Without store data the prices fall back to fixed strings. A coin purchase that fails is only
    /// logged, so the store balance stays at 20 and the remove-ads button remains.
    /// </summary>
    [Fact]
    public void TheStoreShowsFallbackPricesAndBuysThroughIap()
    {
        Start();
        Do("UIOpenStore");
        Assert.True(Shown("StoreUI"));
        Assert.Equal("$ 0.99", Text("CostItem1"));
        Assert.Equal("$ 9.99", Text("CostItem4"));
        Assert.Equal("$ 2.49", Text("CostItemRemoveAds"));

        Do("BuyCoins1", "BuyRemoveAds");
        Assert.Contains("Purchase of coins_pack_1 failed", Printed);
        Assert.Equal("20", Text("CoinsTextStore"));
        Assert.True(Shown("RemoveAdsButton"));
    }

    /// <summary>
    /// With "games" at 1 the video offer shows, and watching it starts a round on an 81-cell (9x9)
    /// base shown as 3.5%.
    /// </summary>
    [Fact]
    public void ARewardedVideoStartsARoundOnA9x9Base()
    {
        PlayerPrefs.SetInt("games", 1);
        Start();
        Assert.True(Shown("VideoAds"));

        Do("UIStartBigger");

        Assert.True(Shown("GameUI"));
        Assert.Equal(81, Local.BlocksCaptured);
        Assert.Equal("3.5%", Text("ScoreValueLocalText"));

        // the next video has loaded by the end of the round
        UntilTitle();
        Assert.True(Shown("VideoAds"));
        Do("UIStartBigger");
        Assert.True(Shown("GameUI"));
        // Splitting on the log marker gives one more piece than it has occurrences, hence the
        // minus one: two rewarded videos were shown.
        Assert.Equal(2, Printed.Split("[ads] rewarded video").Length - 1);
    }

    /// <summary>
    /// Dying in a normal round triggers exactly one interstitial.
    /// </summary>
    [Fact]
    public void AnInterstitialFollowsARound()
    {
        Start();
        StartRound();
        DieOnOwnTail();

        Assert.Equal(1, host.Game.CountOfInterstitialShown());
        Assert.Contains("[ads] interstitial", Printed);
    }

    /// <summary>
    /// With 5 games and 1000 seconds played, dying opens the native rate dialog in place of an
    /// interstitial. "Remind" stores ratehidden 1. Answering "no" in the in-game menus and sending
    /// feedback stores 2.
    /// </summary>
    [Fact]
    public void TheRateDialogAndMenusSaveTheAnswer()
    {
        PlayerPrefs.SetInt("games", 5);
        PlayerPrefs.SetFloat("sumtime", 1000);
        Start();
        StartRound();
        DieOnOwnTail();

        Assert.IsType<MobileNativeRateUs>(MNPopup.Showing);
        Assert.Equal(0, host.Game.CountOfInterstitialShown());
        Do("dialog REMIND");
        Assert.Equal(1, PlayerPrefs.GetInt("ratehidden"));

        Do("show RateMenu1", "UIEnjoyNo");
        Assert.True(Shown("RateMenu3"));
        Do("type FeedbackText Nice game", "UIFeedbackSend");
        Assert.False(Shown("RateMenu3"));
        Assert.Equal(2, PlayerPrefs.GetInt("ratehidden"));
    }

    /// <summary>
    /// Escape first closes an open screen without a dialog, then asks to quit. "No" keeps the host
    /// running. In a round, "yes" kills the player, and at the title, "yes" quits.
    /// </summary>
    [Fact]
    public void TheBackKeyClosesScreensThenAsksToQuit()
    {
        Start();
        Do("UIOpenStore", "key Escape");
        Frames(1);
        Assert.False(Shown("StoreUI"));
        Assert.Null(MNPopup.Showing);

        Do("key Escape");
        Frames(1);
        Assert.IsType<MobileNativeDialog>(MNPopup.Showing);
        Do("dialog NO");
        Assert.False(host.Quit);

        StartRound();
        Frames(70);
        Do("key Escape");
        Frames(1);
        Do("dialog YES");
        Assert.False(Local.IsAlive);
        UntilTitle();

        Do("key Escape");
        Frames(1);
        Do("dialog YES");
        Assert.True(host.Quit);
    }

    /// <summary>
    /// Without bots, two bigger-base rounds loop out and back. The results must be reported to the
    /// leaderboard and achievement, and the second round must earn the daily-best bonus.
    /// </summary>
    [Fact]
    public void PlayGamesGetsScoresAndAchievementsAndShowsTheLeaderboard()
    {
        PlayerPrefs.SetInt("games", 1);
        Start(bots: false);
        // out of the bigger base, length cells ahead, 4 to the side and back in; a round starts heading the way the last one ended
        void LoopRound(int length, string score)
        {
            Do("UIStartBigger");
            Point start = Local.StartPosition;
            // side is ahead turned a quarter clockwise: heading up (0, 1) gives (1, 0), to the
            // right.
            Vector2 ahead = Local.Direction, side = new Vector2(ahead.y, -ahead.x);
            TurnAt(start.X + length * (int)ahead.x, start.Y + length * (int)ahead.y, MoveCommand(side));
            TurnAt(start.X + (int)(length * ahead.x + 4 * side.x), start.Y + (int)(length * ahead.y + 4 * side.y), MoveCommand(ahead * -1));
            // After the last turn the player travels back toward the base; with length 11 this
            // waits 9 * 7 + 9 = 72 frames before the score is read.
            Frames(9 * (length - 4) + 9);
            Assert.Equal(score, Text("ScoreValueLocalText"));

            Do("key Escape");
            Frames(1);
            Do("dialog YES");
            UntilTitle();
        }
        LoopRound(11, "5%");
        // The 5% score is reported as the integer 50, ten times the percentage.
        Assert.Contains("[play games] score 50 reported to YOUR_LEADERBOARD_ID", Printed);
        Assert.Contains("[play games] achievement YOUR_ACHIEVEMENT_ID_1 unlocked", Printed);
        Assert.Equal("5%", Text("AchievedText"));
        Assert.Equal("6", Text("CoinsJustEarnedFlyingText"));

        // today's best is the day's top score (50 = 5.0 %); a round above it earns 50 coins more
        LoopRound(12, "5.3%");
        Assert.Equal("Today's best: 5 Beat this score and get 50 coins!", Text("TodaysBestText"));
        Assert.Equal("56", Text("CoinsJustEarnedFlyingText"));

        Do("UIShowLeaderboard");
        Assert.Contains("[play games] leaderboard YOUR_LEADERBOARD_ID: ", Printed);
    }

    [Fact]
    public void TheNicknameIsSavedAndShown()
    {
        Start();
        Do("type LocalNameText Bob");
        StartRound();

        Assert.Equal("Bob", PlayerPrefs.GetString("playername"));
        Assert.Equal("Bob", Text("LocalNameObject"));
        Assert.Equal("Bob", Local.Name);
    }

    [Fact]
    public void EachGameModeKeepsItsBestScore()
    {
        PlayerPrefs.SetFloat("bestscore", 12.5f);
        Start();
        Do("UISetExtremeMode");
        Assert.Equal("0%", Text("BestScoreText"));

        StartRound();
        DieOnOwnTail();
        Assert.Equal("0.4%", Text("BestScoreText"));
        Assert.Equal(0.4f, PlayerPrefs.GetFloat("bestscore1"), 3);
        Assert.Equal(12.5f, PlayerPrefs.GetFloat("bestscore"));

        Do("UISetClassicMode");
        Assert.Equal("12.5%", Text("BestScoreText"));
    }

    [Fact]
    public void OwningTheWholeMapWins()
    {
        Start(bots: false);
        StartRound();
        int last = Settings.WorldSize - 1;
        Point start = Local.StartPosition;

        TurnAt(start.X, last, "UIMoveLeft");
        TurnAt(0, last, "UIMoveDown");
        TurnAt(0, 0, "UIMoveRight");
        TurnAt(last, 0, "UIMoveUp");
        TurnAt(last, last, "UIMoveLeft");
        TurnAt(start.X + 1, last, "UIMoveDown");
        TurnAt(start.X + 1, start.Y + 1, "UIMoveDown");
        Frames(9);

        Assert.Equal("100%", Text("ScoreValueLocalText"));
        Assert.True(Shown("GameWonPanel"));
    }

    [Fact]
    public void TheFpsOverlayShowsTheFrameTime()
    {
        Start();
        Frames(120);
        Assert.Contains("GUI: 16.7 ms (60 fps)", host.ScreenText());
    }

    [Fact]
    public void Avatar8PlaysItsAnimationBeforeTheRound()
    {
        PlayerPrefs.SetInt("games", 1);
        PlayerPrefs.SetInt("avator", 8);
        PlayerPrefs.SetString("avators", "0,0,0,1,0,0,0,0,1");
        Start();
        Do("UIMoveRight", "UIStartTournament");

        Assert.True(Shown("PlayBtnAvatorAnimation"));
        Assert.Contains("plays PlayAvatorAnimRight", Printed);
        Assert.False(Local.IsAlive);

        // the round starts the way the animation flew
        Do("send PlayBtnAvatorAnimation DisableAfter", "ExtStartGame");
        Frames(10);
        Assert.True(Local.IsAlive);
        Assert.False(Shown("PlayBtnAvatorAnimation"));
        Assert.Equal(8, Local.FaceId);
        Assert.Equal(Vector2.right, Local.Direction);
        Assert.Equal(Local.StartPosition.X + 1, Local.MapPosition.X);
    }

    [Fact]
    public void WhatIsSavedSurvivesARestart()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string first = RunHost(folder, "type LocalNameText Bob", "UIShowControlSelection", "UIPointSelected", "UIHideControlSelection",
            "UIOpenSkins", "UIAvatarColorPos 1", "frames 1", "UISkinSelected",
            "UIStartBigger", "UICloseHelp", "frames 600", "show FlyingCoins", "send FlyingCoins AddCoins", "screen");
        string second = RunHost(folder, "screen", "UIShowControlSelection", "screen");
        Directory.Delete(folder, true);

        // Takes the last printed line starting with the object name and a colon, since "screen" is
        // issued more than once per run.
        string Line(string output, string name) => output.Split('\n').Last(l => l.Trim().StartsWith(name + ":")).Trim();
        Assert.Equal("LocalNameText: Bob", Line(second, "LocalNameText"));
        Assert.Equal(Line(first, "CoinsText"), Line(second, "CoinsText"));
        // The coins must have moved off the starting 20, so the equality above compares saved
        // values rather than two defaults.
        Assert.NotEqual("CoinsText: 20", Line(second, "CoinsText"));
        Assert.Equal(Line(first, "BestScoreText"), Line(second, "BestScoreText"));
        Assert.Contains("PointSelectedShow", second);
    }

    // Starts the host example as a program in that folder, types the commands and returns what it printed
    static string RunHost(string folder, params string[] commands)
    {
        // Host.dll is looked up beside the test assembly, while the working folder decides where
        // its saved data lives.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using Process process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        // Closing standard input signals the end of the command list to the host.
        process.StandardInput.Close();
        // Output is read to the end before WaitForExit, so a full output pipe cannot leave both
        // processes waiting on each other.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
