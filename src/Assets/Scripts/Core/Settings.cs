public static class Settings
{
    // sizes of arrays
    public const int WorldSize = 48;            // the map is WorldSize x WorldSize cells
    public const int MaterialsCount = 22;       // colours, as Colors.BaseSet
    public const int OrigamiCount = 9;          // avatars
    public const int ScorePanelsCount = 5;      // rows of the leaderboard
    public const int MaxPlayers = 16;
    public const int TailSizeMaxAnimated = 300; // longer tails disappear without animation

    public static int PlayersCount = 8;         // the local player and the bots
    public static int GroupsCount = 1;

    public static int WorldSizeHalf;
    public static int Margin = 6;               // bases are built at least this far from the border
    public static int WorldSizeInnerFrom = 10;
    public static int WorldSizeInnerTo = WorldSize - 10;

    // tiles a second
    public static float LocalPlayerSpeed = 7f;
    public static float BotSpeed = 6f;

    // how near a bot must be to go for the local player's base or tail
    public static int BotStealRange = 6;
    public static int BotAttackRange = 8;

    // camera
    public static float StartZoom = 8f;
    public static float IdleZoom = 12f;
    public static float MaxZoom = 16f;
    public static float ZoomRatio = 0.02f;      // zoom out for each captured block
    public static float ZoomSpeed = 2f;
    public static float CamZ = -10f;
    public static int TileOffsetX = 6;          // the background stops this far from the border
    public static int TileOffsetY = 10;

    // animations
    public static float VisibleFirst = 1f;
    public static float DisappearSpeed = 2f;
    public static float TailDisappearSpeed = 10f;

    public static float ScoreBarSize = 390f;

    public static int InitialCoins = 20;
    public static string DefNicknameShown = "You";

    // the rate dialog: games played, seconds played
    public static int RateShowFirstAfter = 3;
    public static float RateMinDurationOnScore = 120f;
    public static float RateMinDuration = 300f;
    public static float RateNextDuration = 600f;

    // per avatar
    public static int[] AvatorCost = new int[] { 100, 100, 150, 0, 200, 250, 300, 400, 500 };
    public static int[] AddAngleAvator = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
    public static int[] HorizontalFlipAvator = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 1 };
    public static int[] AllowRotations = new int[] { 1, 1, 2, 1, 0, 1, 2, 1, 1 };   // 0 - never, 1 - to the direction, 2 - only left or right
    public static int[] AddAngleGame = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
    public static float[] ScalesX = new float[] { 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f };
    public static float[] ScalesY = new float[] { 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f };

    public static bool Vignet = true;

    // debugging
    public static bool NoDie = false;
    public static bool LocalNoDie = false;
    public static bool NoScore = false;
    public static bool HideBase = false;
    public static bool HideBorder = false;
    public static bool HideTail = false;
    public static bool DisableAppearAnimation = false;
    public static bool DisableDieAnimation = false;
    public static bool DebugRender = false;
    public static bool DebugRenderInvisible = false;
    public static bool DebugWorld = false;
    public static bool NoRunaway = false;
    public static bool NoAttack = false;
    public static bool NoSteal = false;
    public static bool LocalUseGameObject = false;

    public static void Init()
    {
        WorldSizeHalf = WorldSize / 2;
    }
}
