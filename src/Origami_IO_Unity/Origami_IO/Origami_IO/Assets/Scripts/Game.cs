/*
 * Runs a grid territory-capture game in which each player moves cell by cell, leaves a tail
 * outside its own area, and claims the enclosed cells when it gets back onto its own ground, while
 * bots steer by lists of waypoints. Each frame, Update calls Move, which advances every player and
 * calls ChangePlace once a player has crossed a whole cell; it then calls Render, which draws the
 * visible cells with Graphics.DrawMesh, and UpdateScoreSmooth. The shared state is the Map grid of
 * cell owners, each Player's Tail grid, the scratch grids KeepMap, TestMap and PathMap, and
 * SortedPlayers, which holds the ranking. Start must run first: it caches scene objects and builds
 * materials, then Init loads preferences, ads, analytics, game services, bot names, skin scroll
 * lists, players, the map and the bots, in that order. Around the game loop, the same class
 * switches between the title and game screens, keeps coins, skins and settings in PlayerPrefs,
 * paces ads and reads touch input.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Text.RegularExpressions;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine.SocialPlatforms;
using GoogleMobileAds;
using GoogleMobileAds.Api;
using Random = UnityEngine.Random;
using UnityEngine.Analytics;
using Firebase.Analytics;

/// <summary>
/// Single MonoBehaviour that owns the board, the players, the bot logic, rendering and all UI
/// handlers; the public fields are scene references set in the Inspector, and the private ones are
/// found by name in Start or built at run time.
/// </summary>
public class Game : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the component can be reached through this static field without a scene
    /// reference.
    /// </summary>
    public static Game Instance = null;

    public GameObject RateMenu1;
    public GameObject RateMenu2;
    public GameObject RateMenu3;
    public InputField FeedbackText;
    public InputField FeedbackEmailText;
    public GameObject HelpScreen;
    /// <summary>
    /// Four price labels, filled in UIOpenStore from IAP prices once loaded or from fixed fallback
    /// strings otherwise.
    /// </summary>
    public Text[] CostItems = new Text[4];
    public GameObject QuitMenu;

    /// <summary>
    /// Control settings screen; while it is open, Update pauses the simulation, and Escape cannot
    /// close it until ControlType is no longer -1.
    /// </summary>
    public GameObject ControlSelectionScreen;
    /// <summary>
    /// Highlight objects for the six control types; every UI*Selected handler turns on exactly one
    /// of them and turns off the other five.
    /// </summary>
    public GameObject LeftJoystickSelectedShow;
    public GameObject RightJoystickSelectedShow;
    public GameObject SwipeSelectedShow;
    public GameObject LeftJoystick2SelectedShow;
    public GameObject RightJoystick2SelectedShow;
    public GameObject PointSelectedShow;

    /// <summary>
    /// Children of these two parents are read by index as origami face sprites and their shadows,
    /// so child order must match face ids.
    /// </summary>
    public GameObject SmallOrigamisParent;
    public GameObject SmallOrigamisShadowsParent;
    public GameObject HeadBaseSprite;
    public GameObject BackgroundTile;

    public GameObject Border1;
    public GameObject BorderBL;
    public GameObject BorderTL;
    public GameObject BorderTR;
    public GameObject BorderBR;

    public GameObject TrianglePrefab;
    public GameObject SquarePrefab;

    public GameObject SkinsUI;
    public GameObject StoreUI;

    public GameObject AvatorScrollParent;
    public GameObject AvatorScrollImagePrefab;
    public GameObject AvatorScrollView;
    public GameObject AvatorColorScrollParent;
    public GameObject AvatorColorScrollImagePrefab;
    public GameObject AvatorColorScrollView;
    public GameObject TrailColorScrollParent;
    public GameObject TrailColorScrollImagePrefab;
    public GameObject TrailColorScrollView;
    public GameObject ColorsParent;

    public GameObject RemoveAdsButton;

    public Text CoinsText;
    public Text CoinsTextAvatar;
    public Text CoinsTextStore;
    public Text AchievedText;
    public Text CoinsForPercentText;
    public Text CoinsForKillsText;
    public Text CoinsForPercentTotalText;
    public Text CoinsForKillsTotalText;
    public Text CoinsTotalText;
    public Text CoinsJustEarnedFlyingText;

    public GameObject AchievementsScore;
    public GameObject GameWonPanel;
    public GameObject CoinsEarnedPanel;
    public GameObject FlyingCoins;
    public Text ScoreValueLocalText;
    public Text BestScoreValueLocalText;

    public GameObject CrownObject;
    public Text LocalNameObject;
    public GameObject SpriteBGObject;

    public Text GameOverMessage;
    public GameObject CrownImg;

    public GameObject ControlSettingsHeader1;
    public GameObject ControlSettingsHeader2;
    public GameObject ControlSettingsOKBtn;

    public GameObject BoomPrefab;

    public Text CostItemRemoveAds;

    public Text TodaysBestText;

    public Text LastKilledByText;
    public Text KilledByMessage;
    public GameObject LastKilledByLabel;

    public GameObject NamePrefab;

    /// <summary>
    /// Confirmation panel for buying one avatar, filled by UIUnlockAvator and closed by
    /// UIDoUnlockAvator after a successful purchase.
    /// </summary>
    public GameObject SingleItemBuy;
    public GameObject SingleItemBuyOrigami;
    public Text SingleItemBuyCost;

    public GameObject PlayBtnAvatorAnimation;

    public GameObject RestorePurchasesBtn;

    public GameObject AvatarPurchasedAnim;

    /// <summary>
    /// Found by name in Start. Which of the two is active decides what Escape, HandleQuit,
    /// UICloseHelp and UIHideControlSelection do.
    /// </summary>
    GameObject GameUI;
    GameObject TitleUI;

    /// <summary>
    /// Only the shared mesh of the "Quad" object is kept; the object itself is hidden, and every
    /// cell, tail, head and border is drawn with QuadMesh.
    /// </summary>
    GameObject QuadPrefab;
    GameObject Quad2Prefab;

    GameObject DebugLine;
    GameObject PlayerPrefab;

    GameObject VideoAdsButton;

    /// <summary>
    /// Shared material of the triangle prefab. Every per-color and per-player material is a new
    /// copy of it, so colors and textures can differ without changing the shared asset.
    /// </summary>
    Material SpriteMaterialTemplate;

    Mesh QuadMesh;
    Mesh Quad2Mesh;
    Mesh BoomMesh;

    Texture2D TriangleTexture;
    Texture2D SquareTexture;

    Texture2D Border1Texture;
    Texture2D BorderBLTexture;
    Texture2D BorderTLTexture;
    Texture2D BorderTRTexture;
    Texture2D BorderBRTexture;

    Texture2D BoomTexture;

    Material LocalPlayerMaterial;

    Material BackgroundTileMaterial;
    Material CrownMaterial;

    RectTransform ScoreValueLocal;
    RectTransform ScorePencilLocal;

    Image ScorePencilLocalImage;
    Image ScoreValuesImage;
    Image ScoreValuesShadowsImage;

    Material BorderMaterial1;
    Material BorderMaterialBL;
    Material BorderMaterialTL;
    Material BorderMaterialBR;
    Material BorderMaterialTR;

    Material BreakMaterial;

    /// <summary>
    /// Both values are percentages of the whole world. CurrentScore follows the local player's
    /// latest score, and MaxLevelScore keeps the peak within the current round, which drives best
    /// score, coins and achievements.
    /// </summary>
    float CurrentScore;
    float MaxLevelScore;

    /// <summary>
    /// One best score per GameMode; BestScore() picks the one for the current mode, and
    /// SaveBestScore writes both.
    /// </summary>
    float BestScoreClassic;
    float BestScoreExtreme;

    /// <summary>
    /// Coin balance, persisted under "coins"; AddCoins and SpendCoins keep the three coin labels in
    /// step with it.
    /// </summary>
    int Coins;

    /// <summary>
    /// Today's top score from the daily leaderboard, already divided down to a percentage by
    /// GetBest; beating it in a round earns 50 bonus coins. Zero means no target.
    /// </summary>
    float BeatScoreForCoins;
    string BeatNameForCoins;

    /// <summary>
    /// Comma-separated list of 0/1 flags persisted under "avators"; UnlockedAvators holds the
    /// parsed flags, with the index being the origami face id and 1 meaning unlocked.
    /// </summary>
    string UnlockedAvatorsString;
    public int[] UnlockedAvators;

    GameObject JoystickArrow;
    GameObject JoystickAnalog;
    RectTransform JoystickAnalogTransform;

    /// <summary>
    /// When true, interstitials are skipped and the remove-ads button is hidden; loaded from the
    /// "noads" preference and set by OnAdsRemoved.
    /// </summary>
    bool NoAds;

    Text LastScoreText;
    Text BestScoreText;

    GameObject DieAnimation;

    /// <summary>
    /// Control type: -1 means none chosen yet, 0 swipe, 1 arrow joystick on the left, 2 arrow
    /// joystick on the right, 3 analog joystick on the left, 4 analog joystick on the right, 5
    /// point relative to the head.
    /// </summary>
    int ControlType;

    GameObject VignettingFrame;

    GameObject JoystickHandler;
    RectTransform JoystickHandlerTransform;

    InputField LocalNameText;

    /// <summary>
    /// One-shot flag set by StartBigger after a rewarded video; BuildBase consumes it to give the
    /// local player a 9x9 base instead of 3x3.
    /// </summary>
    bool StartingBigger;

    /// <summary>
    /// Device identifier normalised in InitAnalitycs: never empty, free of commas and at most 255
    /// characters.
    /// </summary>
    String DeviceId;
    /// <summary>
    /// Number of rounds started, incremented in RestartGame and persisted in SaveGameStat; it gates
    /// the help screen, the rate prompt and bot attacks.
    /// </summary>
    int GamesPlayed = 0;
    /// <summary>
    /// Sum of round durations in seconds, used to decide when to show the rate prompt;
    /// SaveRateAgain resets it to zero.
    /// </summary>
    float ActivelySumTime = 0;

    /// <summary>
    /// Rate prompt state: 0 means the prompt may be shown, 1 means "later" (reset to 0 after enough
    /// further play time), 2 means never.
    /// </summary>
    int RateHidden;

    /// <summary>
    /// Number of cells in the world; UpdateScore divides a player's BlocksCaptured by this to get a
    /// percentage.
    /// </summary>
    int BlocksTarget = Settings.WorldSize * Settings.WorldSize;

    /// <summary>
    /// 0 for classic and 1 for extreme; it selects the best-score field and the leaderboard id.
    /// </summary>
    int GameMode;

    GameObject ClassicSwitch;
    GameObject ExtremeSwitch;
    GameObject LockSwitch;
    GameObject LockedHint;
    GameObject ExtremeText;

    int DirChanged;

    /// <summary>
    /// Guards against stacking quit dialogs: the flag is cleared when the dialog closes or the
    /// local player dies, and lastOpenedTime keeps Escape from reopening the dialog within one
    /// second.
    /// </summary>
    bool _dialogQuitVisible = false;
    float lastOpenedTime = 0f;
    MobileNativeDialog _dialogQuit;

    InterstitialAd interstitial;
    RewardBasedVideoAd rewardBasedVideo;

    /// <summary>
    /// Interstitial pacing: restartsSinceLastShow counts game overs since the last attempt, and
    /// interstitialShownCount counts successful shows for CountOfInterstitialShown.
    /// </summary>
    int restartsSinceLastShow = 0;
    int interstitialShownCount = 0;

    string InterstitialId = "YOUR_INTERSTITIAL_AD_UNIT_ID";
    string VideoId = "YOUR_REWARDED_AD_UNIT_ID";

    /// <summary>
    /// A positive fixed value sets the interval between interstitials; otherwise a random interval
    /// is drawn from min (inclusive) to max (exclusive, as integer Random.Range works). With min
    /// equal to max, Range returns min.
    /// </summary>
    int showInterstitialsEveryFixed = 1;
    int showInterstitialsEveryMin = 1;
    int showInterstitialsEveryMax = 1;
    /// <summary>
    /// Number of game overs to wait before the next interstitial attempt; AdsOnGameOver compares
    /// the counter against it with a modulo.
    /// </summary>
    int nextInterval = 1;

    /// <summary>
    /// Time of the last shown interstitial; ShowInterstitial refuses to show another within 45
    /// seconds of it.
    /// </summary>
    float LastTimeShown = 0f;

    /// <summary>
    /// Start times recorded when an ad opens, so the close and reward handlers can report how many
    /// whole seconds it was on screen.
    /// </summary>
    float rewardStartTime = 0f;
    float adStartTime = 0f;

    /// <summary>
    /// Declared const because optional parameter defaults must be compile-time constants, which
    /// String.Empty is not.
    /// </summary>
    const string StringEmpty = "";

    /// <summary>
    /// One instantiated scroll item per origami. The code uses the children by index: 0 shadow, 1
    /// origami image, 2 and 3 lock overlay (3 holds the cost text and the hidden id text), 4 trail
    /// color marker.
    /// </summary>
    GameObject[] avatorCanvas;
    /// <summary>
    /// PointedAvatorId is the item centred in the scroll view; SelectedAvatorId changes only when
    /// an unlocked item is centred or bought, and it is the one saved and worn in game.
    /// </summary>
    int PointedAvatorId;
    int SelectedAvatorId;

    Transform _AvatarScrollContent;
    /// <summary>
    /// Starts at -1 as a marker; CreateAvatarImages sets it to the negated x of item 0, so content
    /// x = avatarStart - i * avatorItemWidth centres item i.
    /// </summary>
    private float avatarStart = -1;
    private float avatorItemWidth = 400;
    private float avatorLeftOffset = 140;
    private float avatorRightOffset = 100;
    /// <summary>
    /// Scale of items that are not centred; the centred item is shown at full scale.
    /// </summary>
    private Vector2 smallerScale = new Vector2(0.85f, 0.85f);
    /// <summary>
    /// Shared by all three scroll lists, so only one ISlide coroutine runs at a time; arrow steps
    /// requested during a slide are dropped.
    /// </summary>
    private bool _isSliding = false;
    /// <summary>
    /// Seconds waited between ISlide steps.
    /// </summary>
    private const float AvatorCorrectionSpeed = 0.01f;
    /// <summary>
    /// Last content x processed by UIAvatarChanged; the large start value makes the first callback
    /// pass the 20-pixel threshold.
    /// </summary>
    private float _gameAvatarLastPos = 9999;

    /// <summary>
    /// Same layout scheme as the avatar list, for face colors: one swatch per material color.
    /// </summary>
    GameObject[] avatorColorImages;
    private float avatarColorStart = -1;
    private float avatorColorItemWidth = 120;
    private float avatorColorSmallOffset = 20;
    /// <summary>
    /// Face color index saved under "avatorcolor"; it indexes Colors.ColorSetBase and PlayerSet.
    /// </summary>
    int CurrentAvatorColorId;
    private float _gameAvatarColorLastPos = 9999;

    Transform _AvatarColorScrollContent;

    /// <summary>
    /// Trail color swatches; there is one fewer than MaterialsCount because trail choices run from
    /// 0 to MaterialsCount - 2.
    /// </summary>
    GameObject[] trailColorImages;
    private float trailColorStart = -1;
    private float trailColorItemWidth = 120;
    private float trailColorSmallOffset = 20;
    /// <summary>
    /// Trail color index saved under "trailcolor"; GetFreeTrailColor skips it when choosing bot
    /// trail colors.
    /// </summary>
    int CurrentTrailColorId;
    private float _gameTrailColorLastPos = 9999;

    Transform _TrailColorScrollContent;

    /// <summary>
    /// Avatar waiting for purchase confirmation, or -1 when none; set by UIUnlockAvator and cleared
    /// after a successful UIDoUnlockAvator.
    /// </summary>
    int lastUnlockingAvatorId = -1;

    /// <summary>
    /// Per-color materials indexed by a player's TrailColorId, built once in LoadMaterials so
    /// drawing needs no per-frame allocation.
    /// </summary>
    Material[] BlockMaterials = new Material[Settings.MaterialsCount];
    Material[] AppearMaterials = new Material[Settings.MaterialsCount];
    Material[] TailMaterialsV = new Material[Settings.MaterialsCount];
    Material[] TailMaterialsH = new Material[Settings.MaterialsCount];
    Material[] ShadowMaterials = new Material[Settings.MaterialsCount];
    Material[] LightMaterials = new Material[Settings.MaterialsCount];
    Material[] CornerMaterials = new Material[Settings.MaterialsCount];
    Material[] CornerMaterialsDark = new Material[Settings.MaterialsCount];
    Material[] CornerMaterialsLight = new Material[Settings.MaterialsCount];

    /// <summary>
    /// Head base materials, also indexed by TrailColorId in Render despite being tinted from
    /// PlayerSet.
    /// </summary>
    Material[] HeadBaseMaterials = new Material[Settings.MaterialsCount];

    /// <summary>
    /// Face sprites and shadow textures indexed by face id, read from the scene's origami parents
    /// in LoadMaterials.
    /// </summary>
    Sprite[] SmallOrigamis = new Sprite[Settings.OrigamiCount];
    Texture[] SmallOrigamisShadows = new Texture[Settings.OrigamiCount];

    /// <summary>
    /// Leaderboard rows, found by name as ScoreValue1..N and ScorePencil1..N; index 0 is the top
    /// rank.
    /// </summary>
    RectTransform[] ScoreValues = new RectTransform[Settings.ScorePanelsCount];
    RectTransform[] ScorePencils = new RectTransform[Settings.ScorePanelsCount];

    Image[] ScoreValuesImages = new Image[Settings.ScorePanelsCount];
    Image[] ScorePencilsImages = new Image[Settings.ScorePanelsCount];

    Text[] ScoreValuesText = new Text[Settings.ScorePanelsCount];

    /// <summary>
    /// The board: each Place holds its owner, edge flags and appear/disappear animation state. It
    /// is filled in CreateMap and indexed [x, y] with 0..WorldSize-1.
    /// </summary>
    Place[,] Map = new Place[Settings.WorldSize, Settings.WorldSize];
    /// <summary>
    /// Players ordered by score for the leaderboard and the crown; dead players are moved to the
    /// end by LoseRank.
    /// </summary>
    Player[] SortedPlayers = new Player[Settings.MaxPlayers];
    /// <summary>
    /// Index 0 is the local player, and indices 1 to PlayersCount-1 are bots, created in
    /// CreatePlayers.
    /// </summary>
    Player[] Players = new Player[Settings.MaxPlayers];

    Player LocalPlayer;

    /// <summary>
    /// Player name as typed; "nickname" is the default and is shown as Settings.DefNicknameShown.
    /// </summary>
    string LocalName = String.Empty;
    string LastTimePlayed = String.Empty;
    /// <summary>
    /// Target camera orthographic size; Render eases the camera towards it each frame.
    /// </summary>
    float nextSize = Settings.IdleZoom;

    /// <summary>
    /// Bot names loaded from the "names" text resource, with duplicates removed.
    /// </summary>
    List<string> Names;

    /// <summary>
    /// Reused for leaderboard and score labels, so each update clears and refills one builder.
    /// </summary>
    System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();

    /// <summary>
    /// Publishes the static instance and caps the frame rate at 60 before any Start runs.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Application.targetFrameRate = 60;
    }

    /// <summary>
    /// Builds one material per color for each role (block, appear, tails, light, shadow, head base,
    /// corner triangles) plus the border pieces. It needs SpriteMaterialTemplate and the textures
    /// cached in Start, and each Colors table must have at least MaterialsCount entries.
    /// </summary>
    void LoadMaterials()
    {
        // Loop runs 1..MaterialsCount and writes index i - 1, so the arrays are filled from 0.
        for (int i = 1; i <= Settings.MaterialsCount; i++)
        {
            BlockMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            BlockMaterials[i - 1].SetColor("_Color", Colors.ColorSetH[i - 1]);
            BlockMaterials[i - 1].mainTexture = SquareTexture;

            AppearMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            AppearMaterials[i - 1].SetColor("_Color", Colors.ColorSetBase[i - 1]);

            TailMaterialsV[i - 1] = new Material(SpriteMaterialTemplate);
            TailMaterialsV[i - 1].SetColor("_Color", Colors.ColorSetV[i - 1]);
            TailMaterialsV[i - 1].mainTexture = SquareTexture;

            LightMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            LightMaterials[i - 1].SetColor("_Color", Colors.ColorSetLight[i - 1]);
            LightMaterials[i - 1].mainTexture = SquareTexture;

            TailMaterialsH[i - 1] = new Material(SpriteMaterialTemplate);
            TailMaterialsH[i - 1].SetColor("_Color", Colors.ColorSetH[i - 1]);
            TailMaterialsH[i - 1].mainTexture = SquareTexture;

            ShadowMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            ShadowMaterials[i - 1].SetColor("_Color", Colors.ShadowSet[i - 1]);

            BackgroundTileMaterial = new Material(SpriteMaterialTemplate);
            BackgroundTileMaterial.mainTexture = BackgroundTile.GetComponent<SpriteRenderer>().sprite.texture;

            CrownMaterial = new Material(SpriteMaterialTemplate);
            CrownMaterial.mainTexture = CrownObject.GetComponent<SpriteRenderer>().sprite.texture;

            HeadBaseMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            HeadBaseMaterials[i - 1].SetColor("_Color", Colors.PlayerSet[i - 1]);
            HeadBaseMaterials[i - 1].mainTexture = HeadBaseSprite.GetComponent<SpriteRenderer>().sprite.texture;

            CornerMaterials[i - 1] = new Material(SpriteMaterialTemplate);
            CornerMaterials[i - 1].SetColor("_Color", Colors.ColorSetH[i - 1]);
            CornerMaterials[i - 1].mainTexture = TriangleTexture;

            CornerMaterialsDark[i - 1] = new Material(SpriteMaterialTemplate);
            CornerMaterialsDark[i - 1].SetColor("_Color", Colors.ShadowSet[i - 1]);
            CornerMaterialsDark[i - 1].mainTexture = TriangleTexture;

            CornerMaterialsLight[i - 1] = new Material(SpriteMaterialTemplate);
            CornerMaterialsLight[i - 1].SetColor("_Color", Colors.ColorSetLight[i - 1]);
            CornerMaterialsLight[i - 1].mainTexture = TriangleTexture;
        }

        // Child i of each origami parent becomes face id i; a parent with fewer than OrigamiCount
        // children throws here.
        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            SmallOrigamis[i] = SmallOrigamisParent.transform.GetChild(i).GetComponent<SpriteRenderer>().sprite;
            SmallOrigamisShadows[i] = SmallOrigamisShadowsParent.transform.GetChild(i).GetComponent<SpriteRenderer>().sprite.texture;
        }

        // Each border piece gets its own copy of the template so each can carry a different
        // texture.
        BorderMaterial1 = new Material(SpriteMaterialTemplate);
        BorderMaterial1.mainTexture = Border1Texture;

        BorderMaterialBL = new Material(SpriteMaterialTemplate);
        BorderMaterialBL.mainTexture = BorderBLTexture;

        BorderMaterialTL = new Material(SpriteMaterialTemplate);
        BorderMaterialTL.mainTexture = BorderTLTexture;

        BorderMaterialBR = new Material(SpriteMaterialTemplate);
        BorderMaterialBR.mainTexture = BorderBRTexture;

        BorderMaterialTR = new Material(SpriteMaterialTemplate);
        BorderMaterialTR.mainTexture = BorderTRTexture;
    }

    // Use this for initialization
    void Start()
    {
        // Color tables must be ready before LoadMaterials and the scroll lists read them.
        Colors.Init();

        // Hidden until HandleRewardBasedVideoLoaded reports a loaded video. GameObject.Find only
        // sees active objects, so each lookup here has to happen before the object is deactivated.
        VideoAdsButton = GameObject.Find("VideoAds");
        VideoAdsButton.SetActive(false);

        // Caches the mesh, then hides the template object; all quads are drawn directly with
        // Graphics.DrawMesh.
        QuadPrefab = GameObject.Find("Quad");
        QuadMesh = QuadPrefab.GetComponent<MeshFilter>().sharedMesh;
        QuadPrefab.SetActive(false);

        Quad2Prefab = GameObject.Find("Quad125");
        Quad2Prefab.SetActive(false);

        // Textures are taken from prefab sprites so LoadMaterials can assign them to generated
        // materials.
        SquareTexture = SquarePrefab.GetComponent<SpriteRenderer>().sprite.texture;
        TriangleTexture = TrianglePrefab.GetComponent<SpriteRenderer>().sprite.texture;
        // Every generated material copies the triangle sprite's shared material.
        SpriteMaterialTemplate = TrianglePrefab.GetComponent<SpriteRenderer>().sharedMaterial;

        PlayerPrefab = GameObject.Find("Player");

        // Found by name even though it is also an Inspector field; the straight border texture is
        // taken from it before it is hidden.
        Border1 = GameObject.Find("Border1");
        Border1Texture = Border1.GetComponent<SpriteRenderer>().sprite.texture;
        Border1.SetActive(false);

        BorderBLTexture = BorderBL.GetComponent<SpriteRenderer>().sprite.texture;
        BorderTLTexture = BorderTL.GetComponent<SpriteRenderer>().sprite.texture;
        BorderTRTexture = BorderTR.GetComponent<SpriteRenderer>().sprite.texture;
        BorderBRTexture = BorderBR.GetComponent<SpriteRenderer>().sprite.texture;

        GameUI = GameObject.Find("GameUI");
        TitleUI = GameObject.Find("TitleUI");

        // The vignette object is only looked up when the setting is on, and ShowTitleUI uses it
        // under the same condition.
        if (Settings.Vignet)
        {
            VignettingFrame = GameObject.Find("VignettingFrame");
        }

        ScoreValueLocal = GameObject.Find("ScoreValueLocal").GetComponent<RectTransform>();

        // Rows are named with a 1-based suffix and stored at index i - 1.
        for (int i = 1; i <= Settings.ScorePanelsCount; i++)
        {
            ScoreValues[i - 1] = GameObject.Find("ScoreValue" + i).GetComponent<RectTransform>();
            ScoreValuesText[i - 1] = GameObject.Find("ScoreValueText" + i).GetComponent<Text>();

            ScoreValuesImages[i - 1] = GameObject.Find("ScoreValue" + i).GetComponent<Image>();

            ScorePencilsImages[i - 1] = GameObject.Find("ScorePencil" + i).GetComponent<Image>();

            ScorePencils[i - 1] = GameObject.Find("ScorePencil" + i).GetComponent<RectTransform>();
        }

        // The local player's own bar and face icon, separate from the ranked rows.
        ScorePencilLocal = GameObject.Find("ScorePencilLocal").GetComponent<RectTransform>();
        
        ScorePencilLocalImage = ScorePencilLocal.GetComponent<Image>();
        ScoreValuesImage = GameObject.Find("ScoreValueLocal").GetComponent<Image>();

        LastScoreText = GameObject.Find("LastScoreText").GetComponent<Text>();
        BestScoreText = GameObject.Find("BestScoreText").GetComponent<Text>();
        LocalNameText = GameObject.Find("LocalNameText").GetComponent<InputField>();

        // Death particle object, hidden until Die places and plays it.
        DieAnimation = GameObject.Find("PlayerDestroy");
        DieAnimation.SetActive(false);

        JoystickArrow = GameObject.Find("JoystickArrow");
        JoystickAnalog = GameObject.Find("JoystickAnalog");

        JoystickAnalogTransform = JoystickAnalog.GetComponent<RectTransform>();

        JoystickHandler = GameObject.Find("JoystickHandler");
        JoystickHandlerTransform = JoystickHandler.GetComponent<RectTransform>();
        // Centres the analog handle; CheckSwipe recentres it again whenever a touch ends.
        JoystickHandlerTransform.anchoredPosition = Vector2.zero;

        // All three rate dialogs start hidden; RateMenu1 leads to RateMenu2 (rate) or RateMenu3
        // (feedback).
        RateMenu1.SetActive(false);
        RateMenu2.SetActive(false);
        RateMenu3.SetActive(false);

        // Runs after the template and textures above are assigned, since every material copies
        // them.
        LoadMaterials();

        // Debug line setup needs BlockMaterials, so it comes after LoadMaterials.
        if (Settings.DebugRender)
        {
            InitLine();
        }
        // The restore purchases button stays hidden on this path.
        RestorePurchasesBtn.SetActive(false);

        // Init loads preferences and builds players, map and bots; ShowTitleUI then shows the last
        // and best scores that LoadPreferences read.
        Init();
        ShowTitleUI();
    }

    /// <summary>
    /// Per-frame entry point. The simulation, drawing and bar easing pause while help, control
    /// selection or the win panel is up; Escape closes the top-most overlay in priority order, and
    /// with none open it offers the quit dialog.
    /// </summary>
    void Update()
    {
        // Rendering is part of this pause, so the board is not redrawn while these panels cover
        // it.
        if (!HelpScreen.activeSelf && !ControlSelectionScreen.activeSelf && !GameWonPanel.activeSelf)
        {
            Move();
            Render();
            UpdateScoreSmooth();
        }

        // Checked every frame, even while the simulation is paused, so overlays can still be
        // closed.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (ControlSelectionScreen.activeSelf)
            {
                // With no control type chosen, Escape leaves the control screen open, so the
                // player must pick one.
                if (ControlType != -1)
                {
                    ControlSelectionScreen.SetActive(false);
                    if (!GameUI.activeSelf)
                    {
                        TitleUI.SetActive(true);
                    }
                    else
                    {
                        // Back in game, the chosen control's joystick is shown and placed.
                        SetControls();
                    }
                }
            }
            else
            if (HelpScreen.activeSelf)
            {
                if (ControlType != -1)
                {
                    HelpScreen.SetActive(false);
                    if (!GameUI.activeSelf)
                    {
                        TitleUI.SetActive(true);
                    }
                }
            }
            else
            if (StoreUI.activeSelf)
            {
                StoreUI.SetActive(false);
            }
            else
            if (SkinsUI.activeSelf)
            {
                SkinsUI.SetActive(false);
            }
            else
            if (!_dialogQuitVisible)
            {
                // One-second debounce, so a held or repeated Escape does not reopen the dialog
                // right after it closes.
                if (lastOpenedTime == 0 || Time.time - lastOpenedTime > 1f)
                {
                    _dialogQuitVisible = true;
                    lastOpenedTime = Time.time;
                    _dialogQuit = new MobileNativeDialog("Quit", "Exit the game?");
                    _dialogQuit.OnComplete += OnDialogClose;
                }
            }
        }
    }

    /// <summary>
    /// Called when the native quit dialog closes; only YES acts, and the visible flag is cleared
    /// for any result so Escape can open it again.
    /// </summary>
    private void OnDialogClose(MNDialogResult result)
    {
        _dialogQuitVisible = false;
        switch (result)
        {
            case MNDialogResult.YES:
                {
                    HandleQuit();
                }
                break;
            case MNDialogResult.NO:
                {
                }
                break;
        }
    }

    /// <summary>
    /// In game, quitting ends the round by killing the local player, which returns to the title
    /// after the death delay; on the title screen it closes the application.
    /// </summary>
    public void HandleQuit()
    {
        if (GameUI.activeSelf)
        {
            Die(LocalPlayer);
        }
        else
        if (TitleUI.activeSelf)
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Starts a round without switching the UI, unlike UIStartTournament.
    /// </summary>
    public void ExtStartGame()
    {
        RestartGame();
    }

    /// <summary>
    /// Loads the first interstitial, subscribes the rewarded-video events on the shared
    /// RewardBasedVideoAd instance, then requests a video.
    /// </summary>
    public void InitAds()
    {
        LoadInterstitial();

        // The rewarded video object is a shared instance, so these handlers are attached once here
        // and stay attached.
        rewardBasedVideo = RewardBasedVideoAd.Instance;
        rewardBasedVideo.OnAdRewarded += HandleRewardBasedVideoRewarded;
        rewardBasedVideo.OnAdLoaded += HandleRewardBasedVideoLoaded;
        rewardBasedVideo.OnAdOpening += OnRewardedStarted;
        rewardBasedVideo.OnAdClosed += OnRewardedClosed;

        LoadVideo();
    }

    /// <summary>
    /// Requests a rewarded video with a default request; HandleRewardBasedVideoLoaded shows the
    /// video button when it arrives.
    /// </summary>
    public void LoadVideo()
    {
        AdRequest request = new AdRequest.Builder().Build();
        rewardBasedVideo.LoadAd(request, VideoId);
    }

    /// <summary>
    /// Called after each round. It counts game overs and tries an interstitial on each
    /// nextInterval-th one, then picks the next interval. For example, with nextInterval 3, the
    /// first and second game overs skip and the third attempts a show and resets the counter.
    /// </summary>
    public void AdsOnGameOver()
    {
        if (NoAds)
        {
            return;
        }

        restartsSinceLastShow++;
        // The counter is reset to 0 after each attempt, so the modulo acts as a simple equality
        // check.
        if (restartsSinceLastShow % nextInterval == 0)
        {
            ShowInterstitial();
            restartsSinceLastShow = 0;
            // A positive fixed interval takes priority over the random range.
            if (showInterstitialsEveryFixed > 0)
            {
                nextInterval = showInterstitialsEveryFixed;
            }
            else
            {
                nextInterval = Random.Range(showInterstitialsEveryMin, showInterstitialsEveryMax);
            }
        }
    }

    void LoadBanner()
    {
    }

    /// <summary>
    /// Creates a new interstitial for every load, because OnAdClosed destroys the one that was
    /// shown. Does nothing when ads are removed.
    /// </summary>
    void LoadInterstitial()
    {
        if (NoAds)
        {
            return;
        }

        // Initialize an InterstitialAd.
        interstitial = new InterstitialAd(InterstitialId);
        // Handlers go on each new instance, since they belong to that object.
        interstitial.OnAdOpening += OnAdOpening;
        interstitial.OnAdClosed += OnAdClosed;

        // Create an empty ad request.
        AdRequest request = new AdRequest.Builder().Build();
        // Load the interstitial with the request.
        interstitial.LoadAd(request);
    }

    /// <summary>
    /// Shows the loaded interstitial unless ads are removed or one was shown less than 45 seconds
    /// ago. It then always requests a fresh ad, replacing the field.
    /// </summary>
    public void ShowInterstitial()
    {
        if (NoAds)
        {
            return;
        }

        // LastTimeShown is 0 until the first show, so the cooldown only applies after one ad has
        // appeared. An early return here keeps the current instance and its load.
        if ((LastTimeShown > 0) && ((Time.time - LastTimeShown) < 45))
        {
            return;
        }

        // A shown ad is destroyed later in OnAdClosed through the event sender; an unloaded one is
        // destroyed here before being replaced.
        if (interstitial.IsLoaded())
        {
            interstitialShownCount++;
            interstitial.Show();
            LastTimeShown = Time.time;
        }
        else
        {
            interstitial.Destroy();
        }

        // Replaces the field with a new request, so the next game over has an ad loading either
        // way.
        LoadInterstitial();
    }

    /// <summary>
    /// Number of interstitials actually shown since launch.
    /// </summary>
    public int CountOfInterstitialShown()
    {
        return interstitialShownCount;
    }

    public void RemoveBanner()
    {
    }

    /// <summary>
    /// Button handler: plays a loaded rewarded video and hides the button, otherwise asks for a new
    /// load.
    /// </summary>
    public void ShowRewardBasedVideo()
    {
        if (RewardBasedVideoAd.Instance.IsLoaded())
        {
            RewardBasedVideoAd.Instance.Show();
            VideoAdsButton.SetActive(false);
        }
        else
        {
            LoadVideo();
        }
    }

    /// <summary>
    /// Reward granted: logs the seconds since the video opened to Firebase and Unity Analytics,
    /// then starts a round with a 9x9 base through StartBigger.
    /// </summary>
    public void HandleRewardBasedVideoRewarded(object sender, Reward args)
    {
        // Rounded to whole seconds, measured from OnRewardedStarted.
        float duration = Mathf.Round(Time.time - rewardStartTime);
        PostIndicator(Events.Rewarded, duration.ToString());

        FirebaseAnalytics.LogEvent("rewarded", new Parameter("duration", duration));
        Analytics.CustomEvent("rewarded", new Dictionary<string, object>
        {
            { "duration", duration }
        });

        // Leaves the title screen and starts the round with StartingBigger set.
        StartBigger();

        // Requests the next video so the button can come back later.
        if (!RewardBasedVideoAd.Instance.IsLoaded())
        {
            LoadVideo();
        }
    }


    /// <summary>
    /// Shows the video button only if the shared instance confirms that a video is loaded.
    /// </summary>
    public void HandleRewardBasedVideoLoaded(object sender, EventArgs args)
    {
        if (RewardBasedVideoAd.Instance.IsLoaded())
        {
            VideoAdsButton.SetActive(true);
        }
    }
    /// <summary>
    /// Records the open time for the reward and close durations.
    /// </summary>
    public void OnRewardedStarted(object sender, EventArgs args)
    {
        rewardStartTime = Time.time;
        PostIndicator(Events.RewardShown);
    }

    /// <summary>
    /// Reports the seconds the video was open, whether or not a reward followed.
    /// </summary>
    public void OnRewardedClosed(object sender, EventArgs args)
    {
        float duration = Mathf.Round(Time.time - rewardStartTime);
        PostIndicator(Events.RewardClosed, duration.ToString());
    }


    /// <summary>
    /// Interstitial opened: records the start time and logs the impression.
    /// </summary>
    public void OnAdOpening(object sender, EventArgs args)
    {
        adStartTime = Time.time;
        PostIndicator(Events.InterstitialShown);

        FirebaseAnalytics.LogEvent("adshown");
        Analytics.CustomEvent("adshown");
    }

    /// <summary>
    /// Reports the seconds on screen, then destroys the closed instance; ShowInterstitial has
    /// already requested its replacement.
    /// </summary>
    public void OnAdClosed(object sender, EventArgs args)
    {
        float duration = Mathf.Round(Time.time - adStartTime);
        PostIndicator(Events.InterstitialClosed, duration.ToString());
        ((InterstitialAd)sender).Destroy();
    }


    /// <summary>
    /// Used after a round to decide whether to request a new rewarded video.
    /// </summary>
    public bool IsRewardedVideoLoaded()
    {
        return RewardBasedVideoAd.Instance.IsLoaded();
    }

    // data structures
    FastStack points = new FastStack();
    /// <summary>
    /// Scratch grid for ReFill: 0 not kept, 1 own cell or tail cell, 2 reached from the head by
    /// RefillArea. Only the player's bounding rectangle is meaningful at any time.
    /// </summary>
    int[,] KeepMap = new int[Settings.WorldSize, Settings.WorldSize];

    // Zone point filling algorithm (https://en.wikipedia.org/wiki/Flood_fill)
    public void RefillArea(Player player, int initialX, int initialY)
    {
        // Iterative fill with an explicit stack, so large areas cannot overflow the call stack. It
        // spreads from the head through cells marked 1 and turns them to 2; cells marked 0 stop
        // it.
        points.Clear();
        points.Push(new Point(initialX, initialY)); //Push the starting points
                                                    // Starting from root, DFS for untested areas
        while (points.Size() > 0)
        {
            Point pt = points.Pop(); // Retrieve point on top of the stack, make it tested
            int x = pt.X;
            int y = pt.Y;

            // Points pushed past the world edge are dropped when popped, so neighbours can be
            // pushed without checks.
            if (x < 0 || y < 0 || x >= Settings.WorldSize || y >= Settings.WorldSize)
            {
                continue;
            }

            // The fill never leaves the player's bounding rectangle, which is the only part of
            // KeepMap that ReFill has initialised.
            if (x < player.BottomLeftEdge.X || y < player.BottomLeftEdge.Y || x > player.TopRightEdge.X || y > player.TopRightEdge.Y)
            {
                continue;
            }

            // Marking 2 before pushing the neighbours means each cell is expanded once, so the
            // loop ends.
            int test = KeepMap[x, y];
            if (test == 1)
            {
                KeepMap[x, y] = 2;

                points.Push(new Point(x + 1, y)); // Right
                points.Push(new Point(x - 1, y)); // Left
                points.Push(new Point(x, y + 1)); // Up
                points.Push(new Point(x, y - 1)); // Down
            }

        }
    }

    /// <summary>
    /// Rebuilds a player's base after it lost cells: own cells and tail cells inside the bounds
    /// become candidates, all own cells are released, and only the ones connected to the head
    /// (directly or through the tail) are taken back. Pieces cut off from the head are lost.
    /// </summary>
    public void ReFill(Player player)
    {
        // Every cell of the rectangle is reset, so values from an earlier call cannot leak in.
        for (int j = player.BottomLeftEdge.X; j <= player.TopRightEdge.X; j++)
        {
            for (int k = player.BottomLeftEdge.Y; k <= player.TopRightEdge.Y; k++)
            {
                KeepMap[j, k] = 0;

                // Tail cells count as connectors only while the player is out of its base (Steps >
                // 0), so a head on the tail can reach the base through it.
                if (player.Steps > 0)
                {
                    if (player.Tail[j, k] > 0)
                    {
                        KeepMap[j, k] = 1;
                    }
                }

                // Released cells keep the player's trail color as ZombieSkinId, but
                // ZombieRenderedAmount 0 means no fade is drawn for them.
                Place place = Map[j, k];
                if (place.Owner == player)
                {
                    KeepMap[j, k] = 1;
                    // Clears any pending fade so cells that are taken back do not flicker.
                    place.ZombieRenderedAmount = 0;
                    place.ZombieType = 0;
                    place.ZombieSkinId = player.TrailColorId;
                    place.Owner = null;
                    place.IsBottom = false;
                    place.IsTop = false;
                    place.IsLeft = false;
                    place.IsRight = false;
                    place.RenderedAmount = 1;
                }
            }
        }

        // Starts from the head; with the head on the tail, the tail links it back to the base.
        RefillArea(player, player.MapPosition.X, player.MapPosition.Y);
        // Only reached cells that are not tail become owned again, so the tail itself stays a
        // tail.
        for (int a = player.BottomLeftEdge.X; a <= player.TopRightEdge.X; a++)
        {
            for (int b = player.BottomLeftEdge.Y; b <= player.TopRightEdge.Y; b++)
            {
                if (KeepMap[a, b] == 2)
                {
                    if (player.Tail[a, b] == 0)
                    {
                        Map[a, b].Owner = player;
                    }
                }
            }
        }
        // Edge flags must be redone, because ownership around the surviving area has changed.
        MarkLowestAndHighest(player);
    }

    /// <summary>
    /// Called when another player took some of this player's cells. It rebuilds ownership,
    /// recomputes bounds and the cell count from what is left, and kills the player if nothing
    /// remains, crediting the kill to the local player when byLocal is true.
    /// </summary>
    public void Rebounds(Player player, bool byLocal)
    {
        // ReFill works within the old bounds, so it must run before LoseBounds discards them.
        ReFill(player);

        // The old rectangle is copied first, because LoseBounds changes the player's edges and the
        // scan below must cover the old area.
        int minX = player.BottomLeftEdge.X;
        int minY = player.BottomLeftEdge.Y;
        int maxX = player.TopRightEdge.X;
        int maxY = player.TopRightEdge.Y;

        player.LoseBounds();

        // Both owned cells and tail cells widen the new rectangle, so a tail still in progress
        // stays inside the bounds other code scans.
        for (int j = minX; j <= maxX; j++)
        {
            for (int k = minY; k <= maxY; k++)
            {
                Place place = Map[j, k];
                if (place.Owner == player)
                {
                    player.UpdateEdges(j, k);
                    player.BlocksCaptured++;
                }

                if (player.Tail[j, k] > 0)
                {
                    player.UpdateEdges(j, k);
                }
            }
        }

        // Marks the bounds as rebuilt, so ClearTail does not rebound this player again until
        // another capture invalidates it.
        player.BoundsValid = true;

        // A player with no cells left cannot close its tail, so it dies here.
        if (player.BlocksCaptured == 0)
        {
            if (byLocal)
            {
                KilledCount++;
            }
            Die(player);
        }

        UpdateScore(player);
    }

    /// <summary>
    /// Called after a capture: removes the player's tail and resets Steps, then rebuilds every
    /// other living player whose cells were taken. A player caught mid-tail whose starting point no
    /// longer touches its own ground dies.
    /// </summary>
    public void ClearTail(Player player)
    {
        // Only the bounding rectangle can hold tail cells, because ChangePlace widens the bounds
        // for every tail step.
        for (int k1 = player.BottomLeftEdge.X; k1 <= player.TopRightEdge.X; k1++)
        {
            for (int k2 = player.BottomLeftEdge.Y; k2 <= player.TopRightEdge.Y; k2++)
            {
                if (player.Tail[k1, k2] > 0)
                {
                    player.Tail[k1, k2] = 0; // No more tail
                }
            }
        }

        // Steps 0 means the player is back inside its base with no tail.
        player.Steps = 0;

        // Now check other players may fall if all his path is gone
        for (int n = 0; n < Settings.PlayersCount; n++)
        {
            // Index 0 is the local player, who is checked like any bot when someone else captures.
            Player player2 = Players[n];

            if (player2 == player)
            {
                continue;
            }

            // Only players whose bounds were invalidated during this capture (by TailToMap or
            // FillArea) are rebuilt.
            if (!player2.BoundsValid && player2.IsAlive)
            {
                // Kills that follow from the rebuild are credited to the local player if the local
                // player made the capture.
                Rebounds(player2, player.IsLocal);

                // A player out on a tail needs a cell of its own next to its tail entrance to get
                // back home.
                if (player2.Steps > 0)
                {
                    // The four neighbours of the entrance are tested with edge guards. For
                    // example, an entrance at (10,10) survives if any of (9,10), (11,10), (10,11)
                    // or (10,9) is still owned by that player.
                    Point entrance = player2.TailEntrance;
                    bool dead = false;
                    if (entrance.X > 0)
                    {
                        if (Map[entrance.X - 1, entrance.Y].Owner == player2)
                        {
                            dead = true;
                        }
                    }

                    if (entrance.X < Settings.WorldSize - 1)
                    {
                        if (Map[entrance.X + 1, entrance.Y].Owner == player2)
                        {
                            dead = true;
                        }
                    }

                    if (entrance.Y < Settings.WorldSize - 1)
                    {
                        if (Map[entrance.X, entrance.Y + 1].Owner == player2)
                        {
                            dead = true;
                        }
                    }

                    if (entrance.Y > 0)
                    {
                        if (Map[entrance.X, entrance.Y - 1].Owner == player2)
                        {
                            dead = true;
                        }
                    }

                    // No own cell is adjacent, so the tail is cut off from the base and the player
                    // dies.
                    if (!dead)
                    {
                        if (player.IsLocal)
                        {
                            KilledCount++;
                        }
                        Die(player2);
                    }
                }
            }
        }

        UpdateScore(player);
    }

    /// <summary>
    /// Scratch grids for FindPath: PathMap holds 0 open, 1 blocked, 2 visited; Visited holds, for
    /// each visited cell, the point it was reached through.
    /// </summary>
    int[,] PathMap = new int[Settings.WorldSize, Settings.WorldSize];
    Point[,] Visited = new Point[Settings.WorldSize, Settings.WorldSize];

    /// <summary>
    /// Separate from points, so path search and flood fills cannot clear each other's stack.
    /// </summary>
    FastStack pointsStack = new FastStack();

    /// <summary>
    /// Sets the four edge flags of each owned cell in the bounds by checking whether the neighbour
    /// on that side has a different owner; Render draws shadows on cells flagged bottom or right.
    /// On the outermost row or column, the flag for the side facing out of the world is left as it
    /// was.
    /// </summary>
    void MarkLowestAndHighest(Player player)
    {
        for (int k1 = player.BottomLeftEdge.X; k1 <= player.TopRightEdge.X; k1++)
        {
            int k2 = player.BottomLeftEdge.Y;
            while (k2 <= player.TopRightEdge.Y)
            {
                Place place = Map[k1, k2];
                if (place.Owner != player)
                {
                    k2++;
                    continue;
                }

                // The guard keeps index k2 - 1 inside the grid; without it, row 0 would read
                // Map[x, -1].
                if (k2 > 0)
                {
                    if (Map[k1, k2 - 1].Owner != player)
                    {
                        place.IsBottom = true;
                    }
                    else
                    {
                        place.IsBottom = false;
                    }
                }

                if (k2 < Settings.WorldSize - 1)
                {
                    if (Map[k1, k2 + 1].Owner != player)
                    {
                        place.IsTop = true;
                    }
                    else
                    {
                        place.IsTop = false;
                    }
                }

                if (k1 > 0)
                {
                    if (Map[k1 - 1, k2].Owner != player)
                    {
                        place.IsLeft = true;
                    }
                    else
                    {
                        place.IsLeft = false;
                    }
                }

                if (k1 < Settings.WorldSize - 1)
                {
                    if (Map[k1 + 1, k2].Owner != player)
                    {
                        place.IsRight = true;
                    }
                    else
                    {
                        place.IsRight = false;
                    }
                }

                k2++;
            }
        }
    }

    /// <summary>
    /// Maps each analytics event to the text name passed with it.
    /// </summary>
    Dictionary<Events, string> EventsText = new Dictionary<Events, string>();
    string urlHandler = "http://notused.php";

    /// <summary>
    /// Fills the event name table, reads and normalises the device id, then reports the launch
    /// event. Each event must be added only once, because Dictionary.Add throws on a duplicate key.
    /// </summary>
    void InitAnalitycs()
    {
        EventsText.Add(Events.Launched, "launched");
        EventsText.Add(Events.Died, "died");
        EventsText.Add(Events.StartLevel, "start-level");
        EventsText.Add(Events.ExitLevel, "exit-level");
        EventsText.Add(Events.Nickname, "nickname");
        EventsText.Add(Events.Purchased, "purchased");

        EventsText.Add(Events.RewardShown, "reward-shown");
        EventsText.Add(Events.RewardClosed, "reward-closed");
        EventsText.Add(Events.Rewarded, "rewarded");
        EventsText.Add(Events.InterstitialShown, "ad-shown");
        EventsText.Add(Events.InterstitialClosed, "ad-closed");

        EventsText.Add(Events.RateYes, "rate-yes");
        EventsText.Add(Events.RateNever, "rate-never");
        EventsText.Add(Events.RateLater, "rate-later");

        EventsText.Add(Events.ChangeControl, "control");
        EventsText.Add(Events.Feedback, "feedback");

        // Any failure reading the id is logged and skipped, leaving DeviceId as it was.
        try
        {
            // The next three checks make the id non-empty, comma-free and at most 255 characters.
            DeviceId = SystemInfo.deviceUniqueIdentifier;

            if (string.IsNullOrEmpty(DeviceId))
            {
                DeviceId = "0";
            }

            if (DeviceId.Contains(","))
            {
                DeviceId = DeviceId.Replace(',', '.');
            }

            if (DeviceId.Length > 255)
            {
                DeviceId = DeviceId.Substring(0, 255);
            }
        }
        catch (System.Exception)
        {
            Debug.Log("oops12");
        }

        PostIndicator(Events.Launched);
    }

    IEnumerator WaitForRequest(WWW www)
    {
        yield return www;
    }

    private void PostIndicator(Events keyEnum, string val1 = StringEmpty, string val2 = StringEmpty, string val3 = StringEmpty, string val4 = StringEmpty, string val5 = StringEmpty)
    {
    }

    /// <summary>
    /// Builds the avatar carousel: one item per origami, evenly spaced in a content strip with a
    /// spare slot on each side, then scrolls to and highlights PointedAvatorId. UnlockedAvators,
    /// PointedAvatorId and both color ids must already be loaded by LoadPreferences.
    /// </summary>
    public void CreateAvatarImages()
    {
        // Height used for the content strip's size.
        int top = 480;

        // Strip width is all items plus two empty slots and the side padding. With 10 origamis:
        // 10*400 + 800 + 140 + 100 = 5040.
        float contentWidth = Settings.OrigamiCount * avatorItemWidth + avatorItemWidth * 2 + avatorLeftOffset + avatorRightOffset;

        // The prefab sits inside the scroll content, so its parent is the content transform that
        // gets moved.
        _AvatarScrollContent = AvatorScrollImagePrefab.transform.parent;

        avatorCanvas = new GameObject[Settings.OrigamiCount];
        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            GameObject gr = Instantiate(AvatorScrollImagePrefab);

            // Centre of item i from the strip's left edge: i*400 + 200 + 400 + 140 = 400i + 740.
            // Subtracting half the width centres the strip on 0, so with width 5040 item 0 sits at
            // -1780.
            float posi = i * avatorItemWidth + avatorItemWidth / 2.0f + avatorItemWidth + avatorLeftOffset;
            gr.GetComponent<RectTransform>().anchoredPosition = new Vector2(posi - contentWidth / 2.0f, 0);

            // Only item 0 sets the start; in the example avatarStart becomes 1780, and content x
            // 1780 - 400i puts item i at 0, the middle of the view.
            if (avatarStart == -1)
            {
                avatarStart = -gr.GetComponent<RectTransform>().anchoredPosition.x;
            }

            gr.transform.GetChild(0).gameObject.GetComponent<Image>().sprite = SmallOrigamisShadowsParent.transform.GetChild(i).GetComponent<SpriteRenderer>().sprite;
            gr.transform.GetChild(1).gameObject.GetComponent<Image>().sprite = SmallOrigamisParent.transform.GetChild(i).GetComponent<SpriteRenderer>().sprite;
            gr.transform.GetChild(0).gameObject.GetComponent<Image>().SetNativeSize();
            gr.transform.GetChild(1).gameObject.GetComponent<Image>().SetNativeSize();

            // Per-face angle and mirror from Settings, applied to both shadow and image so they
            // stay aligned.
            if (Settings.AddAngleAvator[i] != 0)
            {
                gr.transform.GetChild(0).Rotate(new Vector3(0f, 0f, 1f), Settings.AddAngleAvator[i]);
                gr.transform.GetChild(1).Rotate(new Vector3(0f, 0f, 1f), Settings.AddAngleAvator[i]);
            }

            if (Settings.HorizontalFlipAvator[i] != 0)
            {
                gr.transform.GetChild(0).localScale = new Vector3(-gr.transform.GetChild(0).localScale.x, gr.transform.GetChild(0).localScale.y, 1);
                gr.transform.GetChild(1).localScale = new Vector3(-gr.transform.GetChild(1).localScale.x, gr.transform.GetChild(1).localScale.y, 1);
            }

            // Locked items show the lock overlay and cost; unlocked ones hide both.
            if (UnlockedAvators[i] == 0)
            {
                gr.transform.GetChild(2).gameObject.SetActive(true);
                gr.transform.GetChild(3).gameObject.SetActive(true);
            }
            else
            {
                gr.transform.GetChild(2).gameObject.SetActive(false);
                gr.transform.GetChild(3).gameObject.SetActive(false);
            }

            // The id is written into a text child so UIUnlockAvator can read which item's buy
            // button was pressed.
            gr.transform.GetChild(3).GetChild(0).GetComponent<Text>().text = Settings.AvatorCost[i].ToString();
            // Holds the face id that UIUnlockAvator parses.
            gr.transform.GetChild(3).GetChild(1).GetComponent<Text>().text = i.ToString();

            // The trail marker is shown only on the centred item.
            gr.transform.GetChild(4).gameObject.SetActive(false);

            // false keeps the anchored position set above instead of converting it to world space.
            gr.transform.SetParent(AvatorScrollParent.transform, false);

            avatorCanvas[i] = gr;

            // All items start at the smaller scale, and the centred one is enlarged afterwards.
            avatorCanvas[i].GetComponent<RectTransform>().sizeDelta = new Vector2(avatorItemWidth, avatorItemWidth);
            avatorCanvas[i].GetComponent<RectTransform>().localScale = smallerScale;



        }
        // The strip must be exactly contentWidth wide for the centring maths above to hold.
        AvatorScrollParent.GetComponent<RectTransform>().sizeDelta = new Vector2(contentWidth, top);
        // The template stays inside the content but is hidden, so it is not shown as an extra
        // item.
        AvatorScrollImagePrefab.SetActive(false);


        // Scrolls so the pointed avatar is in the middle without animation.
        _AvatarScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(avatarStart - PointedAvatorId * avatorItemWidth, 0);

        avatorCanvas[PointedAvatorId].GetComponent<RectTransform>().sizeDelta = new Vector2(avatorItemWidth, avatorItemWidth);
        avatorCanvas[PointedAvatorId].GetComponent<RectTransform>().localScale = Vector2.one;
        avatorCanvas[PointedAvatorId].transform.GetChild(1).GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];

        // A pointed avatar that costs something and is still locked keeps its lock overlay.
        if (Settings.AvatorCost[PointedAvatorId] != 0 && UnlockedAvators[PointedAvatorId] == 0)
        {
            avatorCanvas[PointedAvatorId].transform.GetChild(2).gameObject.SetActive(true);
            avatorCanvas[PointedAvatorId].transform.GetChild(3).gameObject.SetActive(true);
        }

        // Shows the trail color marker on the centred item, tinted with the current trail color.
        avatorCanvas[PointedAvatorId].transform.GetChild(4).gameObject.SetActive(true);
        avatorCanvas[PointedAvatorId].transform.GetChild(4).GetComponent<Image>().color = Colors.ColorSetBase[CurrentTrailColorId];
    }

    /// <summary>
    /// Scroll-view change handler: works out which item the content position centres and moves the
    /// highlight to it. An unlocked item also becomes the selected avatar; a locked one stays only
    /// pointed.
    /// </summary>
    public void UIAvatarChanged(Vector2 v)
    {
        float now = _AvatarScrollContent.GetComponent<RectTransform>().anchoredPosition.x;
        // Ignores moves of less than 20 pixels since the last handled position, to cut work during
        // drags.
        if (Mathf.Abs(now - _gameAvatarLastPos) < 20)
        {
            return;
        }
        _gameAvatarLastPos = now;

        int id = -1;
        // Item i is centred when content x lies within half an item of avatarStart - 400i. For
        // example, with avatarStart 1780 and x 1000, i = 2 gives the window [780, 1180), so id is
        // 2.
        for (int i = Settings.OrigamiCount - 1; i >= 0; i--)
        {
            if (now >= avatarStart - i * avatorItemWidth - avatorItemWidth / 2.0f && now < avatarStart - i * avatorItemWidth + avatorItemWidth / 2.0f)
            {
                id = i;
                break;
            }
        }

        if (id != -1)
        {
            // Only a change of item restyles anything; the old item is returned to the idle look
            // first.
            if (PointedAvatorId != id)
            {
                avatorCanvas[PointedAvatorId].GetComponent<RectTransform>().localScale = smallerScale;
                avatorCanvas[PointedAvatorId].transform.GetChild(1).GetComponent<Image>().color = Color.white;
                avatorCanvas[PointedAvatorId].transform.GetChild(4).GetComponent<Image>().color = Color.white;
                avatorCanvas[PointedAvatorId].GetComponent<Image>().color = Color.white;

                // The old item gets its lock overlay back if it is still locked.
                if (UnlockedAvators[PointedAvatorId] == 0)
                {
                    avatorCanvas[PointedAvatorId].transform.GetChild(2).gameObject.SetActive(true);
                    avatorCanvas[PointedAvatorId].transform.GetChild(3).gameObject.SetActive(true);
                }
                else
                {
                    avatorCanvas[PointedAvatorId].transform.GetChild(2).gameObject.SetActive(false);
                    avatorCanvas[PointedAvatorId].transform.GetChild(3).gameObject.SetActive(false);
                }

                avatorCanvas[PointedAvatorId].transform.GetChild(4).gameObject.SetActive(false);

                // The new item is enlarged and tinted with the current face and trail colors.
                PointedAvatorId = id;
                avatorCanvas[PointedAvatorId].GetComponent<RectTransform>().localScale = Vector2.one;

                avatorCanvas[id].transform.GetChild(1).GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];
                avatorCanvas[id].transform.GetChild(4).GetComponent<Image>().color = Colors.ColorSetBase[CurrentTrailColorId];
                avatorCanvas[id].transform.GetChild(4).gameObject.SetActive(true);

                // Only an unlocked item can become the avatar used in game and saved by SaveSkins.
                if (UnlockedAvators[id] == 1)
                {
                    SelectedAvatorId = PointedAvatorId;
                }
                else
                {
                    avatorCanvas[id].transform.GetChild(2).gameObject.SetActive(true);
                    avatorCanvas[id].transform.GetChild(3).gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Moves the avatar list by step items. Step 0 snaps to PointedAvatorId at once; other steps
    /// start a slide, and a step past either end is ignored.
    /// </summary>
    public void UIAvatarPos(int step)
    {
        int nw = PointedAvatorId + step;
        // Prevents sliding past the first or last item.
        if (nw < 0 || nw >= Settings.OrigamiCount)
        {
            return;
        }

        // Step 0 is the re-centre used by StraightScrollviews.
        if (step == 0)
        {
            _AvatarScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(avatarStart - nw * avatorItemWidth, 0);
        }
        else
        {
            // While another slide runs, the request is dropped rather than queued.
            if (!_isSliding)
            {
                StartCoroutine(ISlide(avatarStart - nw * avatorItemWidth, _AvatarScrollContent.GetComponent<RectTransform>()));
            }
        }
    }

    /// <summary>
    /// Moves a scroll content towards nextX by a fixed step of one twentieth of the starting gap,
    /// waiting AvatorCorrectionSpeed between steps, until within 2 pixels or after 50 steps. For
    /// example, a gap of 400 gives steps of 20 and stops after about 20 steps.
    /// </summary>
    IEnumerator ISlide(float nextX, RectTransform rect)
    {
        // Second check, in case a slide started between the caller's check and this coroutine's
        // first run.
        if (!_isSliding)
        {
            _isSliding = true;
            float nowX = rect.anchoredPosition.x;
            float diff = nextX - nowX;
            float y = rect.anchoredPosition.y;
            // The step is fixed from the first gap and not recomputed, so the motion is linear.
            float step = diff / 20f;
            // The 50-step cap ends the loop even if the user drags the content while it slides.
            int counter = 50;

            // The 2-pixel tolerance is what the fixed step ends within when the motion is not
            // interrupted.
            while (counter > 0 && (diff > 2 || diff < -2))
            {
                counter--;
                rect.anchoredPosition = new Vector2(nowX + step, y);
                yield return new WaitForSeconds(AvatorCorrectionSpeed);

                // Reads the real position back each step, so changes from the scroll view itself
                // are taken into account.
                nowX = rect.anchoredPosition.x;
                diff = nextX - nowX;
            }
            _isSliding = false;
        }
    }

    /// <summary>
    /// Resets every avatar item to the idle look, highlights SelectedAvatorId, then snaps all three
    /// lists to their current ids. Callers set PointedAvatorId to SelectedAvatorId first, because
    /// the snap uses the pointed id.
    /// </summary>
    private void StraightScrollviews()
    {
        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            avatorCanvas[i].transform.GetChild(4).gameObject.SetActive(false);
            avatorCanvas[i].transform.GetChild(1).GetComponent<Image>().color = Color.white;
            avatorCanvas[i].GetComponent<RectTransform>().localScale = smallerScale;
        }

        // The selected avatar gets full scale and the current face and trail colors.
        avatorCanvas[SelectedAvatorId].GetComponent<RectTransform>().localScale = Vector2.one;
        avatorCanvas[SelectedAvatorId].transform.GetChild(1).GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];
        avatorCanvas[SelectedAvatorId].transform.GetChild(4).GetComponent<Image>().color = Colors.ColorSetBase[CurrentTrailColorId];
        avatorCanvas[SelectedAvatorId].transform.GetChild(4).gameObject.SetActive(true);

        // Step 0 means an immediate snap, with no slide.
        UIAvatarPos(0);
        UIAvatarColorPos(0);
        UIAvatarTrailPos(0);
    }

    /// <summary>
    /// Builds the face color list with the same centring scheme as the avatars, then scrolls to
    /// CurrentAvatorColorId and enlarges it.
    /// </summary>
    public void CreateAvatarColorImages()
    {
        float top = 480;

        // Width with 10 colors: 10*120 + 240 + 20 = 1460.
        float contentWidth = (Settings.MaterialsCount) * avatorColorItemWidth + avatorColorItemWidth * 2 + avatorColorSmallOffset;

        _AvatarColorScrollContent = AvatorColorScrollImagePrefab.transform.parent;

        avatorColorImages = new GameObject[Settings.MaterialsCount];
        for (int i = 0; i < Settings.MaterialsCount; i++)
        {
            GameObject gr = Instantiate(AvatorColorScrollImagePrefab);

            // Centre of swatch i is 120i + 200 from the left. With width 1460, swatch 0 sits at
            // -530, so avatarColorStart becomes 530.
            float posi = i * avatorColorItemWidth + avatorColorItemWidth / 2.0f + avatorColorItemWidth + avatorColorSmallOffset;
            gr.GetComponent<RectTransform>().anchoredPosition = new Vector2(posi - contentWidth / 2.0f, 0);

            if (avatarColorStart == -1)
            {
                avatarColorStart = -gr.GetComponent<RectTransform>().anchoredPosition.x;
            }

            // Each swatch reuses the first sprite under ColorsParent and is tinted with its base
            // color.
            gr.GetComponent<Image>().sprite = ColorsParent.transform.GetChild(0).GetComponent<SpriteRenderer>().sprite;
            gr.GetComponent<Image>().color = Colors.ColorSetBase[i];

            gr.transform.SetParent(_AvatarColorScrollContent, false);

            avatorColorImages[i] = gr;
        }

        AvatorColorScrollParent.GetComponent<RectTransform>().sizeDelta = new Vector2(contentWidth, top);
        AvatorColorScrollImagePrefab.SetActive(false);


        // Centres the current face color without animation.
        _AvatarColorScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(avatarColorStart - CurrentAvatorColorId * avatorColorItemWidth, 0);

        avatorColorImages[CurrentAvatorColorId].GetComponent<RectTransform>().localScale = Vector2.one;

    }

    /// <summary>
    /// Face color scroll handler: finds the centred swatch, shrinks the old one to 0.7, enlarges
    /// the new one, and tints the pointed avatar's image with the color.
    /// </summary>
    public void UIAvatarColorChanged(Vector2 v)
    {
        float now = _AvatarColorScrollContent.GetComponent<RectTransform>().anchoredPosition.x;
        // Smaller threshold than the avatar list (5 pixels), because the swatches are narrower.
        if (Mathf.Abs(now - _gameAvatarColorLastPos) < 5)
        {
            return;
        }
        _gameAvatarColorLastPos = now;

        int id = -1;
        for (int i = Settings.MaterialsCount - 1; i >= 0; i--)
        {
            if (now >= avatarColorStart - i * avatorColorItemWidth - avatorColorItemWidth / 2.0f && now < avatarColorStart - i * avatorColorItemWidth + avatorColorItemWidth / 2.0f)
            {
                id = i;
                break;
            }
        }

        if (id != -1)
        {
            // The previous swatch is shrunk only when the id changes, so a small drift does not
            // toggle it.
            if (CurrentAvatorColorId != id)
            {
                avatorColorImages[CurrentAvatorColorId].GetComponent<RectTransform>().localScale = new Vector2(0.7f, 0.7f);
            }
            CurrentAvatorColorId = id;
            avatorColorImages[CurrentAvatorColorId].GetComponent<RectTransform>().localScale = Vector2.one;
            // Live preview on the avatar item; the choice is saved only by SaveSkins.
            avatorCanvas[PointedAvatorId].transform.GetChild(1).GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];
        }
    }

    /// <summary>
    /// Same stepping rule as UIAvatarPos, for the face color list.
    /// </summary>
    public void UIAvatarColorPos(int step)
    {
        int nw = CurrentAvatorColorId + step;
        if (nw < 0 || nw >= Settings.MaterialsCount)
        {
            return;
        }

        if (step == 0)
        {
            _AvatarColorScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(avatarColorStart - nw * avatorColorItemWidth, 0);
        }
        else
        {
            if (!_isSliding)
            {
                StartCoroutine(ISlide(avatarColorStart - nw * avatorColorItemWidth, _AvatarColorScrollContent.GetComponent<RectTransform>()));
            }
        }
    }

    /// <summary>
    /// Builds the trail color list like the face color list, but with MaterialsCount - 1 swatches,
    /// so the last color is never offered as a trail.
    /// </summary>
    public void CreateTrailColorImages()
    {
        float top = 480;

        // One swatch fewer than the face list; the padding and centring terms are the same.
        float contentWidth = (Settings.MaterialsCount - 1) * trailColorItemWidth + trailColorItemWidth * 2 + trailColorSmallOffset;

        _TrailColorScrollContent = TrailColorScrollImagePrefab.transform.parent;

        // Valid trail ids are 0..MaterialsCount - 2, matching GetFreeTrailColor's range.
        trailColorImages = new GameObject[Settings.MaterialsCount - 1];
        for (int i = 0; i < Settings.MaterialsCount - 1; i++)
        {
            GameObject gr = Instantiate(TrailColorScrollImagePrefab);

            float posi = i * trailColorItemWidth + trailColorItemWidth / 2.0f + trailColorItemWidth + trailColorSmallOffset;
            gr.GetComponent<RectTransform>().anchoredPosition = new Vector2(posi - contentWidth / 2.0f, 0);

            if (trailColorStart == -1)
            {
                trailColorStart = -gr.GetComponent<RectTransform>().anchoredPosition.x;
            }

            gr.GetComponent<Image>().sprite = ColorsParent.transform.GetChild(0).GetComponent<SpriteRenderer>().sprite;
            gr.GetComponent<Image>().color = Colors.ColorSetBase[i];

            gr.transform.SetParent(_TrailColorScrollContent, false);

            trailColorImages[i] = gr;
        }

        TrailColorScrollParent.GetComponent<RectTransform>().sizeDelta = new Vector2(contentWidth, top);
        TrailColorScrollImagePrefab.SetActive(false);

        _TrailColorScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(trailColorStart - CurrentTrailColorId * trailColorItemWidth, 0);

        trailColorImages[CurrentTrailColorId].GetComponent<RectTransform>().localScale = Vector2.one;
    }

    /// <summary>
    /// Trail color scroll handler: picks the centred swatch and tints the pointed avatar's trail
    /// marker with it.
    /// </summary>
    public void UITrailColorChanged(Vector2 v)
    {
        float now = _TrailColorScrollContent.GetComponent<RectTransform>().anchoredPosition.x;
        if (Mathf.Abs(now - _gameTrailColorLastPos) < 5)
        {
            return;
        }
        _gameTrailColorLastPos = now;

        int id = -1;
        // Starts from the last trail swatch, MaterialsCount - 2, matching the shorter list.
        for (int i = Settings.MaterialsCount - 2; i >= 0; i--)
        {
            if (now >= trailColorStart - i * trailColorItemWidth - trailColorItemWidth / 2.0f && now < trailColorStart - i * trailColorItemWidth + trailColorItemWidth / 2.0f)
            {
                id = i;
                break;
            }
        }

        if (id != -1)
        {
            if (CurrentTrailColorId != id)
            {
                trailColorImages[CurrentTrailColorId].GetComponent<RectTransform>().localScale = new Vector2(0.7f, 0.7f);
            }
            CurrentTrailColorId = id;
            trailColorImages[CurrentTrailColorId].GetComponent<RectTransform>().localScale = Vector2.one;
            avatorCanvas[PointedAvatorId].transform.GetChild(4).GetComponent<Image>().color = Colors.ColorSetBase[CurrentTrailColorId];
        }
    }

    /// <summary>
    /// Same stepping rule, limited to the MaterialsCount - 1 trail swatches.
    /// </summary>
    public void UIAvatarTrailPos(int step)
    {
        int nw = CurrentTrailColorId + step;
        // The upper limit excludes the last color, which has no trail swatch.
        if (nw < 0 || nw >= Settings.MaterialsCount - 1)
        {
            return;
        }

        if (step == 0)
        {
            _TrailColorScrollContent.GetComponent<RectTransform>().anchoredPosition = new Vector2(trailColorStart - nw * trailColorItemWidth, 0);
        }
        else
        {
            if (!_isSliding)
            {
                StartCoroutine(ISlide(trailColorStart - nw * trailColorItemWidth, _TrailColorScrollContent.GetComponent<RectTransform>()));
            }
        }
    }

    /// <summary>
    /// Loads one name per line from the "names" text resource.
    /// </summary>
    public void LoadBotNames()
    {
        TextAsset txtAsset = (TextAsset)Resources.Load("names", typeof(TextAsset));
        string txt = txtAsset.text;
        // Removing carriage returns first lets a plain newline split handle both line-ending
        // styles.
        txt = txt.Replace("\r", string.Empty);

        // RemoveEmptyEntries drops blank lines, so no bot gets an empty name.
        Names = txt.Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries).ToList();

        // Duplicates are removed so each name has the same chance in GetBotName.
        Names = Names.Distinct().ToList();
    }

    /// <summary>
    /// Picks a random name, strips quotes and some domain endings, and replaces the whole name with
    /// a generic numbered one if it matches the blocked word patterns. Names must hold at least one
    /// entry.
    /// </summary>
    public string GetBotName()
    {
        // Integer Range excludes the maximum, so every index from 0 to Count - 1 can be picked.
        int rem = Random.Range(0, Names.Count);

        // Quotes are removed so they never appear in labels.
        string result = Names[rem].Replace("\"", String.Empty);

        // Each listed domain ending is removed wherever it appears in the name.
        result = result.Replace(".io", String.Empty);
        result = result.Replace(".com", String.Empty);
        result = result.Replace(".org", String.Empty);
        result = result.Replace(".net", String.Empty);
        result = result.Replace(".info", String.Empty);
        result = result.Replace(".ua", String.Empty);
        result = result.Replace(".ru", String.Empty);

        // Matching runs on a lowercased copy with spaces removed, so spacing or capitals do not
        // get around the patterns; the returned name keeps its own case.
        string strLower = result.ToLower();
        string strLower2 = strLower.Replace(" ", String.Empty);

        // Two blocklist patterns, one in Latin and one in Cyrillic letters; any substring match
        // counts.
        Regex r1 = new Regex("fuck|sperm|hui|cock|dick|niger|nigger|pidar|pidor|blya|voodoo|cunt|cum|bitch|rapist|paper.io|paperio|vagina|rape|suka|penis|prostitute|pussy|masturba|hitler|nazi|minet|vagin|butt.hole|p0huj|pohuj|p0hui");
        Regex r2 = new Regex("хуй|бля|пизд|иба|еба|ёба|сука|суки|суку|ебу|охуе|вафл|пидор|пидар|гандон|блять|мудак|шалава|писька|жоп|фак|соси|соска|писос|член|пенис|проститу|сосет|сосёт|пися|мастурб|конч|дроч|гитлер|нацис|нациз|траха|трахн|минет|влагал|вагин");
        
        Match match1 = r1.Match(strLower2);
        Match match2 = r2.Match(strLower2);

        if (match1.Success || match2.Success)
        {
            // The fallback number is drawn from 10000 to 99998, since the integer maximum is
            // exclusive.
            result = "origami io " + Random.Range(10000, 99999);
        }

        // Commas are stripped from every result, including the fallback.
        return result.Replace(",", String.Empty);
    }

    /// <summary>
    /// Respawns every dead bot. Called from Init and about every 121 frames from Move; a bot whose
    /// BuildBase fails stays dead until the next call.
    /// </summary>
    private void CreateBots()
    {
        // Starts at 1 because index 0 is the local player.
        for (int i = 1; i < Settings.PlayersCount; i++)
        {
            Player player = Players[i];
            if (!player.IsAlive)
            {
                StartPlayer(player);
            }
        }
    }

    //Trap Finder
    private void BuildWaypoints(Player player)
    {
        // Plans a loop out of the bot's base and back: to the nearest corner of its bounding
        // rectangle, out a few cells, along, back in line, and on to a random owned cell. The
        // waypoint list is restarted from empty.
        player.Bot.StepsBuilt = 0;
        player.Bot.StepsUsed = 0;

        // Random.Range(1, 5) gives 1..4, so range is 6..9.
        int range = 5 + UnityEngine.Random.Range(1, 5);

        // Near the world edge, the loop is shrunk to range 2; then Random.Range(2, 2) returns 2,
        // so every leg is exactly 2 cells.
        if (player.MapPosition.X + range >= Settings.WorldSize - 3 || player.MapPosition.X - range < 3 || player.MapPosition.Y + range >= Settings.WorldSize - 3 || player.MapPosition.Y - range < 3)
        {
            range = 2;
        }

        // Point is copied by value here, since the code later changes corner's fields without
        // touching the player.
        Point source = player.MapPosition;

        //Find nearest corner
        // 0 - bl, 1 - tl, 2 - tr, 3 - br
        Point corner = source;
        // Nearest of the four rectangle corners by Manhattan distance; on a tie, the corner
        // checked first wins.
        int dist = int.MaxValue;
        int cornerId = 0;

        // The four checks fix the corner ids: 0 bottom-left, 1 top-left, 2 top-right, 3
        // bottom-right.
        int dist2 = Math.Abs(source.X - player.BottomLeftEdge.X) + Math.Abs(source.Y - player.BottomLeftEdge.Y);
        if (dist2 < dist)
        {
            dist = dist2;
            corner = player.BottomLeftEdge;
            cornerId = 0;
        }

        dist2 = Math.Abs(source.X - player.BottomLeftEdge.X) + Math.Abs(source.Y - player.TopRightEdge.Y);
        if (dist2 < dist)
        {
            dist = dist2;
            corner = new Point(player.BottomLeftEdge.X, player.TopRightEdge.Y);
            cornerId = 1;
        }

        dist2 = Math.Abs(source.X - player.TopRightEdge.X) + Math.Abs(source.Y - player.TopRightEdge.Y);
        if (dist2 < dist)
        {
            dist = dist2;
            corner = player.TopRightEdge;
            cornerId = 2;
        }

        dist2 = Math.Abs(source.X - player.TopRightEdge.X) + Math.Abs(source.Y - player.BottomLeftEdge.Y);
        if (dist2 < dist)
        {
            dist = dist2;
            corner = new Point(player.TopRightEdge.X, player.BottomLeftEdge.Y);
            cornerId = 3;
        }

        // A corner within 3 cells of a world corner is swapped for one on the opposite side, so
        // the loop does not head into the walls.
        if (corner.X > Settings.WorldSize - 3)
        {
            if (corner.Y > Settings.WorldSize - 3)
            {
                corner = new Point(player.TopRightEdge.X, player.BottomLeftEdge.Y);
                cornerId = 3;
            }
            else
            if (corner.Y < 3)
            {
                corner = player.TopRightEdge;
                cornerId = 2;
            }
        }
        else
        if (corner.X < 3)
        {
            if (corner.Y > Settings.WorldSize - 3)
            {
                corner = player.BottomLeftEdge;
                cornerId = 0;
            }
            else
            if (corner.Y < 3)
            {
                corner = new Point(player.BottomLeftEdge.X, player.TopRightEdge.Y);
                cornerId = 1;
            }
        }

        // point4 is the end of the loop, a random cell of the bot's own base; it also caps how far
        // point3 runs along.
        Point point1 = new Point();
        Point point2 = new Point();
        Point point3 = new Point();
        Point point4 = RandomPointInBase(player);
        
        // If the corner is straight behind the bot on its current row or column, it is shifted one
        // cell aside so the first move is a turn and not a reversal. The same rule appears in
        // CheckStealFromLocal and CheckAttack.
        if (player.Direction == Vector2.right && source.Y == corner.Y && corner.X < source.X && source.Y > 0) corner.Y--;
        if (player.Direction == Vector2.left && source.Y == corner.Y && corner.X > source.X && source.Y > 0) corner.Y--;
        if (player.Direction == Vector2.up && source.X == corner.X && corner.Y < source.Y && source.X > 0) corner.X--;
        if (player.Direction == Vector2.down && source.X == corner.X && corner.Y > source.Y && source.X > 0) corner.X--;

        // Each corner id sets the signs of the three legs. For corner 0 at (20,20) with draws 3, 4
        // and 5: point1 (17,20), point2 (17,16), point3 (22,16), with point3.X capped at point4.X.
        if (cornerId == 0)
        {
            // Random.Range(2, range) gives 2..range-1 cells for each leg.
            point1 = new Point(corner.X - Random.Range(2, range), corner.Y);
            point2 = new Point(point1.X, point1.Y - Random.Range(2, range));
            point3 = new Point(point1.X + Random.Range(2, range), point2.Y);
            // Keeps the return leg from passing the target cell's column.
            if (point3.X > point4.X)
            {
                point3.X = point4.X;
            }
        }
        else if (cornerId == 1)
        {
            point1 = new Point(corner.X - Random.Range(2, range), corner.Y);
            point2 = new Point(point1.X, point1.Y + Random.Range(2, range));
            point3 = new Point(point1.X + Random.Range(2, range), point2.Y);
            if (point3.X > point4.X)
            {
                point3.X = point4.X;
            }
        }
        else if (cornerId == 2)
        {
            // Right-side corners mirror the left ones: outward is +X and the return leg is capped
            // from below at point4.X.
            point1 = new Point(corner.X + Random.Range(2, range), corner.Y);
            point2 = new Point(point1.X, point1.Y + Random.Range(2, range));
            point3 = new Point(point1.X - Random.Range(2, range), point2.Y);
            if (point3.X < point4.X)
            {
                point3.X = point4.X;
            }
        }
        else if (cornerId == 3)
        {
            point1 = new Point(corner.X + Random.Range(2, range), corner.Y);
            point2 = new Point(point1.X, point1.Y - Random.Range(2, range));
            point3 = new Point(point1.X - Random.Range(2, range), point2.Y);
            if (point3.X < point4.X)
            {
                point3.X = point4.X;
            }
        }

        // Clamps the loop points into the grid; the legs may have pushed them past an edge.
        point1 = TrimStop(point1);
        point2 = TrimStop(point2);
        point3 = TrimStop(point3);

        // Counts how many loop points ended on the world's outermost ring after clamping.
        int borderCount = 0;
        if (corner.X == 0 || corner.Y == 0 || corner.X == Settings.WorldSize - 1 || corner.Y == Settings.WorldSize - 1) borderCount++;
        if (point1.X == 0 || point1.Y == 0 || point1.X == Settings.WorldSize - 1 || point1.Y == Settings.WorldSize - 1) borderCount++;
        if (point2.X == 0 || point2.Y == 0 || point2.X == Settings.WorldSize - 1 || point2.Y == Settings.WorldSize - 1) borderCount++;
        if (point3.X == 0 || point3.Y == 0 || point3.X == Settings.WorldSize - 1 || point3.Y == Settings.WorldSize - 1) borderCount++;
        if (point4.X == 0 || point4.Y == 0 || point4.X == Settings.WorldSize - 1 || point4.Y == Settings.WorldSize - 1) borderCount++;

        // With two or more points on the edge the loop is judged too cramped, so the bot instead
        // searches a path straight home to point4.
        if (borderCount > 1)
        {
            player.Bot.StepsBuilt = 0;
            player.Bot.StepsUsed = 0;
            FindPath(player, player.MapPosition, point4);
        }
        else
        {
            // Each segment appends cells after its start, so the chain runs source, corner,
            // point1, point2, point3, point4 with no repeats at the joins.
            AddWaypointsFromPointToPoint(player, source, corner);
            AddWaypointsFromPointToPoint(player, corner, point1);
            AddWaypointsFromPointToPoint(player, point1, point2);
            AddWaypointsFromPointToPoint(player, point2, point3);
            AddWaypointsFromPointToPoint(player, point3, point4);
        }
    }

    /// <summary>
    /// Clamps a point into 0..WorldSize - 1 on both axes; the point is a copy, so the caller's
    /// value is unchanged until it assigns the result.
    /// </summary>
    public static Point TrimStop(Point p)
    {
        if (p.X < 0) p.X = 0;
        if (p.Y < 0) p.Y = 0;
        if (p.X >= Settings.WorldSize) p.X = Settings.WorldSize - 1;
        if (p.Y >= Settings.WorldSize) p.Y = Settings.WorldSize - 1;

        return p;
    }

    /// <summary>
    /// Appends an L-shaped run of single cells from start (excluded) to end (included) to the bot's
    /// waypoints. For the first segment of a plan, a bot moving horizontally changes Y first so its
    /// first move is a turn; later segments change X first. For example, start (5,5), end (7,4),
    /// moving right, empty plan: (5,4), (6,4), (7,4).
    /// </summary>
    public static void AddWaypointsFromPointToPoint(Player player, Point start, Point end)
    {
        // Equal endpoints add nothing, so chained calls can share a point.
        if (start.X == end.X && start.Y == end.Y)
        {
            return;
        }

        // signX and signY default to +1 and only flip when the end is behind, so a zero difference
        // simply skips that leg.
        int signX = 1;
        if (end.X - start.X < 0) signX = -1;

        int signY = 1;
        if (end.Y - start.Y < 0) signY = -1;

        // previous walks from start towards end one cell per waypoint.
        Point previous = new Point(start.X, start.Y);

        // Only the first segment checks the bot's heading, because only its first step can reverse
        // the current direction.
        if (player.Bot.StepsBuilt == 0)
        {
            // Moving along X, the first step goes along Y so it is not a reversal.
            if (player.Direction == Vector2.left || player.Direction == Vector2.right)
            {
                while (previous.Y != end.Y)
                {
                    previous.Y += signY;
                    player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
                }

                while (previous.X != end.X)
                {
                    previous.X += signX;
                    player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
                }
            }
            else
            {
                while (previous.X != end.X)
                {
                    previous.X += signX;
                    player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
                }

                while (previous.Y != end.Y)
                {
                    previous.Y += signY;
                    player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
                }
            }
        }
        else
        {
            // Later segments always go X first, then Y.
            while (previous.X != end.X)
            {
                previous.X += signX;
                player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
            }

            while (previous.Y != end.Y)
            {
                previous.Y += signY;
                player.Bot.Waypoints[player.Bot.StepsBuilt++] = new Point(previous.X, previous.Y);
            }
        }
    }

    /// <summary>
    /// When a steal plan runs out while the bot is still outside its base, plans a path back to a
    /// random owned cell.
    /// </summary>
    private void ReturnAfterStealing(Player player)
    {
        if (player.Steps == 0)
        {
            return;
        }

        Point home = RandomPointInBase(player);
        FindPath(player, player.MapPosition, home);
    }

    /// <summary>
    /// Thief behaviour: picks a random cell of the local player's base, and if it lies within
    /// StealRange on both axes, plans an L-shaped run straight to it.
    /// </summary>
    private void CheckStealFromLocal(Player player)
    {
        if (!LocalPlayer.IsAlive)
        {
            return;
        }

        // Random owned cell of the local player, so repeated checks aim at different parts of its
        // base.
        Point target = RandomPointInBase(LocalPlayer);

        float diffX = Math.Abs(player.MapPosition.X - target.X);
        float diffY = Math.Abs(player.MapPosition.Y - target.Y);

        // The range test uses each axis separately, so it is a square around the bot, not a
        // diamond.
        if (diffX <= player.Bot.StealRange && diffY <= player.Bot.StealRange)
        {
            player.Bot.StepsBuilt = 0;
            player.Bot.StepsUsed = 0;

            Point mapPosition = player.MapPosition;
            // Same anti-reversal shift as in BuildWaypoints: a target straight behind the bot on
            // its line is moved one cell aside.
            if (player.Direction == Vector2.right && mapPosition.Y == target.Y && target.X < mapPosition.X && mapPosition.Y > 0)
            {
                target.Y--;
            }

            if (player.Direction == Vector2.left && mapPosition.Y == target.Y && target.X > mapPosition.X && mapPosition.Y > 0)
            {
                target.Y--;
            }

            if (player.Direction == Vector2.up && mapPosition.X == target.X && target.Y < mapPosition.Y && mapPosition.X > 0)
            {
                target.X--;
            }

            if (player.Direction == Vector2.down && mapPosition.X == target.X && target.Y > mapPosition.Y && mapPosition.X > 0)
            {
                target.X--;
            }

            // Appends to the list cleared above; IsStealing blocks other behaviours until
            // ChangePlace clears it.
            AddWaypointsFromPointToPoint(player, mapPosition, target);
            player.Bot.IsStealing = true;
        }
    }

    /// <summary>
    /// Runs home when the local player is near: if the bot is out on a tail of at least 2 cells,
    /// the local player is within Manhattan distance 40, and the nearest own cell is at least half
    /// that distance away, it plans a path home and marks itself as running away.
    /// </summary>
    private void CheckRunAway(Player player)
    {
        if (player.Steps == 0)
        {
            return;
        }

        // A bot that has just left its base (one tail cell) does not flee.
        if (player.Steps == 1)
        {
            return;
        }

        if (!LocalPlayer.IsAlive)
        {
            return;
        }

        float diffX = Math.Abs(player.MapPosition.X - LocalPlayer.MapPosition.X);
        float diffY = Math.Abs(player.MapPosition.Y - LocalPlayer.MapPosition.Y);

        // Local players more than 40 cells away in Manhattan distance are ignored.
        if (diffX + diffY > 40)
        {
            return;
        }

        // Nearest cell of the bot's own base by Manhattan distance.
        Point closestPointInBase = ClosestPointInBase(player);

        float bDiffX = Math.Abs(player.MapPosition.X - closestPointInBase.X);
        float bDiffY = Math.Abs(player.MapPosition.Y - closestPointInBase.Y);

        // Flees when the base is at least half as far as the local player. For example, local
        // player 20 away gives 10; base 12 away is at least 10, so the bot flees.
        float locDiff = (diffX + diffY) / 2;
        float bDiff = (bDiffX + bDiffY);

        // The equal case also counts as too far from home, so the bot flees.
        if (bDiff >= locDiff)
        {
            player.Bot.StepsBuilt = 0;
            player.Bot.StepsUsed = 0;

            Point mapPosition = player.MapPosition;
            FindPath(player, mapPosition, closestPointInBase);
            player.Bot.IsRunningAway = true;
        }
    }

    /// <summary>
    /// Attacker behaviour: when the local player is out on a tail, targets the nearest tail cell
    /// within AttackRange on both axes and plans an L-shaped run onto it.
    /// </summary>
    private void CheckAttack(Player player)
    {
        if (LocalPlayer.Steps == 0)
        {
            return;
        }

        if (!LocalPlayer.IsAlive)
        {
            return;
        }

        // (0,0) doubles as "no target", so a tail cell at (0,0) is never attacked.
        Point point = new Point(0, 0);
        float dMin = int.MaxValue;

        // Scans only the local player's bounding rectangle, which holds all of its tail.
        for (int i = LocalPlayer.BottomLeftEdge.X; i <= LocalPlayer.TopRightEdge.X; i++)
        {
            for (int j = LocalPlayer.BottomLeftEdge.Y; j <= LocalPlayer.TopRightEdge.Y; j++)
            {
                if (LocalPlayer.Tail[i, j] > 0)
                {
                    float diffX = Math.Abs(player.MapPosition.X - i);
                    float diffY = Math.Abs(player.MapPosition.Y - j);

                    // Box test per axis first, then Manhattan distance picks the nearest cell in
                    // that box.
                    if (diffX <= player.Bot.AttackRange && diffY <= player.Bot.AttackRange)
                    {
                        float d = diffX + diffY;
                        if (d < dMin)
                        {
                            dMin = d;
                            point.X = i;
                            point.Y = j;
                        }
                    }
                }
            }
        }

        // Target found; the same anti-reversal shift is applied before planning.
        if (point.X != 0 || point.Y != 0)
        {
            player.Bot.StepsBuilt = 0;
            player.Bot.StepsUsed = 0;

            Point mapPosition = player.MapPosition;
            if (player.Direction == Vector2.right && mapPosition.Y == point.Y && point.X < mapPosition.X &&
                mapPosition.Y > 0)
            {
                point.Y--;
            }

            if (player.Direction == Vector2.left && mapPosition.Y == point.Y && point.X > mapPosition.X &&
                mapPosition.Y > 0)
            {
                point.Y--;
            }

            if (player.Direction == Vector2.up && mapPosition.X == point.X && point.Y < mapPosition.Y &&
                mapPosition.X > 0)
            {
                point.X--;
            }

            if (player.Direction == Vector2.down && mapPosition.X == point.X && point.Y > mapPosition.Y &&
                mapPosition.X > 0)
            {
                point.X--;
            }

            AddWaypointsFromPointToPoint(player, mapPosition, point);
            player.Bot.IsAttacking = true;
        }
    }

    /// <summary>
    /// After an attack plan runs out with the bot still outside its base, plans a path back to a
    /// random owned cell.
    /// </summary>
    private void ReturnAfterAttack(Player player)
    {
        if (player.Steps == 0)
        {
            return;
        }

        Point home = RandomPointInBase(player);
        FindPath(player, player.MapPosition, home);
    }

    /// <summary>
    /// Direction buttons set NextDirection, which ChangePlace applies at the next cell; turning
    /// straight back into the current direction is refused.
    /// </summary>
    public void UIMoveUp()
    {
        if (LocalPlayer.Direction == Vector2.down) return;
        LocalPlayer.NextDirection = Vector2.up;
    }

    public void UIMoveDown()
    {
        if (LocalPlayer.Direction == Vector2.up) return;
        LocalPlayer.NextDirection = Vector2.down;
    }

    public void UIMoveLeft()
    {
        if (LocalPlayer.Direction == Vector2.right) return;
        LocalPlayer.NextDirection = Vector2.left;
    }

    public void UIMoveRight()
    {
        if (LocalPlayer.Direction == Vector2.left) return;
        LocalPlayer.NextDirection = Vector2.right;
    }

    /// <summary>
    /// Switches to the game screen first and then starts the round; FromTitleToGameUI sees
    /// GamesPlayed before RestartGame increments it, which is how the help screen shows on the very
    /// first game.
    /// </summary>
    public void UIStartTournament()
    {
        FromTitleToGameUI();
        StartTournament();
    }

    //----USER INTERFACE---

    public void UIShowControlSelection()
    {
        // Opens the control chooser. With no type chosen yet, it shows the first-time header and
        // hides OK until a choice is made; otherwise it highlights the current type through its
        // select handler.
        ControlSelectionScreen.SetActive(true);

        // ControlType -1 only occurs before the first choice is saved.
        if (ControlType == -1)
        {
            ControlSettingsHeader1.SetActive(false);
            ControlSettingsHeader2.SetActive(true);
            ControlSettingsOKBtn.SetActive(false);
        }
        else
        {
            ControlSettingsHeader1.SetActive(true);
            ControlSettingsHeader2.SetActive(false);
            ControlSettingsOKBtn.SetActive(true);
        }
        LeftJoystickSelectedShow.SetActive(false);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(false);

        // Re-running the matching select handler restores the highlight and the OK button.
        switch (ControlType)
        {
            case 0:
                UISwipeSelected();
                break;
            case 1:
                UILeftJoystickSelected();
                break;
            case 2:
                UIRightJoystickSelected();
                break;
            case 3:
                UILeftJoystick2Selected();
                break;
            case 4:
                UIRightJoystick2Selected();
                break;
            case 5:
                UIPointSelected();
                break;
        }

        // Hidden here; the close paths reopen it only when the game screen is not active.
        TitleUI.SetActive(false);
    }

    /// <summary>
    /// Each select handler stores its code in ControlType without saving; UIHideControlSelection
    /// saves it.
    /// </summary>
    public void UILeftJoystickSelected()
    {
        ControlType = 1;
        LeftJoystickSelectedShow.SetActive(true);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(false);

        ControlSettingsOKBtn.SetActive(true);
    }

    public void UIRightJoystickSelected()
    {
        ControlType = 2;
        RightJoystickSelectedShow.SetActive(true);
        LeftJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(false);

        ControlSettingsOKBtn.SetActive(true);
    }

    public void UISwipeSelected()
    {
        ControlType = 0;
        LeftJoystickSelectedShow.SetActive(false);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(true);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(false);

        ControlSettingsOKBtn.SetActive(true);
    }

    public void UILeftJoystick2Selected()
    {
        ControlType = 3;
        LeftJoystickSelectedShow.SetActive(false);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(true);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(false);

        ControlSettingsOKBtn.SetActive(true);
    }

    public void UIRightJoystick2Selected()
    {
        ControlType = 4;
        LeftJoystickSelectedShow.SetActive(false);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(true);
        PointSelectedShow.SetActive(false);

        ControlSettingsOKBtn.SetActive(true);
    }

    public void UIPointSelected()
    {
        ControlType = 5;
        LeftJoystickSelectedShow.SetActive(false);
        RightJoystickSelectedShow.SetActive(false);
        SwipeSelectedShow.SetActive(false);
        LeftJoystick2SelectedShow.SetActive(false);
        RightJoystick2SelectedShow.SetActive(false);
        PointSelectedShow.SetActive(true);

        ControlSettingsOKBtn.SetActive(true);
    }

    /// <summary>
    /// Confirms the control choice: logs it, saves it, closes the chooser, and either returns to
    /// the title or applies the layout in game.
    /// </summary>
    public void UIHideControlSelection()
    {
        // Nothing to confirm before a type is picked, so the chooser stays open.
        if (ControlType == -1)
        {
            return;
        }

        PostIndicator(Events.ChangeControl, ControlType.ToString());

        FirebaseAnalytics.LogEvent("control", new Parameter("type", ControlType));
        Analytics.CustomEvent("control", new Dictionary<string, object>
        {
            { "type", ControlType }
        });

        // SaveUseJoystick also sets ControlType, so the in-memory and saved values match.
        SaveUseJoystick(ControlType);
        ControlSelectionScreen.SetActive(false);

        // The chooser can be opened from the title or mid-game; SetControls places the joystick in
        // game.
        if (!GameUI.activeSelf)
        {
            TitleUI.SetActive(true);
        }
        else
        {
            SetControls();
        }
    }

    /// <summary>
    /// Button handler for the reward video that grants the bigger start.
    /// </summary>
    public void UIStartBigger()
    {
        ShowRewardBasedVideo();
    }

    public void UIShowLeaderboard()
    {
        ShowLeaderboard();
    }

    /// <summary>
    /// Best score of the current mode; UpdateScore and FromGameToTitleUI compare against it.
    /// </summary>
    private float BestScore()
    {
        if (GameMode == 0)
        {
            return BestScoreClassic;
        }
        else
        {
            return BestScoreExtreme;
        }
    }

    /// <summary>
    /// Rate prompt answers. Rating and declining both store "never", while later stores state 1,
    /// which FromGameToTitleUI resets after enough further play. Each answer is logged with play
    /// statistics.
    /// </summary>
    public void UIRateButton()
    {
        // Stored first, so the prompt cannot reappear even if logging fails.
        SaveRateNever();
        RateMenu2.SetActive(false);
        PostIndicator(Events.RateYes, GamesPlayed.ToString(), ActivelySumTime.ToString(), CurrentScore.ToString(), BestScore().ToString());

        FirebaseAnalytics.LogEvent("rate-yes", new Parameter("games", GamesPlayed), new Parameter("time", ActivelySumTime), new Parameter("score", CurrentScore), new Parameter("bestscore", BestScore()));
        Analytics.CustomEvent("rate-yes", new Dictionary<string, object>
        {
            { "games", GamesPlayed },
            { "time", ActivelySumTime },
            { "score", CurrentScore },
            { "bestscore", BestScore() }
        });
    }

    /// <summary>
    /// State 1 stops the prompt until ActivelySumTime reaches Settings.RateNextDuration, then
    /// SaveRateAgain re-arms it.
    /// </summary>
    public void UIRateLater()
    {
        SaveRateLater();
        RateMenu2.SetActive(false);
        PostIndicator(Events.RateLater, GamesPlayed.ToString(), ActivelySumTime.ToString(), CurrentScore.ToString(), BestScore().ToString());

        FirebaseAnalytics.LogEvent("rate-later", new Parameter("games", GamesPlayed), new Parameter("time", ActivelySumTime), new Parameter("score", CurrentScore), new Parameter("bestscore", BestScore()));
        Analytics.CustomEvent("rate-later", new Dictionary<string, object>
        {
            { "games", GamesPlayed },
            { "time", ActivelySumTime },
            { "score", CurrentScore },
            { "bestscore", BestScore() }
        });
    }

    /// <summary>
    /// State 2 is never reset by the code here.
    /// </summary>
    public void UIRateNever()
    {
        SaveRateNever();
        RateMenu2.SetActive(false);
        PostIndicator(Events.RateNever, GamesPlayed.ToString(), ActivelySumTime.ToString(), CurrentScore.ToString(), BestScore().ToString());

        FirebaseAnalytics.LogEvent("rate-never", new Parameter("games", GamesPlayed), new Parameter("time", ActivelySumTime), new Parameter("score", CurrentScore), new Parameter("bestscore", BestScore()));
        Analytics.CustomEvent("rate-never", new Dictionary<string, object>
        {
            { "games", GamesPlayed },
            { "time", ActivelySumTime },
            { "score", CurrentScore },
            { "bestscore", BestScore() }
        });
    }

    /// <summary>
    /// First rate step: a happy player is asked to rate.
    /// </summary>
    public void UIEnjoyYes()
    {
        RateMenu1.SetActive(false);
        RateMenu2.SetActive(true);
    }

    /// <summary>
    /// An unhappy player is offered the feedback form instead of the rating.
    /// </summary>
    public void UIEnjoyNo()
    {
        RateMenu1.SetActive(false);
        RateMenu3.SetActive(true);
    }

    /// <summary>
    /// Sending feedback also turns the rate prompt off for good.
    /// </summary>
    public void UIFeedbackSend()
    {
        SaveRateNever();
        string feedback = FeedbackText.text;
        string email = FeedbackEmailText.text;
        PostIndicator(Events.Feedback, feedback, email);
        RateMenu3.SetActive(false);
    }

    /// <summary>
    /// Cancelling feedback counts as "never" as well.
    /// </summary>
    public void UIFeedbackCancel()
    {
        SaveRateNever();
        RateMenu3.SetActive(false);
    }

    /// <summary>
    /// Closes help and returns to the title, or, in game, opens the control chooser if no control
    /// type is set, which is the first-game flow.
    /// </summary>
    public void UICloseHelp()
    {
        HelpScreen.SetActive(false);

        // Help shown from the title goes back to it; help shown at the first game leads into
        // choosing controls.
        if (!GameUI.activeSelf)
        {
            TitleUI.SetActive(true);
        }
        else
        if (ControlType == -1)
        {
            UIShowControlSelection();
        }
    }

    /// <summary>
    /// Applies the loaded GameMode through the matching handler, which also refreshes the best
    /// score label.
    /// </summary>
    public void SetMode()
    {
        if (GameMode == 0)
        {
            UISetClassicMode();
        }
        else
        {
            UISetExtremeMode();
        }
    }

    /// <summary>
    /// The mode buttons change GameMode and show that mode's best score; the mode is persisted in
    /// SaveGameStat.
    /// </summary>
    public void UISetClassicMode()
    {
        GameMode = 0;
        BestScoreText.text = BestScore().ToString() + "%";
    }

    public void UISetExtremeMode()
    {
        GameMode = 1;
        BestScoreText.text = BestScore().ToString() + "%";
    }

    /// <summary>
    /// Opens the skins screen centred on the avatar in use, so browsing starts from the current
    /// choice.
    /// </summary>
    public void UIOpenSkins()
    {
        PointedAvatorId = SelectedAvatorId;
        StraightScrollviews();
        SkinsUI.SetActive(true);
    }

    /// <summary>
    /// Shows the store with store prices when IAP has loaded them, otherwise with fixed fallback
    /// labels.
    /// </summary>
    public void UIOpenStore()
    {
        // The IAP type is separate and exposes loaded prices as strings.
        if (IAP.Instance.PricesLoaded)
        {
            CostItems[0].text = IAP.Instance.Price1;
            CostItems[1].text = IAP.Instance.Price2;
            CostItems[2].text = IAP.Instance.Price3;
            CostItems[3].text = IAP.Instance.Price4;
            CostItemRemoveAds.text = IAP.Instance.PriceRemoveAds;
        }
        else
        {
            CostItems[0].text = "$ 0.99";
            CostItems[1].text = "$ 2.99";
            CostItems[2].text = "$ 4.99";
            CostItems[3].text = "$ 9.99";
            CostItemRemoveAds.text = "$ 2.49";
        }
        StoreUI.SetActive(true);
    }

    /// <summary>
    /// Buy button on a locked avatar: reads the face id from the item's hidden text, fills the
    /// confirm panel with that origami in the current face color, and remembers the id for
    /// UIDoUnlockAvator.
    /// </summary>
    public void UIUnlockAvator(Text avatorIdText)
    {
        // The text was written by CreateAvatarImages, so it parses to a valid face id.
        int avatorId = int.Parse(avatorIdText.text);

        // An already unlocked avatar opens no purchase panel.
        if (UnlockedAvators[avatorId] == 1)
        {
            Debug.Log("Oops. Already unlocked");
            return;
        }

        int avatorCost = Settings.AvatorCost[avatorId];

        // The panel is shown before the cost is known to be affordable; UIDoUnlockAvator checks
        // the coins.
        SingleItemBuy.SetActive(true);

        SingleItemBuyOrigami.GetComponent<Image>().sprite = avatorCanvas[avatorId].transform.GetChild(1).gameObject.GetComponent<Image>().sprite;
        SingleItemBuyOrigami.GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];
        SingleItemBuyOrigami.GetComponent<Image>().SetNativeSize();

        AvatarPurchasedAnim.SetActive(false);
        AvatarPurchasedAnim.GetComponent<Image>().sprite = avatorCanvas[avatorId].transform.GetChild(1).gameObject.GetComponent<Image>().sprite;
        AvatarPurchasedAnim.GetComponent<Image>().color = Colors.ColorSetBase[CurrentAvatorColorId];
        AvatarPurchasedAnim.GetComponent<Image>().SetNativeSize();

        // Mirrored faces are flipped through the parent's scale, and the scale is set back to
        // normal otherwise so an earlier flip does not stay.
        if (Settings.HorizontalFlipAvator[avatorId] != 0)
        {
            AvatarPurchasedAnim.transform.parent.localScale = new Vector3(-1, 1, 1);
            SingleItemBuyOrigami.transform.parent.localScale = new Vector3(-1, 1, 1);
        }
        else
        {
            AvatarPurchasedAnim.transform.parent.localScale = new Vector3(1, 1, 1);
            SingleItemBuyOrigami.transform.parent.localScale = new Vector3(1, 1, 1);
        }

        SingleItemBuyCost.text = avatorCost.ToString();

        // Remembered for the confirm button.
        lastUnlockingAvatorId = avatorId;
    }

    /// <summary>
    /// Confirms the purchase: with enough coins, pays, unlocks, selects and saves, then closes the
    /// panel and plays the purchase animation. With too few coins, nothing changes and the panel
    /// stays open.
    /// </summary>
    public void UIDoUnlockAvator()
    {
        if (lastUnlockingAvatorId == -1)
        {
            return;
        }

        int avatorCost = Settings.AvatorCost[lastUnlockingAvatorId];

        // Checked here as well as in SpendCoins, so the unlock only happens when the payment goes
        // through.
        if (Coins >= avatorCost)
        {
            SpendCoins(avatorCost);

            // The new avatar becomes both selected and pointed, so StraightScrollviews centres it.
            UnlockedAvators[lastUnlockingAvatorId] = 1;
            SelectedAvatorId = lastUnlockingAvatorId;
            PointedAvatorId = lastUnlockingAvatorId;

            avatorCanvas[lastUnlockingAvatorId].transform.GetChild(2).gameObject.SetActive(false);
            avatorCanvas[lastUnlockingAvatorId].transform.GetChild(3).gameObject.SetActive(false);

            // Persisted at once, so a crash cannot lose a paid unlock.
            SaveAvatorsUnlocks();

            SingleItemBuy.SetActive(false);
            lastUnlockingAvatorId = -1;
            // Re-centres the lists on the new selection.
            StraightScrollviews();

            AvatarPurchasedAnim.SetActive(true);
        }
    }

    //--------------------- DEBUG----------------
    void InitLine()
    {
        // Debug only: a five-point line renderer that draws the local player's bounding box, the
        // fifth point closing the loop.
        DebugLine = GameObject.Find("DebugLine");

        LineRenderer lineRenderer = DebugLine.AddComponent<LineRenderer>();
        lineRenderer.sortingLayerName = "Overlay";
        lineRenderer.SetVertexCount(5);
        lineRenderer.SetWidth(0.3F, 0.3F);
        lineRenderer.useWorldSpace = true;
        lineRenderer.material = BlockMaterials[0];
    }

    /// <summary>
    /// Outlines the player's bounds in world space through ApplyOffset, going round the corners and
    /// back to the start.
    /// </summary>
    void RenderBox(Player player)
    {
        LineRenderer lineRenderer = DebugLine.GetComponent<LineRenderer>();

        lineRenderer.SetPosition(0, ApplyOffset(player.BottomLeftEdge));
        lineRenderer.SetPosition(1, ApplyOffset(player.BottomLeftEdge.X, player.TopRightEdge.Y));
        lineRenderer.SetPosition(2, ApplyOffset(player.TopRightEdge));
        lineRenderer.SetPosition(3, ApplyOffset(player.TopRightEdge.X, player.BottomLeftEdge.Y));
        lineRenderer.SetPosition(4, ApplyOffset(player.BottomLeftEdge));
    }

    void DebugRender()
    {
        RenderBox(LocalPlayer);
    }

    /// <summary>
    /// Clears the player's whole tail grid, not just its bounds, then resets the player object.
    /// </summary>
    void ResetPlayer(Player player)
    {
        // Clear out all player's tail
        for (int k = 0; k < Settings.WorldSize; k++)
        {
            // The whole grid is scanned because the bounds may already be stale when a player
            // dies.
            for (int z = 0; z < Settings.WorldSize; z++)
            {
                if (player.Tail[k, z] > 0)
                {
                    player.Tail[k, z] = 0;
                }
            }
        }

        // Reset is called only after the tail grid is clear.
        player.Reset();
    }

    /// <summary>
    /// Removes a player from the board: shows the break effect if it is on screen, releases every
    /// owned cell (with a fade-out if the local player is alive and the cell is visible), fades the
    /// tail, marks the player dead, drops its rank, and for the local player records stats and
    /// schedules the return to the title. skipDieAnimation turns off the cell fade.
    /// </summary>
    void Die(Player player, bool skipDieAnimation = false)
    {
        // Debug settings can make everyone, or only the local player, immortal.
        if (Settings.NoDie)
        {
            return;
        }

        if (player.IsLocal && Settings.LocalNoDie)
        {
            return;
        }

        // No break effect while the title screen is up.
        if (!TitleUI.activeSelf)
        {
            BoomPrefab.transform.position = ApplyOffset(player.BreakPosition);
            // Only effects within the visible half-extents around the local player are shown.
            if (Mathf.Abs(BoomPrefab.transform.position.x - LocalPlayer.WorldPosition.x) <= visSizeH && Mathf.Abs(BoomPrefab.transform.position.y - LocalPlayer.WorldPosition.y) <= visSizeV)
            {
                // Turned off and on, so the object is enabled afresh even when it is already
                // active.
                BoomPrefab.SetActive(false);
                BoomPrefab.SetActive(true);
            }
        }

        // Full-grid scan, because bounds may be stale; every cell the player owned is freed.
        for (int k = 0; k < Settings.WorldSize; k++)
        {
            for (int z = 0; z < Settings.WorldSize; z++)
            {
                Place place = Map[k, z];

                if (place.Owner == player)
                {
                    // Cells fade only while the local player is alive and fading was not turned
                    // off.
                    if ((LocalPlayer.IsAlive) && (!skipDieAnimation))
                    {
                        // Only cells in the visible rectangle get a fade; the rest are cleared at
                        // once.
                        if ((k >= _x1) && (k <= _x2) && (z >= _y1) && (z <= _y2))
                        {
                            // Start values of 1.1 to 1.9 make nearby cells vanish at slightly
                            // different times.
                            place.ZombieRenderedAmount = 1 + UnityEngine.Random.Range(0.1f, 0.9f);
                            place.ZombieType = 1;
                            place.ZombieSkinId = player.TrailColorId;
                        }
                        else
                        {
                            place.ZombieRenderedAmount = 0;
                        }
                    }

                    // IsLeft and IsRight are not cleared here; MarkLowestAndHighest resets the
                    // flags when a cell is owned again.
                    place.Owner = null;
                    place.IsBottom = false;
                    place.IsTop = false;
                    place.RenderedAmount = 1;
                }
            }
        }

        // TailX and TailY only record the first TailSizeMaxAnimated steps, so longer tails get no
        // fade.
        if (player.Steps < Settings.TailSizeMaxAnimated)
        {
            // Tail
            for (int r = 0; r < player.Steps; r++)
            {
                // Tail cells are visited in the order they were laid.
                int x = player.TailX[r];
                int y = player.TailY[r];

                if (player.Tail[x, y] > 0)
                {
                    Place place = Map[x, y];
                    // Later cells start higher and so stay longer. For example, with 10 steps,
                    // cell 5 starts at 5 and cell 9 at 9.
                    float amount = (float)r / player.Steps;

                    if ((x >= _x1) && (x <= _x2) && (y >= _y1) && (y <= _y2))
                    {
                        // Type 2 cells are drawn at full size while the amount is at least 1, so
                        // the tail disappears from its oldest end.
                        place.ZombieRenderedAmount = amount * 10;
                        place.ZombieType = 2;
                        place.ZombieSkinId = player.TrailColorId;
                    }
                    else
                    {
                        place.ZombieRenderedAmount = 0;
                    }
                }
                else
                {
                    Debug.Log("Oops!");
                }
            }
        }

        // Marked dead before ResetPlayer, so Move, Render and the collision checks skip this
        // player from now on.
        player.IsAlive = false;

        player.NameText.SetActive(false);

        // The tail is cleared after the fade values were set from it.
        ResetPlayer(player);

        // Moves the player to the bottom of SortedPlayers.
        LoseRank(player);

        // While the local player's death is pending, further deaths get no particle burst.
        if (!dieSoon)
        {
            // A burst still playing is cleared so the new one starts at the new place.
            if (DieAnimation.GetComponent<ParticleSystem>().isPlaying)
            {
                DieAnimation.GetComponent<ParticleSystem>().SetParticles(null, 0);
                DieAnimation.SetActive(false);
            }

            DieAnimation.transform.position = player.WorldPosition;
            DieAnimation.SetActive(true);

            DieAnimation.GetComponent<ParticleSystem>().startColor = Colors.PlayerSet[player.FaceColorId];
            DieAnimation.GetComponent<ParticleSystem>().Play();
        }

        // Local-only wording for the death message; LastKilledByText is set by ChangePlace when
        // another player kills the local one.
        if (player.IsLocal)
        {
            // A self-kill clears the killer's name.
            if (KilledHimself == 1)
            {
                LastKilledByText.text = String.Empty;
                KilledByMessage.text = "Killed himself!";
                LastKilledByLabel.SetActive(false);
            }
            else
            {
                KilledByMessage.text = "Killed By " + LastKilledByText.text + ". Destroy him and get 50 coins!";
            }

            // Round time is added to the play time that gates the rate prompt.
            float durationGame = Mathf.Round(Time.time - LevelStartTime);
            this.ActivelySumTime += durationGame;
            PostIndicator(Events.Died, durationGame.ToString(), CurrentScore.ToString(), KilledCount.ToString(), KilledHimself.ToString(), ControlType.ToString());

            FirebaseAnalytics.LogEvent("died", new Parameter("duration", durationGame), new Parameter("score", CurrentScore), new Parameter("bestscore", this.BestScore()), new Parameter("killed", KilledCount), new Parameter("killedhimself", KilledHimself), new Parameter("controltype", ControlType));
            Analytics.CustomEvent("died", new Dictionary<string, object>
            {
                { "duration", durationGame },
                { "score", CurrentScore },
                { "bestscore", this.BestScore() },
                { "killed", KilledCount },
                { "killedhimself", KilledHimself },
                { "controltype", ControlType }
            });

            // Saves the round count, total time, last play time and mode.
            SaveGameStat();
        }

        // Hides the local head and label, closes a pending quit dialog, zooms out, and returns to
        // the title 1.5 seconds later through Move.
        if (player.IsLocal)
        {
            PlayerPrefab.SetActive(false);
            LocalNameObject.gameObject.SetActive(false);
            // Any open quit dialog is closed here because the round has already ended.
            if (_dialogQuitVisible)
            {
                _dialogQuitVisible = false;
                MNAndroidNative.dismissDialog();
            }
            // Zooms out to the idle size while the death delay runs.
            ParkCamera();
            // Move counts this down and then calls FromGameToTitleUI.
            DieLocalIn(1.5f);
        }
    }

    /// <summary>
    /// True while the native rate dialog is open; it also stops the interstitial at game over.
    /// </summary>
    bool dialogRateVisible = false;

    /// <summary>
    /// Maps the native rate dialog's result onto the same handlers as the in-game buttons.
    /// </summary>
    void OnRatePopUpClose(MNDialogResult result)
    {
        dialogRateVisible = false;

        switch (result)
        {
            case MNDialogResult.RATED://YES
                {
                    UIRateButton();
                    break;
                }
            case MNDialogResult.REMIND://Later
                {
                    UIRateLater();
                    break;
                }
            case MNDialogResult.DECLINED://NO
                {
                    UIRateNever();
                    break;
                }
        }
    }
    //-----------------------------

    float timeBeforeDie = 0;
    /// <summary>
    /// dieSoon is set by DieLocalIn and cleared by Move when the countdown ends; timeBeforeDie
    /// holds the seconds left.
    /// </summary>
    bool dieSoon;
    /// <summary>
    /// Counts frames up to 120, then Move resets it and respawns bots; Render refreshes name labels
    /// on the frame where it is 0.
    /// </summary>
    int frameCounter;
    /// <summary>
    /// Index of the bot group moving this frame; it cycles through 0..GroupsCount - 1.
    /// </summary>
    int groupCounter = 1;

    /// <summary>
    /// Scratch grid for FillBase: true for the player's own cells and for cells already
    /// flood-tested.
    /// </summary>
    bool[,] TestMap = new bool[Settings.WorldSize, Settings.WorldSize];

    /// <summary>
    /// Marks own cells true and all other cells false inside the player's bounds; FillBase must
    /// call it after TailToMap so the new cells count as walls.
    /// </summary>
    void PrepareTestMap(Player player)
    {
        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                if (Map[k, z].Owner == player)
                {
                    TestMap[k, z] = true;
                }
                else
                {
                    TestMap[k, z] = false;
                }
            }
        }
    }

    /// <summary>
    /// Turns the player's tail into owned ground. A tail cell on another player's head kills that
    /// player; a cell taken from another player's base marks that player's bounds invalid, so
    /// ClearTail can rebuild it.
    /// </summary>
    void TailToMap(Player player)
    {
        //Check if player's tail overlaps any base, then claim that base
        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            // Tail cells lie inside the bounds, so scanning the rectangle finds all of them.
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                if (player.Tail[k, z] > 0)
                {
                    Place place = Map[k, z];
                    // Only cells owned by someone else need handling before they change hands.
                    if (place.Owner != null && place.Owner != player)
                    {
                        // Taking the cell under another player's head kills that player, credited
                        // to the local player if it is the one capturing.
                        if ((place.Owner.MapPosition.X == k) && (place.Owner.MapPosition.Y == z))
                        {
                            if (player.IsLocal)
                            {
                                KilledCount++;
                            }
                            Die(place.Owner);
                        }
                        else
                        {
                            // Partial loss: the victim is rebuilt later through Rebounds in
                            // ClearTail.
                            place.Owner.InvalidateBounds();
                        }
                    }

                    // Each converted tail cell adds one to the count and is shown fully at once,
                    // without the appear animation.
                    player.BlocksCaptured++;
                    place.Owner = player;
                    place.RenderedAmount = 1;
                    place.RenderSpeed = 1;
                }
            }
        }
    }

    /// <summary>
    /// Captures the area enclosed by the tail: the tail becomes owned, then each non-owned region
    /// in the bounds is flood-tested, and a region that cannot reach the edge of the bounds is
    /// filled. For example, a ring of own cells around one empty cell: the test from the centre
    /// meets only own cells, so that cell is filled.
    /// </summary>
    public void FillBase(Player player)
    {
        // The tail must be owned first, or it would not act as a wall for TestArea.
        TailToMap(player);
        // Rebuilds TestMap after TailToMap has changed ownership.
        PrepareTestMap(player);

        // TestArea marks visited cells true, so each open region is tested once, from its first
        // cell in scan order.
        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                // Only untested, non-owned cells start a new region.
                if (!TestMap[k, z])
                {
                    //Do recursion here, try to find a closed area
                    int xmin, xmax, ymin, ymax;

                    // The region's min and max edges are passed to FillArea for the local player's
                    // sweep animation.
                    var escaped = TestArea(player, k, z, out xmin, out xmax, out ymin, out ymax);

                    // A region that reaches the bounds or the world edge is outside the loop and
                    // stays as it is.
                    if (!escaped)
                    {
                        FillArea(player, k, z, xmin, xmax, ymin, ymax);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Flood-tests one region of TestMap from a start cell, marking cells visited and tracking the
    /// region's min and max. It returns true if the fill tried to step outside the world or the
    /// player's bounds, which means the region is not enclosed.
    /// </summary>
    public bool TestArea(Player player, int initialX, int initialY, out int xmin, out int xmax, out int ymin, out int ymax)
    {
        points.Clear();
        points.Push(new Point(initialX, initialY)); //Push the starting points
        // The search goes on after escaping, so the whole region is marked tested and is not tried
        // again from another cell.
        bool escaped = false;
        // Min and max values
        xmin = int.MaxValue;
        // Max values start at 0 and min values at int.MaxValue, so the first visited cell sets all
        // four.
        xmax = 0;
        ymin = int.MaxValue;
        ymax = 0;

        // Starting from root, DFS for untested areas
        while (points.Size() > 0)
        {
            Point pt = points.Pop(); // Retrieve point on top of the stack, make it tested

            int x = pt.X;
            int y = pt.Y;

            // Stepping off the world or out of the bounds means the region is open.
            if (x < 0 || y < 0 || x >= Settings.WorldSize || y >= Settings.WorldSize)
            {
                escaped = true;
                continue;
            }

            if (x < player.BottomLeftEdge.X || y < player.BottomLeftEdge.Y || x > player.TopRightEdge.X || y > player.TopRightEdge.Y)
            {
                escaped = true;
                continue;
            }

            // Own cells were set true by PrepareTestMap, so they stop the search like walls.
            bool test = TestMap[x, y];

            if (!test)
            {
                // Set before the pushes, so a cell is expanded only once.
                TestMap[x, y] = true;

                points.Push(new Point(x + 1, y)); // Right
                points.Push(new Point(x - 1, y)); // Left
                points.Push(new Point(x, y + 1)); // Up
                points.Push(new Point(x, y - 1)); // Down

                // Update with new min and max values
                if (x < xmin) xmin = x;
                if (x > xmax) xmax = x;
                if (y < ymin) ymin = y;
                if (y > ymax) ymax = y;
            }
        }

        return escaped;
    }

    /// <summary>
    /// Fills one enclosed region with the player's ownership, spreading from the start cell until
    /// it meets the player's own cells. Heads caught inside die, other owners lose cells, and each
    /// new cell gets an appear speed.
    /// </summary>
    public void FillArea(Player player, int initialX, int initialY, int xmin, int xmax, int ymin, int ymax)
    {
        points.Clear();
        points.Push(new Point(initialX, initialY)); //Push the starting points

        // Region width and height in cells, used to turn a cell's position into a 0..1 fraction.
        int distX = xmax - xmin + 1;
        int distY = ymax - ymin + 1;

        // Starting from root, DFS for untested areas
        while (points.Size() > 0)
        {
            Point pt = points.Pop(); // Retrieve point on top of the stack, make it tested
            int x = pt.X;
            int y = pt.Y;

            // Any exception stops this region's fill and is logged, leaving the cells filled so
            // far.
            try
            {
                Place place = Map[x, y];

                // Own cells end the spread; every other cell is taken.
                if (place == null || place.Owner != player)
                {
                    if (place.Owner != null)
                    {
                        // A head inside the captured area kills that player.
                        if ((place.Owner.MapPosition.X == x) && (place.Owner.MapPosition.Y == y))
                        {
                            if (player.IsLocal)
                            {
                                KilledCount++;
                            }
                            Die(place.Owner);
                        }
                        else
                        {
                            place.Owner.InvalidateBounds();
                        }
                    }

                    // RenderedAmount 0.1 starts the appear animation that Render grows to 1.
                    player.BlocksCaptured++;
                    place.Owner = player;

                    place.RenderedAmount = 0.1f;

                    // For the local player, cells grow in a sweep along the direction of travel:
                    // speed (1 - coeff * 0.5) * 3 runs from 3 at the trailing edge to 1.5 at the
                    // far one. For example, moving right with xmin 10 and width 10, cell x 15
                    // gives coeff 0.5 and speed 2.25.
                    if (player.IsLocal)
                    {
                        float coeff = 0;

                        if (player.Direction == Vector2.left)
                        {
                            coeff = (xmax - x) / (float)distX;
                        }
                        else
                        if (player.Direction == Vector2.right)
                        {
                            coeff = (x - xmin) / (float)distX;
                        }
                        else
                        if (player.Direction == Vector2.up)
                        {
                            coeff = (y - ymin) / (float)distY;
                        }
                        else
                        if (player.Direction == Vector2.down)
                        {
                            coeff = (ymax - y) / (float)distY;
                        }

                        // coeff stays 0 if the direction is none of the four, giving the full
                        // speed of 3.
                        place.RenderSpeed = (1 - coeff * .5f) * 3f;
                    }
                    else
                    if ((x >= _x1) && (x <= _x2) && (y >= _y1) && (y <= _y2))
                    {
                        // Visible bot captures animate at a randomised speed scaled by
                        // Settings.VisibleFirst.
                        place.RenderSpeed = Settings.VisibleFirst * (3f + UnityEngine.Random.Range(1f, 3f));
                    }
                    else
                    {
                        // Off-screen captures are shown fully at once, with no animation.
                        place.RenderedAmount = 1;
                        place.RenderSpeed = 1;
                    }

                    // Widens the player's bounds so later scans include the new cell.
                    player.UpdateEdges(x, y);

                    // Neighbours are pushed without bounds checks; an enclosed region is
                    // surrounded by own cells, which stop the spread.
                    points.Push(new Point(x + 1, y)); // Right
                    points.Push(new Point(x - 1, y)); // Left
                    points.Push(new Point(x, y + 1)); // Up
                    points.Push(new Point(x, y - 1)); // Down

                }
            }
            catch (Exception)
            {
                // Ends this region's fill; FillBase carries on with the next region.
                Debug.Log("ooops3");
                break;
            }
        }
    }

    /// <summary>
    /// Sets up PathMap and Visited inside the bot's bounds: tail cells other than the head are
    /// blocked, everything else is open, and parents are reset to (-1,-1).
    /// </summary>
    void PreparePathMap(Player player)
    {
        //Create PathMap based on the extended tail area
        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            // Only the bounds are reset; FindPath never steps outside them.
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                // The head cell stays open so the search can start from it.
                if (player.Tail[k, z] > 0 && (player.MapPosition.X != k || player.MapPosition.Y != z))
                {
                    PathMap[k, z] = 1;
                }
                else
                {
                    PathMap[k, z] = 0; // Not visited and not blocked
                }

                // Every parent is reset, so a path cannot pick up links from an earlier search.
                Visited[k, z] = new Point(-1, -1);
            }
        }

        // Make sure that the start is open
        PathMap[player.PrevPosition.X, player.PrevPosition.Y] = 1;
    }

    /// <summary>
    /// Depth-first search from start to end over PathMap, favouring moves towards the target. When
    /// the end is found, it walks the parent links back, and the path (start excluded, end
    /// included) is appended to the bot's waypoints. If no path exists, or the search passes 50000
    /// steps, nothing is appended.
    /// </summary>
    public void FindPath(Player player, Point start, Point end)
    {
        // Must run first, since the search uses and overwrites PathMap and Visited.
        PreparePathMap(player);

        // Uses its own stack, separate from the flood-fill stack.
        pointsStack.Clear();

        pointsStack.Push(start); //Push the starting points

        // Counts expanded cells to cap the search cost.
        int counter = 0;

        // Starting from root, DFS for untested areas
        while (pointsStack.Size() > 0)
        {
            // Each popped point carries the coordinates of the cell it came from.
            Point pt = pointsStack.Pop(); // Retrieve point on top of the stack, make it tested
            int x = pt.X;
            int y = pt.Y;

            // The end is checked before the bounds tests, so reaching it is accepted even on the
            // outer ring.
            if (x == end.X && y == end.Y) // We've found end, retrieve stack
            {
                pointsStack.Clear();

                // Rebuilds the route by following parents back to start. Each cell is pushed, so
                // popping later yields it in start-to-end order.
                while (pt.X != start.X || pt.Y != start.Y)
                {
                    pointsStack.Push(pt);
                    pt = Visited[pt.ParentX, pt.ParentY];
                }

                break;
            }

            // The outermost ring of the world is never stepped on, which also keeps the x-1, x+1,
            // y-1 and y+1 lookups below inside the grid.
            if (x <= 0 || y <= 0 || x >= Settings.WorldSize - 1 || y >= Settings.WorldSize - 1)
            {
                continue;
            }

            // The search stays inside the bot's bounding rectangle, the area PreparePathMap set
            // up.
            if (x < player.BottomLeftEdge.X || y < player.BottomLeftEdge.Y || x > player.TopRightEdge.X || y > player.TopRightEdge.Y)
            {
                continue;
            }

            counter++;

            // Safety cap; returns without adding waypoints, and the caller's list stays as it was.
            if (counter > 50000)
            {
                Debug.Log("Oops15");
                return;
            }

            // 0 is an open, unvisited cell; tail (1) and visited (2) cells are skipped.
            int test = PathMap[x, y];

            if (test == 0)
            {
                // Marked visited and its parent link stored before the neighbours are pushed.
                PathMap[x, y] = 2;
                Visited[x, y] = pt;

                // Same column as the target: only the straight step is tried, or, if it is
                // blocked, the two sideways steps.
                if (end.X == x)
                {
                    if (end.Y > y)
                    {
                        // The direct step is checked first; sideways moves are only pushed when it
                        // is blocked.
                        if (PathMap[x, y + 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y + 1, x, y));
                        }
                        else
                        {
                            if (PathMap[x - 1, y] == 0)
                            {
                                pointsStack.Push(new Point(x - 1, y, x, y));
                            }
                            if (PathMap[x + 1, y] == 0)
                            {
                                pointsStack.Push(new Point(x + 1, y, x, y));
                            }
                        }
                    }
                    else
                    if (end.Y < y)
                    {
                        if (PathMap[x, y - 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y - 1, x, y));
                        }
                        else
                        {
                            if (PathMap[x - 1, y] == 0)
                            {
                                pointsStack.Push(new Point(x - 1, y, x, y));
                            }
                            if (PathMap[x + 1, y] == 0)
                            {
                                pointsStack.Push(new Point(x + 1, y, x, y));
                            }
                        }
                    }
                }
                else
                if (end.Y == y)
                {
                    if (end.X > x)
                    {
                        if (PathMap[x + 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x + 1, y, x, y));
                        }
                        else
                        {
                            if (PathMap[x, y + 1] == 0)
                            {
                                pointsStack.Push(new Point(x, y + 1, x, y));
                            }
                            if (PathMap[x, y - 1] == 0)
                            {
                                pointsStack.Push(new Point(x, y - 1, x, y));
                            }
                        }
                    }
                    else
                    if (end.X < x)
                    {
                        if (PathMap[x - 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x - 1, y, x, y));
                        }
                        else
                        {
                            if (PathMap[x, y + 1] == 0)
                            {
                                pointsStack.Push(new Point(x, y + 1, x, y));
                            }
                            if (PathMap[x, y - 1] == 0)
                            {
                                pointsStack.Push(new Point(x, y - 1, x, y));
                            }
                        }
                    }
                }
                else
                {
                    // Diagonal target: all open neighbours are pushed, ordered so the two moves
                    // towards the target come last and are tried first (the stack is last in,
                    // first out). For example, a target up and to the right pushes down, left, up,
                    // right, so right is tried first.
                    if (end.X > x && end.Y > y)
                    {
                        if (PathMap[x, y - 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y - 1, x, y));
                        }
                        if (PathMap[x - 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x - 1, y, x, y));
                        }
                        if (PathMap[x, y + 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y + 1, x, y));
                        }
                        if (PathMap[x + 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x + 1, y, x, y));
                        }
                    }
                    else
                    if (end.X > x && end.Y < y)
                    {
                        if (PathMap[x - 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x - 1, y, x, y));
                        }
                        if (PathMap[x, y + 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y + 1, x, y));
                        }
                        if (PathMap[x + 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x + 1, y, x, y));
                        }
                        if (PathMap[x, y - 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y - 1, x, y));
                        }
                    }
                    else
                    if (end.X < x && end.Y > y)
                    {
                        if (PathMap[x + 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x + 1, y, x, y));
                        }
                        if (PathMap[x, y - 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y - 1, x, y));
                        }
                        if (PathMap[x, y + 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y + 1, x, y));
                        }
                        if (PathMap[x - 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x - 1, y, x, y));
                        }
                    }
                    else
                    if (end.X < x && end.Y < y)
                    {
                        if (PathMap[x + 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x + 1, y, x, y));
                        }
                        if (PathMap[x, y + 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y + 1, x, y));
                        }
                        if (PathMap[x - 1, y] == 0)
                        {
                            pointsStack.Push(new Point(x - 1, y, x, y));
                        }
                        if (PathMap[x, y - 1] == 0)
                        {
                            pointsStack.Push(new Point(x, y - 1, x, y));
                        }
                    }
                }
            }
        }

        // Pops the route in start-to-end order onto the waypoint list.
        while (pointsStack.Size() > 0)
        {
            Point p = pointsStack.Pop();
            player.Bot.Waypoints[player.Bot.StepsBuilt++] = p;
        }
    }

    /// <summary>
    /// Creates every cell with its world position and a fully shown state; positions come from
    /// ApplyOffset, so the grid is centred on the origin.
    /// </summary>
    void CreateMap()
    {
        for (int k = 0; k < Settings.WorldSize; k++)
        {
            for (int z = 0; z < Settings.WorldSize; z++)
            {
                Place place = new Place();
                // Cached once here, so Render does not recompute positions.
                place.Position = ApplyOffset(k, z);
                place.RenderedAmount = 1f;
                Map[k, z] = place;
            }
        }
    }

    /// <summary>
    /// Setup order matters: settings and preferences first (ads, skins and lists depend on them),
    /// then services, bot names, the three skin lists, players, the map, and finally bots, which
    /// need both players and map.
    /// </summary>
    void Init()
    {
        // Settings must be ready before LoadPreferences reads counts from it.
        Settings.Init();
        // Loads the name, scores, coins, skins and flags the rest of Init uses.
        LoadPreferences();

        if (NoAds)
        {
            RemoveAdsButton.SetActive(false);
        }

        // Sets up analytics before any event is reported.
        InitAnalitycs();
        InitAds();
        InitGameServices();
        LoadBotNames();

        // Scroll lists need the unlock flags and current ids from LoadPreferences.
        CreateAvatarImages();
        CreateAvatarColorImages();
        CreateTrailColorImages();

        // Players need SpriteMaterialTemplate and NamePrefab for their materials and labels.
        CreatePlayers();
        // The map must exist before CreateBots places bases on it.
        CreateMap();
        // Bots start on the empty map; the local player starts later, in RestartGame.
        CreateBots();
    }

    /// <summary>
    /// Runs once each time a player crosses into a new cell. It snaps the position, updates the
    /// history, handles leaving the world, self-collision, head-on hits and tail cuts, then either
    /// captures (back on own ground with a tail) or extends the tail. Finally the local player
    /// takes its queued direction, and a bot updates its behaviour and takes its next waypoint.
    /// </summary>
    void ChangePlace(Player player)
    {
        if (!player.IsAlive)
        {
            return;
        }

        // Snapping to whole units keeps cells aligned and makes WorldToMap exact.
        player.WorldPosition.x = Mathf.Round(player.WorldPosition.x);
        player.WorldPosition.y = Mathf.Round(player.WorldPosition.y);

        // CheckChangePlace measures the next cell crossing from here.
        player.LastWorldPosition = player.WorldPosition;

        // Two cells of history let CheckCorner spot turns.
        player.PrevPrevPosition = player.PrevPosition;
        player.PrevPosition = player.MapPosition;

        player.MapPosition = WorldToMap(player.WorldPosition);
        int x = player.MapPosition.X;
        int y = player.MapPosition.Y;

        // The visible rectangle follows the local player.
        if (player.IsLocal)
        {
            RecalcVisibleBounds();
        }

        // Leaving the world kills the player.
        if (x < 0 || y < 0 || x >= Settings.WorldSize || y >= Settings.WorldSize)
        {
            Die(player);
            return;
        }

        // Entering its own tail kills the player; the break position places the effect.
        if (player.Tail[x, y] > 0)
        {
            // Our player breaks himself
            player.BreakPosition = new Point(x, y);

            // Marks a self-kill for the death message and stats.
            if (player.IsLocal)
            {
                KilledHimself = 1;
            }
            Die(player);
            return;
        }

        // Checks every other living player for a head-on meeting or a tail cut.
        for (int n = 0; n < Settings.PlayersCount; n++)
        {
            Player player2 = Players[n];

            if (player2 == player)
            {
                continue;
            }

            if (player2.IsAlive)
            {
                // Heads on the same cell: each dies unless the cell is its own ground. For
                // example, if both are outside their bases, both die; if the cell is player2's,
                // only player dies.
                if (player.MapPosition.X == player2.MapPosition.X && player.MapPosition.Y == player2.MapPosition.Y)
                {
                    // The local player's death message shows the other player's name.
                    if (player.IsLocal)
                    {
                        LastKilledByText.text = player2.Name;
                    }
                    else
                    if (player2.IsLocal)
                    {
                        LastKilledByText.text = player.Name;
                    }

                    // player2 is safe only on its own cell.
                    if (Map[x, y].Owner != player2)
                    {
                        Die(player2);
                    }

                    // Returns at once, since a dead player must not capture or grow a tail.
                    if (Map[x, y].Owner != player)
                    {
                        Die(player);
                        return;
                    }
                }

                // Crossing another player's tail kills that player.
                if ((player2.Steps > 0) && (player2.Tail[x, y] > 0))
                {
                    player2.BreakPosition = new Point(x, y);

                    if (player2.IsLocal)
                    {
                        LastKilledByText.text = player.Name;
                    }

                    if (player.IsLocal)
                    {
                        KilledCount++;
                    }
                    Die(player2);
                }
            }
        }

        // The cell after the collision checks, which decides between capture and tail growth.
        Place p = Map[x, y];

        // Back on own ground: with a tail, the loop is captured and the tail cleared; with no
        // tail, nothing happens.
        if (p.Owner == player)
        {
            if (player.Steps > 0)
            {
                //Yep, we got it
                FillBase(player);
                // Must come after FillBase; it also rebuilds players whose cells were taken and
                // checks whether their tails are cut off.
                ClearTail(player);
                // Edges are redone after the capture has changed ownership.
                MarkLowestAndHighest(player);

                // The camera zooms with the local player's size after a capture.
                if (player.IsLocal)
                {
                    Zoom(player);
                }
                else
                {
                    // A bot back home drops its attack, steal or flee state, so the next plan
                    // starts fresh.
                    player.Bot.IsAttacking = false;
                    player.Bot.IsStealing = false;
                    player.Bot.IsRunningAway = false;
                }
            }
        }
        else
        {
            // 1 marks a straight tail cell; CheckCorner may overwrite the previous cell with a
            // corner angle.
            player.Tail[x, y] = 1;

            // The first tail cell is remembered as the entrance, which ClearTail checks for a link
            // back home.
            if (player.Steps == 0)
            {
                player.TailEntrance = new Point(x, y);
            }

            // Only the first TailSizeMaxAnimated cells are recorded, and only those fade out on
            // death.
            if (player.Steps < Settings.TailSizeMaxAnimated)
            {
                player.TailX[player.Steps] = x;
                player.TailY[player.Steps] = y;
            }

            // Steps counts tail cells since leaving the base.
            player.Steps++;


            //Corner
            if (player.Steps > 2)
            {
                // A corner needs three tail positions in history, so it is only checked after the
                // second step.
                CheckCorner(player);
            }

            // Widens the bounds so the tail stays inside the rectangle other scans use.
            player.UpdateEdges(x, y);
        }

        // Only the local player changes direction from input, and the change applies here, at a
        // cell boundary.
        if (player.IsLocal)
        {
            //Only local he can change
            player.Direction = player.NextDirection;
        }
        else
        {
            // Bot decision order: flee first, then attack, then steal, then follow or rebuild
            // waypoints.
            Bot bot = player.Bot;

            //NPC behavior
            if (!bot.IsRunningAway && player.Steps > 0 && !Settings.NoRunaway)
            {
                CheckRunAway(player);
            }

            // Attack and steal are only checked while the bot is doing nothing else.
            if (!bot.IsRunningAway && !bot.IsAttacking && !bot.IsStealing && player.Bot.IsAttacker && !Settings.NoAttack)
            {
                // Bots start attacking after 6 rounds have been played or once the local score
                // reaches 3%.
                if (GamesPlayed >= 6 || CurrentScore >= 3)
                {
                    CheckAttack(player);
                }
            }

            // Thieves (odd PlayerId) try to steal; attackers (even PlayerId) try to attack.
            if (!bot.IsRunningAway && !bot.IsAttacking && !bot.IsStealing && player.Bot.IsThief && !Settings.NoSteal)
            {
                CheckStealFromLocal(player);
            }

            // Plan finished: after a steal or attack, head home if outside the base; if no path
            // was built, drop the state and make a new loop.
            if (bot.StepsUsed >= bot.StepsBuilt)
            {
                // If the return path cannot be built, StepsBuilt stays 0 and a fresh loop is
                // planned instead.
                if (player.Bot.IsStealing)
                {
                    if (player.Steps > 0)
                    {
                        ReturnAfterStealing(player);
                    }
                    else
                    {
                        player.Bot.IsStealing = false;
                    }

                    // No waypoints means FindPath failed or the bot was already home, so a normal
                    // loop replaces the steal plan.
                    if (bot.StepsBuilt == 0)
                    {
                        player.Bot.IsStealing = false;
                        BuildWaypoints(player);
                    }
                }
                else
                if (player.Bot.IsAttacking)
                {
                    if (player.Steps > 0)
                    {
                        ReturnAfterAttack(player);
                    }
                    else
                    {
                        player.Bot.IsAttacking = false;
                    }

                    if (bot.StepsBuilt == 0)
                    {
                        player.Bot.IsAttacking = false;
                        BuildWaypoints(player);
                    }
                }
                else
                {
                    // A normal bot whose loop is done plans another one.
                    BuildWaypoints(player);
                }
            }

            // Takes the next waypoint; its offset from the current cell becomes the bot's
            // direction.
            Point po = bot.Waypoints[bot.StepsUsed++];
            Vector2 v = new Vector2(Mathf.Round(po.X - x), Mathf.Round(po.Y - y));

            // If the waypoint is not one step away, the plan no longer matches the position and is
            // rebuilt.
            if (v != Vector2.right && v != Vector2.left && v != Vector2.up && v != Vector2.down)
            {
                BuildWaypoints(player);
                po = bot.Waypoints[bot.StepsUsed++];
                v = new Vector2(Mathf.Round(po.X - x), Mathf.Round(po.Y - y));
            }

            // A waypoint straight behind would reverse the bot, so the plan is rebuilt and the
            // first new waypoint used.
            if ((player.Direction == Vector2.right && v == Vector2.left) ||
                (player.Direction == Vector2.left && v == Vector2.right) ||
                (player.Direction == Vector2.up && v == Vector2.down) ||
                (player.Direction == Vector2.down && v == Vector2.up))
            {
                BuildWaypoints(player);
                po = bot.Waypoints[bot.StepsUsed++];
                v = new Vector2(Mathf.Round(po.X - x), Mathf.Round(po.Y - y));
            }

            // The direction is always one unit step, set at a cell boundary.
            player.Direction = v;
        }
    }


    /// <summary>
    /// Triggers ChangePlace once the player is a full unit away from the last snapped position on
    /// either axis, and reports whether it did.
    /// </summary>
    bool CheckChangePlace(Player player)
    {
        float diffX = player.WorldPosition.x - player.LastWorldPosition.x;
        float diffY = player.WorldPosition.y - player.LastWorldPosition.y;

        // Movement is along one axis, so one whole unit on either axis means a new cell.
        if (diffX >= 1 || diffX <= -1 || diffY >= 1 || diffY <= -1)
        {
            ChangePlace(player);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Advances the simulation one frame: the local player moves every frame, bots move in groups,
    /// and each mover's cell crossing is checked. Bots respawn about every 121 frames, input is
    /// read, and a pending local death is counted down.
    /// </summary>
    void Move()
    {
        // The local player moves LocalPlayerSpeed units per second.
        float dist = Time.deltaTime * Settings.LocalPlayerSpeed;

        for (int i = 0; i < Settings.PlayersCount; i++)
        {
            Player player = Players[i];
            if (player == null)
            {
                Debug.Log("oops8");
                continue;
            }

            if (!player.IsAlive)
            {
                continue;
            }

            // The local player moves by its own speed; the background sprite follows it, clamped
            // so it stops at the world edge.
            if (player.IsLocal)
            {
                // Player.Move takes a distance for this frame.
                player.Move(dist);
                float locPosX = player.LastWorldPosition.x;
                float locPosY = player.LastWorldPosition.y;

                // The background centre is clamped inside the world, with TileOffset margins, on
                // both axes.
                if (locPosX < -Settings.WorldSizeHalf + Settings.TileOffsetX - 1)
                {
                    locPosX = -Settings.WorldSizeHalf + Settings.TileOffsetX - 1;
                }
                else
                if (locPosX > Settings.WorldSizeHalf - Settings.TileOffsetX)
                {
                    locPosX = Settings.WorldSizeHalf - Settings.TileOffsetX;
                }

                if (locPosY < -Settings.WorldSizeHalf + Settings.TileOffsetY - 1)
                {
                    locPosY = -Settings.WorldSizeHalf + Settings.TileOffsetY - 1;
                }
                else
                if (locPosY > Settings.WorldSizeHalf - Settings.TileOffsetY)
                {
                    locPosY = Settings.WorldSizeHalf - Settings.TileOffsetY;
                }

                // Half-unit offset to line the background tiles up with the cell grid.
                SpriteBGObject.transform.position = new Vector2(locPosX + 0.5f, locPosY + 0.5f);
            }
            else
            {
                // With several groups, a bot moves only on its group's frame but goes GroupsCount
                // times as far, so its average speed is still BotSpeed. For example, with 3 groups
                // each bot moves every third frame, three times as far.
                if (Settings.GroupsCount == 1 || player.GroupId == groupCounter)
                {
                    // A bot with no unit direction (such as a zero vector after spawning) gets a
                    // fresh plan before moving.
                    if (player.Direction != Vector2.right &&
                        player.Direction != Vector2.left &&
                        player.Direction != Vector2.up &&
                        player.Direction != Vector2.down)
                    {
                        BuildWaypoints(player);
                        Point po = player.Bot.Waypoints[player.Bot.StepsUsed++];
                        player.Direction = new Vector2(Mathf.Round(po.X - player.MapPosition.X), Mathf.Round(po.Y - player.MapPosition.Y));
                    }

                    // The speed is scaled by the number of groups to make up for the skipped
                    // frames.
                    player.Move(Time.deltaTime * Settings.BotSpeed * Settings.GroupsCount);
                }
            }

            // Every living player is checked, so a cell crossing is handled the frame it happens.
            CheckChangePlace(player);
        }

        // The post-increment resets the counter when it reaches 120, so bots respawn once every
        // 121 frames.
        if (frameCounter++ >= 120)
        {
            frameCounter = 0;
            CreateBots();
        }

        // groupCounter takes values 0..GroupsCount - 1, matching GroupId = PlayerId % GroupsCount.
        groupCounter++;
        if (groupCounter == Settings.GroupsCount)
        {
            groupCounter = 0;
        }

        // Touch input is read after movement, so a new direction is used at the next cell
        // crossing.
        CheckSwipe();

        // After the local player dies, the game keeps running until the delay ends and the title
        // screen returns.
        if (dieSoon)
        {
            if (timeBeforeDie > 0)
            {
                timeBeforeDie -= Time.deltaTime;
            }
            else
            {
                dieSoon = false;
                FromGameToTitleUI();
            }
        }
    }

    /// <summary>
    /// Schedules the return to the title after delta seconds of game time.
    /// </summary>
    void DieLocalIn(float delta)
    {
        timeBeforeDie = delta;
        dieSoon = true;
    }

    /// <summary>
    /// When the current cell differs from the one two steps back on both axes, the previous cell is
    /// a turn; its tail value becomes the rotation of the corner triangle. For example, two back
    /// (5,5), previous (6,5), now (6,4): X grew and Y fell, and X equals the previous X, so the
    /// angle is 90.
    /// </summary>
    void CheckCorner(Player player)
    {
        int mapPosX = player.MapPosition.X;
        int mapPosY = player.MapPosition.Y;

        // A straight run changes only one axis across three cells, so there is no corner.
        if (mapPosX != player.PrevPrevPosition.X && mapPosY != player.PrevPrevPosition.Y)
        {
            int prevPrevX = player.PrevPrevPosition.X;
            int prevPrevY = player.PrevPrevPosition.Y;
            int prevX = player.PrevPosition.X;
            int cornerAngle = 0;

            // The quadrant of the move, together with which axis changed last, picks one of four
            // angles; 360 is used where 0 would mean "no corner".
            if (mapPosX > prevPrevX && mapPosY < prevPrevY)
            {
                if (mapPosX != prevX)
                {
                    cornerAngle = 270;
                }
                else
                {
                    cornerAngle = 90;
                }
            }
            else
            if (mapPosX > prevPrevX && mapPosY > prevPrevY)
            {
                if (mapPosX != prevX)
                {
                    cornerAngle = 180;
                }
                else
                {
                    cornerAngle = 360;
                }
            }
            else
            if (mapPosX < prevPrevX && mapPosY < prevPrevY)
            {
                if (mapPosX != prevX)
                {
                    cornerAngle = 360;
                }
                else
                {
                    cornerAngle = 180;
                }
            }
            else
            if (mapPosX < prevPrevX && mapPosY > prevPrevY)
            {
                if (mapPosX != prevX)
                {
                    cornerAngle = 90;
                }
                else
                {
                    cornerAngle = 270;
                }
            }

            // The angle goes on the previous cell; Render draws any tail value other than 1 as a
            // rotated triangle.
            if (cornerAngle != 0)
            {
                player.Tail[player.PrevPosition.X, player.PrevPosition.Y] = cornerAngle;
            }
        }
    }

    /// <summary>
    /// A spawn point counts as far from the local player when no local base cell is within 4 cells
    /// and no local tail cell within 9 cells on both axes. Always true while the local player is
    /// dead.
    /// </summary>
    bool IsFarFromLocal(int x, int y)
    {
        int baseRange = 4;
        int tailRange = 9;

        // The base scan does not clip indices, so callers pass points at least 4 cells inside the
        // grid.
        if (LocalPlayer.IsAlive)
        {
            // A 9x9 box of cells around the point.
            for (int j = x - baseRange; j <= x + baseRange; j++)
            {
                for (int k = y - baseRange; k <= y + baseRange; k++)
                {
                    if (Map[j, k].Owner == LocalPlayer)
                    {
                        return false;
                    }
                }
            }

            // A 19x19 box for the tail, with indices clipped because 9 cells can reach past the
            // edge.
            for (int j = x - tailRange; j <= x + tailRange; j++)
            {
                for (int k = y - tailRange; k <= y + tailRange; k++)
                {
                    if (j < 0 || k < 0 || j >= Settings.WorldSize || k >= Settings.WorldSize)
                    {
                        continue;
                    }

                    if (LocalPlayer.Steps > 0)
                    {
                        if (LocalPlayer.Tail[j, k] > 0)
                        {
                            return false;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when no cell within dist on both axes is owned by a living player or holds a living
    /// player's tail. Indices are not clipped, so the point must be at least dist cells inside the
    /// grid.
    /// </summary>
    bool CheckAround(int x, int y, int dist)
    {
        bool result = true;

        for (int j = x - dist; j <= x + dist; j++)
        {
            // Stops the outer loop once the inner loop has found something.
            if (!result)
            {
                break;
            }

            for (int k = y - dist; k <= y + dist; k++)
            {
                if (Map[j, k].Owner != null && Map[j, k].Owner.IsAlive)
                {
                    result = false;
                    break;
                }

                // Tail grids of all living players with a tail are checked, the local one
                // included.
                for (int plId = 0; plId < Settings.PlayersCount; plId++)
                {
                    Player player2 = Players[plId];
                    if (player2.IsAlive && player2.Steps > 0 && player2.Tail[j, k] > 0)
                    {
                        result = false;
                        break;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Picks a spawn cell with a clear 7x7 area (and, for bots, far from the local player): 5
    /// random tries, then a scan of the inner region every 3 cells, then of the margin region. As a
    /// last resort the local player clears a random spot by killing its owners, while a bot gets
    /// (0,0), which BuildBase reads as failure.
    /// </summary>
    Point GetPosition(Player player)
    {
        Point point = new Point(0, 0);

        int rndX = 0;
        int rndY = 0;

        bool result = true;

        // Random.Range(int, int) excludes the maximum, so picks run from Margin to WorldSize -
        // Margin - 1.
        int tries = 5;
        while (tries-- > 0)
        {
            rndX = UnityEngine.Random.Range(Settings.Margin, Settings.WorldSize - Settings.Margin);
            rndY = UnityEngine.Random.Range(Settings.Margin, Settings.WorldSize - Settings.Margin);

            result = CheckAround(rndX, rndY, 3);
            // Bots also must not spawn near the local player's base or tail.
            if (!player.IsLocal && !IsFarFromLocal(rndX, rndY))
            {
                result = false;
            }

            if (result)
            {
                point = new Point(rndX, rndY);
                return point;
            }
        }

        // Superchance!
        result = true;

        // Coarse grid scan every 3 cells; the first free point in scan order is taken.
        for (int j = Settings.WorldSizeInnerFrom; j < Settings.WorldSizeInnerTo; j += 3)
        {
            for (int k = Settings.WorldSizeInnerFrom; k < Settings.WorldSizeInnerTo; k += 3)
            {
                result = CheckAround(j, k, 3);
                if (result)
                {
                    if (!player.IsLocal && !IsFarFromLocal(j, k))
                    {
                        result = false;
                    }

                    if (result)
                    {
                        point = new Point(j, k);
                        return point;
                    }
                }
            }
        }

        result = true;

        // Wider scan over the whole margin region before giving up.
        for (int j = Settings.Margin; j < Settings.WorldSize - Settings.Margin; j += 3)
        {
            for (int k = Settings.Margin; k < Settings.WorldSize - Settings.Margin; k += 3)
            {
                result = CheckAround(j, k, 3);
                if (result)
                {
                    if (!player.IsLocal && !IsFarFromLocal(j, k))
                    {
                        result = false;
                    }

                    if (result)
                    {
                        point = new Point(j, k);
                        return point;
                    }
                }
            }
        }

        // The local player must always spawn, so it clears a random 7x7 area.
        if (player.IsLocal)
        {
            rndX = UnityEngine.Random.Range(Settings.Margin, Settings.WorldSize - Settings.Margin);
            rndY = UnityEngine.Random.Range(Settings.Margin, Settings.WorldSize - Settings.Margin);

            //destroy whatever is there
            for (int j = rndX - 3; j <= rndX + 3; j++)
            {
                // skipDieAnimation avoids fade-outs on the cells being cleared for the spawn.
                for (int k = rndY - 3; k <= rndY + 3; k++)
                {
                    if (Map[j, k].Owner != null && Map[j, k].Owner.IsAlive)
                    {
                        Die(Map[j, k].Owner, true);
                    }
                }
            }

            point = new Point(rndX, rndY);
            return point;
        }

        // (0,0) for a bot that found no spot; BuildBase treats this as failure.
        return point;
    }

    /// <summary>
    /// Gives the player a square base (3x3, or 9x9 for the rewarded bigger start) at a free spot
    /// and puts its head in the middle. Returns false when no spot was found, which StartPlayer
    /// stores as IsAlive.
    /// </summary>
    bool BuildBase(Player player)
    {
        Point point = GetPosition(player);
        // (0,0) is GetPosition's failure value and never a real spawn, since spawns stay within
        // the margin.
        if ((point.X == 0) && (point.Y == 0))
        {
            return false;
        }

        // halfSize 1 gives a 3x3 base; 4 gives 9x9.
        int halfSize = 1;

        // The bigger start is used once, and only by the local player.
        if (player.IsLocal && StartingBigger)
        {
            halfSize = 4;
            StartingBigger = false;
        }

        // Claims every cell of the square and widens the bounds to match.
        for (int k = point.X - halfSize; k <= point.X + halfSize; k++)
        {
            for (int z = point.Y - halfSize; z <= point.Y + halfSize; z++)
            {
                Map[k, z].Owner = player;
                player.UpdateEdges(k, z);
            }
        }

        // The bounds now match the base exactly.
        player.BoundsValid = true;

        // The count is set directly to the square's area: 9*9 = 81 or 3*3 = 9.
        if (halfSize == 4)
        {
            player.BlocksCaptured = 81;
        }
        else
        {
            player.BlocksCaptured = 9;
        }

        player.StartPosition = point;

        // Places the head at the centre cell in world space, then derives the map position back
        // from it.
        player.Put(ApplyOffset(point.X, point.Y));

        player.MapPosition = WorldToMap(player.WorldPosition);

        if (player.IsLocal)
        {
            RecalcVisibleBounds();
        }

        // Edge flags for the new base, which Render needs for shadows.
        MarkLowestAndHighest(player);


        return true;
    }

    /// <summary>
    /// Returns the first trail color in 0..MaterialsCount - 2 that is not the local player's choice
    /// and not used by a living player. If all are taken, it reuses the color of the first
    /// non-local player, so colors can repeat.
    /// </summary>
    int GetFreeTrailColor()
    {
        int res = -1;

        // The last material color is never handed out here, matching the trail list.
        for (int i = 0; i < Settings.MaterialsCount-1; i++)
        {
            if (i == this.CurrentTrailColorId) {
                continue;
            }

            res = i;

            for (int playerId = 0; playerId < Settings.PlayersCount; playerId++)
            {
                if (Players[playerId].TrailColorId == res && Players[playerId].IsAlive)
                {
                    res = -1;
                    break;
                }
            }

            if (res != -1)
            {
                break;
            }
        }

        // No free color: the first non-local player's color is reused.
        if (res == -1)
        {
            for (int playerId = 0; playerId < Settings.PlayersCount; playerId++)
            {
                if (!Players[playerId].IsLocal)
                {
                    res = Players[playerId].TrailColorId;
                    break;
                }
            }
        }

        return res;
    }

    /// <summary>
    /// Spawns or respawns a player: picks a trail color, builds the base, sets face, colors and
    /// name, styles the name label and materials, and updates the score. For the local player it
    /// also recolors clashing bots and redraws all owned cells in full.
    /// </summary>
    void StartPlayer(Player player)
    {
        // Computed before Reset so it sees the current players.
        int trailColor = GetFreeTrailColor();

        // A living bot already on trailColor moves to the next color, wrapping to 0 past the last
        // index.
        if (player.IsLocal)
        {
            for (int playerId = 0; playerId < Settings.PlayersCount; playerId++)
            {
                Player currentPlayer = Players[playerId];

                if (!currentPlayer.IsLocal && currentPlayer.IsAlive && currentPlayer.TrailColorId == trailColor)
                {
                    currentPlayer.TrailColorId = trailColor + 1;

                    if (currentPlayer.TrailColorId >= Settings.MaterialsCount)
                    {
                        currentPlayer.TrailColorId = 0;
                    }

                    currentPlayer.NameText.GetComponent<TextMesh>().color = Colors.ShadowSet[currentPlayer.TrailColorId];
                }
            }
        }

        // Reset first, then the base, so the new bounds start clean.
        player.Reset();
        // A failed spawn leaves the player dead; CreateBots tries again later.
        player.IsAlive = BuildBase(player);

        // The local player wears its saved skin; bots get a random face and face color and the
        // free trail color.
        if (player.IsLocal)
        {
            player.FaceId = SelectedAvatorId;
            player.FaceColorId = CurrentAvatorColorId;
            player.TrailColorId = CurrentTrailColorId;
        }
        else
        {
            // Integer Range excludes the maximum, so any face and any color index can be picked.
            player.FaceId = UnityEngine.Random.Range(0, Settings.OrigamiCount);
            player.FaceColorId = UnityEngine.Random.Range(0, Settings.MaterialsCount);

            player.TrailColorId = trailColor;
        }

        if (player.IsLocal)
        {
            player.Name = LocalName;

            ScorePencilLocalImage.color = Colors.PlayerSet[player.FaceColorId];
            ScorePencilLocalImage.sprite = SmallOrigamis[player.FaceId];
            ScorePencilLocal.GetComponent<Image>().SetNativeSize();

            // Cuts short any appear animations so the board is fully drawn when the round begins.
            for (int k = 0; k < Settings.WorldSize; k++)
            {
                for (int z = 0; z < Settings.WorldSize; z++)
                {
                    Place place = Map[k, z];

                    if (place != null)
                    {
                        if (place.Owner != null)
                        {
                            if (place.Owner.IsAlive)
                            {
                                place.RenderedAmount = 1;
                            }
                        }
                    }
                }
            }
        }
        else
        {
            player.Name = GetBotName();
            player.IsVisibleToLocal = true;

            player.Bot.IsThief = false;
            player.Bot.IsAttacker = false;

            // Roles alternate by PlayerId: even ids attack, odd ids steal.
            if ((player.PlayerId % 2) == 0)
            {
                player.Bot.IsAttacker = true;
            }

            if ((player.PlayerId % 2) == 1)
            {
                player.Bot.IsThief = true;
            }

            player.Bot.StealRange = Settings.BotStealRange;
            player.Bot.AttackRange = Settings.BotAttackRange;
        }

        player.NameText.SetActive(false);

        if (player.IsLocal)
        {
            LocalNameObject.gameObject.SetActive(true);
            LocalNameObject.text = player.Name;

            // The default name shows as the configured display text.
            if (player.Name.Equals("nickname"))
            {
                LocalNameObject.text = Settings.DefNicknameShown;
            }

            LocalNameObject.color = Colors.ShadowSet[player.TrailColorId];
        }
        else
        {
            player.NameText.GetComponent<TextMesh>().text = player.Name;
            player.NameText.GetComponent<TextMesh>().color = Colors.ShadowSet[player.TrailColorId];
        }

        // Face and shadow materials are per player, so changing them affects only this player.
        player.FaceMaterial.SetColor("_Color", Colors.PlayerSet[player.FaceColorId]);
        player.FaceMaterial.mainTexture = SmallOrigamis[player.FaceId].texture;

        player.ShadowMaterial.mainTexture = SmallOrigamisShadows[player.FaceId];

        UpdateScore(player);
    }

    /// <summary>
    /// Creates the local player at index 0 (PlayerId 1) and bots at 1..PlayersCount-1 (PlayerId
    /// 2..). Each gets its own name label and its own face and shadow materials, and SortedPlayers
    /// starts in the same order.
    /// </summary>
    void CreatePlayers()
    {
        LocalPlayer = new Player();

        // The local PlayerId is 1, so bots start at 2.
        LocalPlayer.PlayerId = 1;

        Players[0] = LocalPlayer;

        LocalPlayer.IsLocal = true;
        LocalPlayer.NameText = Instantiate(NamePrefab);

        SortedPlayers[0] = LocalPlayer;

        LocalPlayer.FaceMaterial = new Material(SpriteMaterialTemplate);
        LocalPlayer.ShadowMaterial = new Material(SpriteMaterialTemplate);

        for (int i = 1; i < Settings.PlayersCount; i++)
        {
            Player player = new Player();

            Players[i] = player;

            Bot bot = new Bot();

            player.Bot = bot;
            player.PlayerId = i + 1;
            // Groups spread bots across frames; for example, with 3 groups, PlayerIds 2, 3, 4 get
            // groups 2, 0, 1.
            player.GroupId = (player.PlayerId % Settings.GroupsCount);

            player.NameText = Instantiate(NamePrefab);

            SortedPlayers[i] = player;

            player.FaceMaterial = new Material(SpriteMaterialTemplate);
            player.ShadowMaterial = new Material(SpriteMaterialTemplate);

        }
    }

    /// <summary>
    /// Loads all saved settings with defaults: the name defaults to "nickname", coins to
    /// InitialCoins, control to -1 (ask), avatar 3, both colors 6, and only avatar 3 unlocked. It
    /// ends by applying the saved mode.
    /// </summary>
    void LoadPreferences()
    {
        GamesPlayed = PlayerPrefs.GetInt("games", 0);
        ActivelySumTime = PlayerPrefs.GetFloat("sumtime", 0);
        LastTimePlayed = PlayerPrefs.GetString("last", string.Empty);

        LocalName = PlayerPrefs.GetString("playername", "nickname");
        LocalNameText.text = LocalName;

        BestScoreClassic = PlayerPrefs.GetFloat("bestscore", 0);
        BestScoreExtreme = PlayerPrefs.GetFloat("bestscore1", 0);

        // Writes the balance to all three coin labels.
        Coins = PlayerPrefs.GetInt("coins", Settings.InitialCoins);
        
        CoinsText.text = CoinsTextStore.text = CoinsTextAvatar.text = Coins.ToString();

        // -1 leads to the control chooser on the first game.
        ControlType = PlayerPrefs.GetInt("joystick", -1);

        // Default avatar 3 matches the one avatar unlocked by default.
        SelectedAvatorId = PlayerPrefs.GetInt("avator", 3);
        PointedAvatorId = SelectedAvatorId;

        CurrentAvatorColorId = PlayerPrefs.GetInt("avatorcolor", 6);
        CurrentTrailColorId = PlayerPrefs.GetInt("trailcolor", 6);

        UnlockedAvatorsString = PlayerPrefs.GetString("avators", string.Empty);
        UnlockedAvators = new int[Settings.OrigamiCount];
        // With no saved list, a default is built with only index 3 set, then joined with commas in
        // the same format SaveAvatorsUnlocks writes.
        if (string.IsNullOrEmpty(UnlockedAvatorsString))
        {
            UnlockedAvators[3] = 1;

            for (int i = 0; i < Settings.OrigamiCount; i++)
            {
                UnlockedAvatorsString += UnlockedAvators[i] + ",";
            }

            // Removes the trailing comma left by the join loop.
            UnlockedAvatorsString = UnlockedAvatorsString.Remove(UnlockedAvatorsString.Length - 1, 1);
        }

        string[] ss = UnlockedAvatorsString.Split(new char[] { ',' });

        // Each entry is parsed on its own; missing or unreadable entries stay 0 (locked) in the
        // new array.
        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            try
            {
                UnlockedAvators[i] = Int32.Parse(ss[i]);
            }
            catch
            {
            }
        }

        // Only the value 1 turns ads off.
        int flag = PlayerPrefs.GetInt("noads", 0);

        if (flag == 1)
        {
            NoAds = true;
        }
        else
        {
            NoAds = false;
        }

        RateHidden = PlayerPrefs.GetInt("ratehidden", 0);

        GameMode = PlayerPrefs.GetInt("mode", 0);
        // Sets the mode and refreshes the best score label.
        SetMode();
    }

    /// <summary>
    /// Writes both mode best scores; called from FromGameToTitleUI when a round ties or beats the
    /// best.
    /// </summary>
    void SaveBestScore()
    {
        PlayerPrefs.SetFloat("bestscore", BestScoreClassic);
        PlayerPrefs.SetFloat("bestscore1", BestScoreExtreme);
        PlayerPrefs.Save();
    }

    void SaveNoAds()
    {
        PlayerPrefs.SetInt("noads", 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Adds coins, refreshes the labels and saves at once.
    /// </summary>
    public void AddCoins(int coins)
    {
        Coins += coins;
        CoinsText.text = CoinsTextStore.text = CoinsTextAvatar.text = Coins.ToString();
        SaveCoins();
    }

    /// <summary>
    /// Spends only when the balance covers the cost; otherwise nothing changes.
    /// </summary>
    void SpendCoins(int coins)
    {
        if (Coins >= coins)
        {
            Coins -= coins;
            CoinsText.text = CoinsTextStore.text = CoinsTextAvatar.text = Coins.ToString();
            SaveCoins();
        }
    }

    void SaveCoins()
    {
        PlayerPrefs.SetInt("coins", Coins);
        PlayerPrefs.Save();
    }

    void SaveUseJoystick(int use)
    {
        ControlType = use;
        PlayerPrefs.SetInt("joystick", use);
        PlayerPrefs.Save();
    }

    void SaveLocalName()
    {
        PlayerPrefs.SetString("playername", LocalName);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Stamps the last play time in UTC text and saves the round count, total time and mode.
    /// </summary>
    void SaveGameStat()
    {
        LastTimePlayed = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        PlayerPrefs.SetInt("games", GamesPlayed);
        PlayerPrefs.SetFloat("sumtime", ActivelySumTime);
        PlayerPrefs.SetString("last", LastTimePlayed);
        PlayerPrefs.SetInt("mode", GameMode);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Re-arms the rate prompt and restarts the play-time count, so the prompt waits for fresh play
    /// time again.
    /// </summary>
    void SaveRateAgain()
    {
        RateHidden = 0;
        PlayerPrefs.SetInt("ratehidden", RateHidden);
        ActivelySumTime = 0;
        PlayerPrefs.SetFloat("sumtime", ActivelySumTime);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// State 1: asked again later, once enough play time has built up.
    /// </summary>
    void SaveRateLater()
    {
        RateHidden = 1;
        PlayerPrefs.SetInt("ratehidden", RateHidden);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// State 2: no further prompts.
    /// </summary>
    void SaveRateNever()
    {
        RateHidden = 2;
        PlayerPrefs.SetInt("ratehidden", RateHidden);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Saves the selected avatar and both color ids; a centred but locked avatar is never saved.
    /// </summary>
    void SaveSkins()
    {
        PlayerPrefs.SetInt("avator", SelectedAvatorId);
        PlayerPrefs.SetInt("avatorcolor", CurrentAvatorColorId);
        PlayerPrefs.SetInt("trailcolor", CurrentTrailColorId);

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Joins the unlock flags with commas, the format LoadPreferences parses.
    /// </summary>
    void SaveAvatorsUnlocks()
    {
        string s = String.Empty;

        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            s += UnlockedAvators[i] + ",";
        }

        s = s.Remove(s.Length - 1, 1);

        PlayerPrefs.SetString("avators", s);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Draws the quad for this frame. A nonzero opacity is written into the material's alpha,
    /// zIndex replaces the z if nonzero, angle rotates about z, and a non-unit scale uses a full
    /// TRS matrix.
    /// </summary>
    void DrawBlock(Mesh mesh, Vector3 pos, Material material, int zIndex, int angle, float opacity, float scaleX = 1, float scaleY = 1)
    {
        // The alpha is written into the shared material and stays until the next call with an
        // opacity; only AppearMaterials are drawn here with a nonzero opacity.
        if (opacity != 0)
        {
            material.SetColor("_Color", new Color(material.color.r, material.color.g, material.color.b, opacity));
        }

        Quaternion quat = Quaternion.identity;
        if (angle != 0)
        {
            quat = Quaternion.Euler(0, 0, angle);
        }

        // A z of 0 keeps the position's own z; the negative values used by callers layer shadows,
        // tails and heads.
        if (zIndex != 0)
        {
            pos = new Vector3(pos.x, pos.y, zIndex);
        }

        // Scaling needs a matrix; otherwise the cheaper position and rotation overload is used.
        if (scaleX != 1 || scaleY != 1)
        {
            Vector3 scale = new Vector3(scaleX, scaleY, 1);
            Matrix4x4 matrix = Matrix4x4.TRS(pos, quat, scale);
            Graphics.DrawMesh(mesh, matrix, material, 0);
        }
        else
        {
            Graphics.DrawMesh(mesh, pos, quat, material, 0);
        }
    }

    //--------------CAMERA------------

    void StartCamera()
    {
        // Sets the zoom for a new round; Render eases the camera towards it.
        nextSize = Settings.StartZoom;
        RecViewportSize();
    }

    /// <summary>
    /// Zooms out to the idle view after the local player dies.
    /// </summary>
    void ParkCamera()
    {
        nextSize = Settings.IdleZoom;
        RecViewportSize();
    }

    /// <summary>
    /// Grows the zoom with the player's size: StartZoom + BlocksCaptured * ZoomRatio, applied only
    /// while below MaxZoom, so past the cap the last target stays.
    /// </summary>
    void Zoom(Player player)
    {
        float targetZoom = Settings.StartZoom + player.BlocksCaptured * Settings.ZoomRatio;
        // A target at or above the cap is ignored, not clamped.
        if (targetZoom < Settings.MaxZoom)
        {
            nextSize = targetZoom;
        }

        RecViewportSize();
    }

    /// <summary>
    /// Visible half-extents in cells from the camera size and aspect, plus 2 cells of margin, then
    /// the clip rectangle is recomputed.
    /// </summary>
    void RecViewportSize()
    {
        visSizeH = (int)(Camera.main.orthographicSize * Camera.main.aspect) + 2;
        visSizeV = (int)(Camera.main.orthographicSize) + 2;

        RecalcVisibleBounds();
    }

    /// <summary>
    /// Half-width and half-height of the view in cells, used for clipping, effects and labels.
    /// </summary>
    int visSizeH;
    int visSizeV;

    /// <summary>
    /// Cell rectangle around the local head that Render draws; Die and FillArea use it to decide
    /// which cells animate.
    /// </summary>
    private int _x1, _x2, _y1, _y2;

    /// <summary>
    /// Clips the visible half-extents plus one cell around the local head to the grid.
    /// </summary>
    void RecalcVisibleBounds()
    {
        if (LocalPlayer == null)
        {
            return;
        }

        _x1 = LocalPlayer.MapPosition.X - visSizeH - 1;
        if (_x1 < 0)
        {
            _x1 = 0;
        }

        _x2 = LocalPlayer.MapPosition.X + visSizeH + 1;
        if (_x2 >= Settings.WorldSize)
        {
            _x2 = Settings.WorldSize - 1;
        }

        _y1 = LocalPlayer.MapPosition.Y - visSizeV - 1;
        if (_y1 < 0)
        {
            _y1 = 0;
        }

        _y2 = LocalPlayer.MapPosition.Y + visSizeV + 1;
        if (_y2 >= Settings.WorldSize)
        {
            _y2 = Settings.WorldSize - 1;
        }
    }

    /// <summary>
    /// Draws one frame: owned cells with their edge shadows and appear animation, fading cells of
    /// dead players, world borders near the view, tails, and heads with faces, crown and name
    /// labels. It then moves the camera to the local head and eases the zoom.
    /// </summary>
    void Render()
    {
        // Offset of shadow and light strips, in world units.
        float shadowDist = 0.03f;

        // Only the visible cell rectangle is drawn.
        for (int k = _x1; k <= _x2; k++)
        {
            for (int z = _y1; z <= _y2; z++)
            {
                Place place = Map[k, z];

                if (place == null)
                {
                    Debug.Log("oops9");
                    return;
                }

                Player player = place.Owner;
                if (player != null)
                {
                    // Shadows are drawn only on fully shown cells with an outer bottom or right
                    // edge.
                    if (place.RenderedAmount >= 1f)
                    {
                        if (!Settings.HideBase)
                        {
                            // Shadow strips sit just below or to the right of the cell.
                            if (place.IsBottom)
                            {
                                DrawBlock(QuadMesh, new Vector2(place.Position.x, place.Position.y - shadowDist), ShadowMaterials[place.Owner.TrailColorId], -1, 0, 0, 1, 1);
                            }

                            if (place.IsRight)
                            {
                                DrawBlock(QuadMesh, new Vector2(place.Position.x + shadowDist, place.Position.y), ShadowMaterials[place.Owner.TrailColorId], -1, 0, 0, 1, 1);
                            }
                        }
                    }

                    // Appearing cells grow in size and opacity as RenderedAmount rises; once it
                    // reaches 1, the cell is snapped to 1 and drawn as a full block.
                    if (place.RenderedAmount < 1)
                    {
                        if (!Settings.DisableAppearAnimation && place.RenderedAmount > 0)
                        {
                            DrawBlock(QuadMesh, place.Position, AppearMaterials[place.Owner.TrailColorId], -2, 0, place.RenderedAmount, place.RenderedAmount, place.RenderedAmount);
                        }
                        // Grows by RenderSpeed per second; for example, speed 3 takes a cell from
                        // 0.1 to 1 in 0.3 seconds.
                        place.RenderedAmount += Time.deltaTime*place.RenderSpeed;
                    }
                    else
                    {
                        place.RenderedAmount = 1;

                        if (!Settings.HideBase)
                        {
                            DrawBlock(QuadMesh, place.Position, BlockMaterials[place.Owner.TrailColorId], -2, 0, 0, 1, 1);
                        }   
                    }
                }

                // Fading cells of dead players. Type 1 shrinks as its amount falls. Type 2 (tail)
                // is drawn at full size while its amount is at least 1, then only counts down.
                if (!Settings.DisableDieAnimation && place.ZombieRenderedAmount > 0)
                {
                    // Type 1 is drawn scaled by its amount, which DisappearSpeed lowers each
                    // second.
                    if (place.ZombieType == 1)
                    {
                        DrawBlock(QuadMesh, place.Position, AppearMaterials[place.ZombieSkinId], -1, 0, 0, place.ZombieRenderedAmount, place.ZombieRenderedAmount);
                        place.ZombieRenderedAmount -= Time.deltaTime*Settings.DisappearSpeed;
                    }
                    else
                    if (place.ZombieType == 2)
                    {
                        // Tail cells set to higher amounts stay longer, so the tail clears from
                        // its oldest end.
                        if (place.ZombieRenderedAmount >= 1)
                        {
                            DrawBlock(QuadMesh, place.Position, AppearMaterials[place.ZombieSkinId], -1, 0, 0, 1, 1);
                        }

                        place.ZombieRenderedAmount -= Time.deltaTime*Settings.TailDisappearSpeed;
                    }
                }
            }
        }

        // Border strips are drawn only when the view reaches that edge; straight pieces are
        // clipped to the view, and corners are drawn at double size.
        if (!Settings.HideBorder)
        {
            int locPosX = (int)(LocalPlayer.WorldPosition.x - visSizeH - 1);
            int locPosXB = (int)(LocalPlayer.WorldPosition.x + visSizeH + 1);

            int locPosY = (int)(LocalPlayer.WorldPosition.y - visSizeV - 1);
            int locPosYT = (int)(LocalPlayer.WorldPosition.y + visSizeV + 1);

            // Bottom edge in view: the strip runs under row 0, with the bottom corners at the
            // ends.
            if (LocalPlayer.WorldPosition.y <= -Settings.WorldSizeHalf + visSizeV + 1)
            {
                for (int k = -Settings.WorldSizeHalf; k < Settings.WorldSizeHalf; k++)
                {
                    if (k >= locPosX && k <= locPosXB)
                    {
                        DrawBlock(QuadMesh, new Vector2(k, -Settings.WorldSizeHalf - 1), BorderMaterial1, -2, 0, 0, 1, 1);
                    }
                }

                // Corner pieces at double scale, centred half a cell outside the grid.
                DrawBlock(QuadMesh, new Vector2(-Settings.WorldSizeHalf - .5f, -Settings.WorldSizeHalf - .5f), BorderMaterialBL, -1, 0, 0, 2, 2);
                DrawBlock(QuadMesh, new Vector2(Settings.WorldSizeHalf - .5f, -Settings.WorldSizeHalf - .5f), BorderMaterialBR, -1, 0, 0, 2, 2);
            }

            if (LocalPlayer.WorldPosition.y >= Settings.WorldSizeHalf - visSizeV - 1)
            {
                for (int k = -Settings.WorldSizeHalf; k < Settings.WorldSizeHalf; k++)
                {
                    if (k >= locPosX && k <= locPosXB)
                    {
                        DrawBlock(QuadMesh, new Vector2(k, Settings.WorldSizeHalf), BorderMaterial1, -2, 0, 0, 1, 1);
                    }
                }

                DrawBlock(QuadMesh, new Vector2(-Settings.WorldSizeHalf - .5f, Settings.WorldSizeHalf - .5f), BorderMaterialTL, -1, 0, 0, 2, 2);
                DrawBlock(QuadMesh, new Vector2(Settings.WorldSizeHalf - .5f, Settings.WorldSizeHalf - .5f), BorderMaterialTR, -1, 0, 0, 2, 2);
            }

            // Side borders reuse the straight piece rotated 90 degrees.
            if (LocalPlayer.WorldPosition.x <= -Settings.WorldSizeHalf + visSizeH + 1)
            {
                for (int k = -Settings.WorldSizeHalf; k < Settings.WorldSizeHalf; k++)
                {
                    if (k >= locPosY && k <= locPosYT)
                    {
                        DrawBlock(QuadMesh, new Vector2(-Settings.WorldSizeHalf - 1, k), BorderMaterial1, -2, 90, 0, 1, 1);
                    }
                }
            }

            if (LocalPlayer.WorldPosition.x >= Settings.WorldSizeHalf - visSizeH - 1)
            {
                for (int k = -Settings.WorldSizeHalf; k < Settings.WorldSizeHalf; k++)
                {
                    if (k >= locPosY && k <= locPosYT)
                    {
                        DrawBlock(QuadMesh, new Vector2(Settings.WorldSizeHalf, k), BorderMaterial1, -2, 90, 0, 1, 1);
                    }
                }
            }
        }

        // Tails are scanned within each player's bounds and clipped to the view.
        if (!Settings.HideTail)
        {
            for (int n = 0; n < Settings.PlayersCount; n++)
            {
                Player player = Players[n];
                if (player.IsAlive)
                {
                    if (player.Steps > 0)
                    {
                        //Tail
                        for (int x = player.BottomLeftEdge.X; x <= player.TopRightEdge.X; x++)
                        {
                            for (int y = player.BottomLeftEdge.Y; y <= player.TopRightEdge.Y; y++)
                            {
                                // Skips tail cells outside the visible rectangle.
                                if (x < _x1 || x > _x2 || y < _y1 || y > _y2)
                                {
                                    continue;
                                }

                                int tail = player.Tail[x, y];
                                if (tail > 0)
                                {
                                    Vector2 pos = ApplyOffset(x, y);

                                    // A straight cell with a tail neighbour to its left or right
                                    // is drawn horizontally with shadow and light strips;
                                    // otherwise it is drawn vertically.
                                    if (tail == 1)
                                    {
                                        // The edge checks keep the neighbour reads inside the
                                        // grid.
                                        if (x > 0 && player.Tail[x - 1, y] != 0 || x < Settings.WorldSize - 1 && player.Tail[x + 1, y] != 0)
                                        {
                                            DrawBlock(QuadMesh, pos, TailMaterialsH[player.TrailColorId], -3, 0, 0, 1, 1);
                                            DrawBlock(QuadMesh, new Vector2(pos.x, pos.y - shadowDist), ShadowMaterials[player.TrailColorId], -2, 0, 0, 1, 1);
                                            DrawBlock(QuadMesh, new Vector2(pos.x, pos.y + shadowDist), LightMaterials[player.TrailColorId], -2, 0, 0, 1, 1);
                                        }
                                        else
                                        {
                                            DrawBlock(QuadMesh, pos, TailMaterialsV[player.TrailColorId], -3, 0, 0, 1, 1);
                                        }
                                    }
                                    else
                                    {
                                        // Corner cells hold their angle as the tail value, which
                                        // rotates the triangle and its dark and light copies.
                                        DrawBlock(QuadMesh, pos, CornerMaterials[player.TrailColorId], -5, tail, 0, 1, 1);
                                        DrawBlock(QuadMesh, new Vector2(pos.x, pos.y - shadowDist), CornerMaterialsDark[player.TrailColorId], -4, tail, 0, 1, 1);
                                        DrawBlock(QuadMesh, new Vector2(pos.x, pos.y + shadowDist), CornerMaterialsLight[player.TrailColorId], -4, tail, 0, 1, 1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //Head
        for (int n = 0; n < Settings.PlayersCount; n++)
        {
            // Heads of living players whose cell is in view.
            Player player = Players[n];
            if (player.IsAlive)
            {
                int mapPosX = player.MapPosition.X;
                int mapPosY = player.MapPosition.Y;

                if (mapPosX < _x1 || mapPosX > _x2 || mapPosY < _y1 || mapPosY > _y2)
                {
                    continue;
                }

                // A tail-colored square under the head blends it into the tail.
                DrawBlock(QuadMesh, new Vector2(player.WorldPosition.x, player.WorldPosition.y), TailMaterialsV[player.TrailColorId], -3, 0, 0, 1, 1);

                // Slightly larger head base behind the face.
                DrawBlock(QuadMesh, new Vector2(player.WorldPosition.x, player.WorldPosition.y), HeadBaseMaterials[player.TrailColorId], -4, 0, 0, 1.08f, 1.08f);

                // The face is drawn as a mesh unless the local player uses a scene object for it.
                if (!(player.IsLocal && Settings.LocalUseGameObject))
                {
                    int finalRotation = 0;

                    // Per-face rotation mode: 1 turns the face to the heading; 2 uses 90 for up,
                    // down and left and -90 for right; others do not rotate.
                    int allowRot = Settings.AllowRotations[player.FaceId];
                    if (allowRot == 1)
                    {
                        if (player.Direction == Vector2.up)
                        {
                            finalRotation = 0;
                        }
                        else
                        if (player.Direction == Vector2.down)
                        {
                            finalRotation = -180;
                        }
                        else
                        if (player.Direction == Vector2.left)
                        {
                            finalRotation = 90;
                        }
                        else
                        if (player.Direction == Vector2.right)
                        {
                            finalRotation = -90;
                        }
                    }
                    else
                    if (allowRot == 2)
                    {
                        if (player.Direction == Vector2.up || player.Direction == Vector2.down)
                        {
                            finalRotation = 90;
                        }
                        else
                        if (player.Direction == Vector2.left)
                        {
                            finalRotation = 90;
                        }
                        else
                        if (player.Direction == Vector2.right)
                        {
                            finalRotation = -90;
                        }
                    }

                    // Fixed extra angle per face from Settings.
                    int addAngle = Settings.AddAngleGame[player.FaceId];
                    if (addAngle != 0)
                    {
                        finalRotation += addAngle;
                    }

                    // Shadow drawn slightly down and right of the face, at per-face scale.
                    DrawBlock(QuadMesh, new Vector3(player.WorldPosition.x + .1f, player.WorldPosition.y - .1f, 0), player.ShadowMaterial, -4, finalRotation, 0, Settings.ScalesX[player.FaceId], Settings.ScalesY[player.FaceId]);
                    DrawBlock(QuadMesh, new Vector3(player.WorldPosition.x, player.WorldPosition.y, 0), player.FaceMaterial, -5, finalRotation, 0, Settings.ScalesX[player.FaceId], Settings.ScalesY[player.FaceId]);

                    // The leader gets a crown above its head.
                    if (player == SortedPlayers[0])
                    {
                        DrawBlock(QuadMesh, new Vector3(player.WorldPosition.x, player.WorldPosition.y + 0.8f, 0), CrownMaterial, -5, 0, 0, 0.5f, 0.5f);
                    }
                }

                // Name labels are repositioned and toggled only on frames where frameCounter is 0,
                // about every 121 frames.
                if (frameCounter == 0)
                {
                    if ((Mathf.Abs(player.WorldPosition.x - LocalPlayer.WorldPosition.x) <= visSizeH && Mathf.Abs(player.WorldPosition.y - LocalPlayer.WorldPosition.y) <= visSizeV) || Settings.DebugRenderInvisible)
                    {
                        if (!player.IsLocal)
                        {
                            player.NameText.transform.position = player.WorldPosition + Vector2.up;
                            player.NameText.transform.position = new Vector3(player.NameText.transform.position.x, player.NameText.transform.position.y, -7);
                            player.NameText.SetActive(true);
                        }
                    }
                    else
                    {
                        player.NameText.SetActive(false);
                    }
                }
            }
        }


        // The camera follows the local head, even after death.
        if (LocalPlayer != null)
        {
            Camera.main.transform.position = new Vector3(LocalPlayer.WorldPosition.x, LocalPlayer.WorldPosition.y, Settings.CamZ);
        }

        // Eases the camera size towards nextSize: each frame it closes the gap by the gap times
        // deltaTime times ZoomSpeed, stopping within 0.1.
        float dToTarget = Camera.main.orthographicSize - nextSize;

        if (Mathf.Abs(dToTarget) > 0.1)
        {
            // Proportional step, so the zoom slows as it nears the target.
            float toDec = dToTarget * Time.deltaTime * Settings.ZoomSpeed;
            Camera.main.orthographicSize -= toDec;
            RecViewportSize();
        }
    }

    /// <summary>
    /// Per-round stats reported on the local player's death.
    /// </summary>
    float LevelStartTime;
    /// <summary>
    /// Kills credited to the local player in this round; each pays 3 coins at game over.
    /// </summary>
    int KilledCount;
    /// <summary>
    /// 1 when the local player ran into its own tail this round.
    /// </summary>
    int KilledHimself;

    /// <summary>
    /// Starts a round: resets the round stats, counts the game, spawns the local player and zooms
    /// in.
    /// </summary>
    void RestartGame()
    {
        LevelStartTime = Time.time;

        KilledCount = 0;
        KilledHimself = 0;

        // Incremented here, after FromTitleToGameUI has already checked it for the first-game
        // help.
        GamesPlayed++;
        PostIndicator(Events.StartLevel, GamesPlayed.ToString(), LastTimePlayed);

        CurrentScore = 0;
        MaxLevelScore = 0;

        // The local player spawns into the world where bots are already playing.
        StartPlayer(LocalPlayer);
        StartCamera();
    }

    /// <summary>
    /// Fetches today's best for the bonus target, then starts the round, except with avatar 8,
    /// which only plays a directional animation and sets the direction on this path.
    /// </summary>
    void StartTournament()
    {
        // Asynchronous; BeatScoreForCoins is filled in later by the callback.
        GetBest();

        // The animation clip is chosen by the queued direction.
        if (SelectedAvatorId == 8)
        {
            PlayBtnAvatorAnimation.SetActive(true);
            if (LocalPlayer.NextDirection == Vector2.up)
            {
                PlayBtnAvatorAnimation.GetComponent<Animator>().Play("PlayAvatorAnimUp");
            }
            else if (LocalPlayer.NextDirection == Vector2.down)
            {
                PlayBtnAvatorAnimation.GetComponent<Animator>().Play("PlayAvatorAnimDown");
            }
            else if (LocalPlayer.NextDirection == Vector2.left)
            {
                PlayBtnAvatorAnimation.GetComponent<Animator>().Play("PlayAvatorAnimLeft");
            }
            else if (LocalPlayer.NextDirection == Vector2.right)
            {
                PlayBtnAvatorAnimation.GetComponent<Animator>().Play("PlayAvatorAnimRight");
            }
            LocalPlayer.Direction = LocalPlayer.NextDirection;
        }
        else
        {
            RestartGame();
        }
    }

    /// <summary>
    /// Reward for a rewarded video: the game screen is shown and a round starts with a 9x9 base.
    /// </summary>
    void StartBigger()
    {
        FromTitleToGameUI();
        // Set before StartTournament so BuildBase sees it.
        StartingBigger = true;
        StartTournament();
    }

    /// <summary>
    /// Fills the ranked rows from SortedPlayers: living players with a nonzero score, each bar
    /// scaled against the leader's score, and empty rows cleared. For example, a leader on 20% and
    /// a player on 10% give the player a bar of -ScoreBarSize/2.
    /// </summary>
    void UpdateLeaderboard(float maxScore)
    {
        int sortedId = 0;

        for (int i = 0; i < Settings.PlayersCount; i++)
        {
            Player player = SortedPlayers[i];

            // Dead or zero-score players take no row, so the rows stay packed.
            if (!player.IsAlive || player.Score == 0)
            {
                continue;
            }

            // Negative because the bars are laid out to the left; UpdateScoreSmooth eases towards
            // NewSizes.
            float newSize = -(player.Score / maxScore * Settings.ScoreBarSize);

            NewSizes[sortedId] = newSize;

            ScoreValuesImages[sortedId].color = Colors.PlayerSet[player.TrailColorId];
            ScorePencilsImages[sortedId].color = Colors.PlayerSet[player.FaceColorId];
            ScorePencilsImages[sortedId].sprite = SmallOrigamis[player.FaceId];
            ScorePencilsImages[sortedId].SetNativeSize();

            strBuilder.Length = 0;
            strBuilder.Capacity = 64;
            strBuilder.Append(player.Score);
            strBuilder.Append("% ");
            if (player.IsLocal && player.Name.Equals("nickname"))
            {
                strBuilder.Append(Settings.DefNicknameShown);
            }
            else
            {
                strBuilder.Append(player.Name);
            }
            ScoreValuesText[sortedId].text = strBuilder.ToString();

            sortedId++;

            // Stops once all rows are filled.
            if (sortedId >= Settings.ScorePanelsCount)
            {
                break;
            }
        }

        // Unused rows lose their text; their bar targets keep older values.
        if (sortedId < Settings.ScorePanelsCount)
        {
            for (int p = sortedId; p < Settings.ScorePanelsCount; p++)
            {
                ScoreValuesText[p].text = string.Empty;
            }
        }
    }

    /// <summary>
    /// Moves the player to the last slot, shifting everyone below it up by one, so the order of the
    /// rest is kept.
    /// </summary>
    void LoseRank(Player player)
    {
        for (int i = 0; i < Settings.PlayersCount; i++)
        {
            if (player == SortedPlayers[i])
            {
                for (int j = i; j < Settings.PlayersCount - 1; j++)
                {
                    SortedPlayers[j] = SortedPlayers[j + 1];
                }

                SortedPlayers[Settings.PlayersCount - 1] = player;

                break;
            }
        }
    }

    /// <summary>
    /// Re-sorts one player: takes it out, then inserts it before the first player with a lower
    /// score, so a tie places it after the equal scores. Then refreshes the leaderboard.
    /// </summary>
    void UpdateRanks(Player player)
    {
        if (Settings.NoScore)
        {
            return;
        }

        LoseRank(player);

        // Removing first means the scan sees the list without this player.
        for (int i = 0; i < Settings.PlayersCount; i++)
        {
            float score = SortedPlayers[i].Score;
            if (player.Score > score)
            {
                for (int j = Settings.PlayersCount - 1; j > i; j--)
                {
                    SortedPlayers[j] = SortedPlayers[j - 1];
                }

                SortedPlayers[i] = player;

                break;
            }
        }

        // The leader's score sets the bar scale.
        UpdateLeaderboard(SortedPlayers[0].Score);
    }

    /// <summary>
    /// Recomputes a player's score as a percentage of all cells, rounded to one decimal, then
    /// re-ranks. For the local player, it also updates the round peak, the win panel, its own bar
    /// and the in-memory best score. For example, 9 cells of 10000 give 0.09, which rounds to 0.1.
    /// </summary>
    void UpdateScore(Player player)
    {
        if (Settings.NoScore)
        {
            return;
        }

        // Dividing by 1f first makes the division a floating-point one.
        player.Score = (float)Math.Round((player.BlocksCaptured / 1f / BlocksTarget) * 100, 1);
        UpdateRanks(player);

        // Bar length for the local player's own row.
        float scoreBar = player.Score * Settings.ScoreBarSize / 100;

        if (player.IsLocal)
        {
            CurrentScore = player.Score;

            if (CurrentScore > MaxLevelScore)
            {
                MaxLevelScore = CurrentScore;
            }

            // Owning the whole world shows the win panel, which also pauses Update's simulation.
            if (CurrentScore >= 100)
            {
                GameWonPanel.SetActive(true);
            }

            // Own bar at 180 plus its length, capped at 570.
            float newPosX = scoreBar + 180;

            if (newPosX > 570)
            {
                newPosX = 570;
            }

            ScoreValueLocal.anchoredPosition = new Vector2(newPosX, 0);

            strBuilder.Length = 0;
            strBuilder.Capacity = 64;
            strBuilder.Append(player.Score);
            strBuilder.Append("%");
            ScoreValueLocalText.text = strBuilder.ToString();

            ScoreValuesImage.color = Colors.PlayerSet[player.TrailColorId];
            
            // The best score is raised in memory here and saved by FromGameToTitleUI.
            if (MaxLevelScore > BestScore())
            {
                if (GameMode == 0)
                {
                    BestScoreClassic = MaxLevelScore;
                }
                else
                {
                    BestScoreExtreme = MaxLevelScore;
                }
            }
        }
    }

    /// <summary>
    /// Target bar positions per row, written by UpdateLeaderboard and eased by UpdateScoreSmooth.
    /// </summary>
    float[] NewSizes = new float[Settings.ScorePanelsCount];

    /// <summary>
    /// Moves each row's bar a tenth of the way to its target per frame, stopping within 4 pixels.
    /// </summary>
    void UpdateScoreSmooth()
    {
        for (int i = 0; i < Settings.ScorePanelsCount; i++)
        {
            float newSize = NewSizes[i];
            float oldSize = ScoreValues[i].anchoredPosition.x;

            float delta = newSize - oldSize;

            // The dead zone stops endless tiny steps near the target.
            if (delta < 4 && delta > -4)
            {
                continue;
            }

            // A tenth per frame gives an ease-out motion.
            float step = delta / 10;
            ScoreValues[i].anchoredPosition = new Vector2(oldSize + step, ScoreValues[i].anchoredPosition.y);
        }
    }

    /// <summary>
    /// Shows the title screen with the last round's peak and the current mode's best score, rounded
    /// to one decimal.
    /// </summary>
    public void ShowTitleUI()
    {
        GameUI.SetActive(false);
        SpriteBGObject.SetActive(false);
        TitleUI.SetActive(true);
        if (Settings.Vignet)
        {
            VignettingFrame.transform.localScale = new Vector3(44, 44, 1);
        }

        LastScoreText.text = Math.Round(MaxLevelScore, 1) + "%";
        BestScoreText.text = Math.Round(BestScore(), 1) + "%";

        LocalNameText.text = LocalName;
    }

    /// <summary>
    /// Shows and reports a score milestone once per device, tracked by an "ach_" key per amount;
    /// the amounts 5, 25, 50, 75 and 100 map to achievement indexes 0 to 4.
    /// </summary>
    public void ShowAchievement(int amount)
    {
        string key = "ach_" + amount;
        // The key stays set after the first time, so later rounds skip it.
        int shown = PlayerPrefs.GetInt(key, 0);
        if (shown == 0 )
        {
            AchievedText.text = amount.ToString() + "%";
            if (amount == 5)
            {
                ReportAchievement(0);
            }
            else if (amount == 25)
            {
                ReportAchievement(1);
            }
            else if (amount == 50)
            {
                ReportAchievement(2);
            }
            else if (amount == 75)
            {
                ReportAchievement(3);
            }
            else if (amount == 100)
            {
                ReportAchievement(4);
            }
            PlayerPrefs.SetInt(key, 1);
        }
    }

    /// <summary>
    /// End-of-round flow: title screen, maybe the rate prompt, maybe an interstitial, the milestone
    /// for the highest tier reached, the coin breakdown with animated counters, the best-score save
    /// and report, and the name save.
    /// </summary>
    public void FromGameToTitleUI()
    {
        ShowTitleUI();

        // The prompt needs a minimum number of games and either a good best score with some play
        // time or a longer play time.
        if (GamesPlayed >= Settings.RateShowFirstAfter)
        {
            if ((BestScore() >= 10 && ActivelySumTime >= Settings.RateMinDurationOnScore) || ActivelySumTime >= Settings.RateMinDuration)
            {
                int rateId = 0;
                // Only state 0 allows the prompt, and only one dialog at a time.
                if (!dialogRateVisible && RateHidden == rateId)
                {
                    dialogRateVisible = true;
                    MobileNativeRateUs dialog = new MobileNativeRateUs("Do you like this Game?", "Please take a moment to rate it. Thanks for your support!", "RATE", "LATER", "NO, THANKS");
                    dialog.SetAndroidAppUrl("https://play.google.com/store/apps/details?id=com.origami.io");
                    dialog.OnComplete += OnRatePopUpClose;
                    dialog.Start();
                }
            }
        }

        // A "later" answer is re-armed once enough play time has built up since.
        if (RateHidden == 1)
        {
            if (ActivelySumTime >= Settings.RateNextDuration)
            {
                SaveRateAgain();
            }
        }

        // No interstitial while the rate dialog is up.
        if (!dialogRateVisible)
        {
            AdsOnGameOver();
        }

        // Only the highest tier reached this round is checked; each tier is stored once.
        if (CurrentScore == 100)
        {
            ShowAchievement(100);
        }
        else
        if (CurrentScore >= 50)
        {
            ShowAchievement(50);
        }
        else
        if (CurrentScore >= 25)
        {
            ShowAchievement(25);
        }
        else
        if (CurrentScore >= 5)
        {
            ShowAchievement(5);
        }

        // Counters start at zero and count up in turn.
        CoinsEarnedPanel.SetActive(true);

        CoinsTotalText.text = "0";
        CoinsForKillsTotalText.text = "0";
        CoinsForPercentTotalText.text = "0";

        int coinsPerPercent = 1;
        int coinsPerKilled = 3;
        // One coin per started percent: the floor of the peak plus 1, or 0 below 0.5%. For
        // example, a peak of 12.4 gives 13; with 2 kills (6 coins) and beating today's best (50),
        // the total is 69.
        int rewardedPercents = (int)MaxLevelScore + 1;

        // Under half a percent earns nothing.
        if (MaxLevelScore < 0.5)
        {
            rewardedPercents = 0;
        }

        int coinsForBeat = 0;
        // Bonus only when a daily target was loaded and this round's peak is above it.
        if (BeatScoreForCoins > 0 && MaxLevelScore > BeatScoreForCoins)
        {
            coinsForBeat = 50;
        }

        int earnedCoinsPerPercent = rewardedPercents * coinsPerPercent;
        int earnedCoinsPerKilled = KilledCount * coinsPerKilled;

        // Sum shown on the flying coins and in the total counter.
        int earnedCoins = earnedCoinsPerPercent + earnedCoinsPerKilled + coinsForBeat;

        CoinsJustEarnedFlyingText.text = earnedCoins.ToString();
        
        CoinsForPercentText.text = rewardedPercents.ToString();
        CoinsForKillsText.text = KilledCount.ToString();

        // Staggered start delays: percents at 0.5 s, kills at 1.5 s, and the total at 2.5 s, or at
        // 1.5 s when there are no kill coins.
        StartCoroutine(IAddCounter(earnedCoinsPerPercent, CoinsForPercentTotalText, 1f, 0.5f));
        if (earnedCoinsPerKilled > 0)
        {
            StartCoroutine(IAddCounter(earnedCoinsPerKilled, CoinsForKillsTotalText, 1f, 1.5f));    

            StartCoroutine(IAddCounter(earnedCoins, CoinsTotalText, 1f, 2.5f));
        }
        else
        {
            StartCoroutine(IAddCounter(earnedCoins, CoinsTotalText, 0.5f, 1.5f));
        }

        // UpdateScore already raised the best to the peak, so equality here means a new best or a
        // tie.
        if (MaxLevelScore >= BestScore())
        {
            // The leaderboard score is the percentage times 10 as an integer; for example, 12.4
            // becomes 124.
            ReportScore((long)(Math.Round(MaxLevelScore, 1) * 10));

            SaveBestScore();
            GameOverMessage.text = "New Best  " + Math.Round(MaxLevelScore, 1) + "%";
            CrownImg.SetActive(true);
        }
        else
        {
            GameOverMessage.text = "Score  " + Math.Round(MaxLevelScore, 1) + "%";
            CrownImg.SetActive(false);
        }

        SaveLocalName();

        // Requests a rewarded video if none is ready, for the next bigger start.
        if (!IsRewardedVideoLoaded())
        {
            LoadVideo();
        }
    }

    /// <summary>
    /// Counts a label up to score over about execTime seconds after startingDelay. Above 100 it
    /// counts in ten steps of score/10 and then adds the remainder one by one. For example, 257
    /// gives ten steps of 25, then 7 steps of 1, each waiting execTime/10.
    /// </summary>
    IEnumerator IAddCounter(int score, Text text, float execTime = 1f, float startingDelay = 0f)
    {
        yield return new WaitForSeconds(startingDelay);

        int added = 0;
        int step = 1;

        int last = 0;
        int max = score;

        // Up to 100, the step is 1, so the count runs through every value.
        if (score > 100)
        {
            step = score / 10;
            last = score % 10;
            max = score - last;
        }

        // For 0 the delay is 0 and neither loop runs.
        float delay = (score / step) > 0 ? execTime/(score/step) : 0f;

        for (int i = 0; i < max; i += step)
        {
            added += step;
            text.text = added.ToString();
            yield return new WaitForSeconds(delay);
        }

        // Adds the remainder left by the coarse steps.
        for (int i = 0; i < last; i += 1)
        {
            added += 1;
            text.text = added.ToString();
            yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// Shows and anchors the on-screen joystick for the current control type: the arrow joystick
    /// for 1 and 2, the analog one for 3 and 4, each in the bottom-left or bottom-right corner.
    /// Swipe (0) and point (5) show neither.
    /// </summary>
    void SetControls()
    {
        JoystickArrow.SetActive(false);
        JoystickAnalog.SetActive(false);

        // Both joysticks are hidden first, so only the one for the current type ends up visible.
        if (ControlType > 0 && ControlType < 5)
        {
            if (ControlType == 1)
            {
                JoystickArrow.SetActive(true);
                var rt = JoystickArrow.GetComponent<RectTransform>();

                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.anchoredPosition = new Vector2(330, 330);
            }
            else
            if (ControlType == 2)
            {
                JoystickArrow.SetActive(true);
                var rt = JoystickArrow.GetComponent<RectTransform>();

                rt.anchorMin = new Vector2(1, 0);
                rt.anchorMax = new Vector2(1, 0);
                rt.anchoredPosition = new Vector2(-330, 330);
            }
            else if (ControlType == 3)
            {
                JoystickAnalog.SetActive(true);
                var rt = JoystickAnalog.GetComponent<RectTransform>();

                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.anchoredPosition = new Vector2(250, 300);
            }
            else
            if (ControlType == 4)
            {
                JoystickAnalog.SetActive(true);
                var rt = JoystickAnalog.GetComponent<RectTransform>();

                rt.anchorMin = new Vector2(1, 0);
                rt.anchorMax = new Vector2(1, 0);
                rt.anchoredPosition = new Vector2(-300, 300);
            }
        }
    }

    /// <summary>
    /// Leaves the title for the game screen: fills in and saves a changed name, shows the controls
    /// layout, and shows help on the first game.
    /// </summary>
    public void FromTitleToGameUI()
    {
        // An empty name falls back to "nickname", which is shown as the default display name.
        if (String.IsNullOrEmpty(LocalNameText.text))
        {
            LocalNameText.text = "nickname";
        }

        // Saved and reported only when the name actually changed.
        if (!LocalName.Equals(LocalNameText.text))
        {
            LocalName = LocalNameText.text;
            SaveLocalName();
            PostIndicator(Events.Nickname, LocalName);
        }

        FlyingCoins.SetActive(false);

        GameUI.SetActive(true);

        SetControls();

        TitleUI.SetActive(false);
        SpriteBGObject.SetActive(true);

        // First game only; closing help then leads to the control chooser if no type is set.
        if (GamesPlayed == 0)
        {
            HelpScreen.SetActive(true);
        }
    }

    /// <summary>
    /// Closing the skins screen saves the selected avatar and colors.
    /// </summary>
    public void UISkinSelected()
    {
        SkinsUI.SetActive(false);
        SaveSkins();
    }

    /// <summary>
    /// Activates Google Play Games as the Social platform, then tries a sign-in unless one was
    /// declined before.
    /// </summary>
    public void InitGameServices()
    {
        PlayGamesPlatform.Activate();
        PlayGamesPlatform.DebugLogEnabled = false;

        FirstLogin();
    }

    /// <summary>
    /// Starts sign-in; the result sets LoggedIn, a failure is stored so later launches skip the
    /// automatic attempt, and either way the attempt counts for this session.
    /// </summary>
    void Authenticate()
    {
        Social.localUser.Authenticate((bool success) =>
        {
            LoggedIn = success;
            if (!success)
            {
                PlayerPrefs.SetInt("declined_play_services", 1);
            }

            AttempedToLoginToday = true;
        });
    }

    /// <summary>
    /// Automatic sign-in is skipped after an earlier decline, or when an attempt this session
    /// already failed.
    /// </summary>
    public void FirstLogin()
    {
        int declined = PlayerPrefs.GetInt("declined_play_services", 0);
        // Stored by Authenticate on failure and cleared by a successful sign-in from
        // ShowLeaderboard.
        if (declined == 1)
        {
            return;
        }

        // The static flags last for the whole app session, across scene reloads.
        if (AttempedToLoginToday && !LoggedIn)
        {
            return;
        }

        Authenticate();
    }

    /// <summary>
    /// Sign-in requested by the player, which ignores the decline flag.
    /// </summary>
    public void RequestedLogin()
    {
        Authenticate();
    }

    const string leaderboard0 = "YOUR_LEADERBOARD_ID";
    const string leaderboard1 = "xxx";

    /// <summary>
    /// Static, so sign-in state survives scene reloads within one run.
    /// </summary>
    static bool LoggedIn = false;
    static bool AttempedToLoginToday = false;

    /// <summary>
    /// Leaderboard id for the current mode.
    /// </summary>
    string leaderboard()
    {
        if (GameMode == 0)
        {
            return leaderboard0;
        }
        else
        {
            return leaderboard1;
        }
    }

    /// <summary>
    /// Reports to the current mode's leaderboard only when signed in; the result is not checked.
    /// </summary>
    public void ReportScore(long score)
    {
        if (!LoggedIn)
        {
            return;
        }

        Social.ReportScore(score, leaderboard(), success =>
        {
        });
    }

    readonly string[] achievements = new string[] { "YOUR_ACHIEVEMENT_ID_1", "YOUR_ACHIEVEMENT_ID_2", "YOUR_ACHIEVEMENT_ID_3", "YOUR_ACHIEVEMENT_ID_4", "YOUR_ACHIEVEMENT_ID_5" };

    /// <summary>
    /// id indexes the achievements array; ShowAchievement passes 0..4.
    /// </summary>
    public void ReportAchievement(int id)
    {
        if (!LoggedIn)
        {
            return;
        }

        string achievement = achievements[id];

        Social.ReportProgress(achievement, 100f, (bool success) =>
        {
        });
    }

    /// <summary>
    /// Loads the single top daily score of the classic leaderboard and, if it is at least 5 (0.5%
    /// stored times 10), sets it as the bonus target and shows it. The target is cleared first, so
    /// a failed or empty load means no bonus.
    /// </summary>
    public void GetBest()
    {
        // Reset before the asynchronous call.
        BeatScoreForCoins = 0;
        TodaysBestText.text = String.Empty;

        PlayGamesPlatform.Instance.LoadScores(
            leaderboard0,
            LeaderboardStart.TopScores,
            1,
            LeaderboardCollection.Public,
            LeaderboardTimeSpan.Daily,
            (data) => {

                // The callback may get no data or an empty list; both leave the target at 0.
                if (data != null && data.Scores.Length > 0)
                {
                    float best = data.Scores[0].value;

                    if (best >= 5)
                    {
                        // Leaderboard values are stored times 10, so dividing by 10 gives the
                        // percentage; for example, 235 becomes 23.5.
                        BeatScoreForCoins = (float)Math.Round(best / 10, 1);
                        TodaysBestText.text = "Today's best: " + BeatScoreForCoins + " Beat this score and get 50 coins!";
                    }
                }
            }
        );
    }

    /// <summary>
    /// Opens the current mode's leaderboard, signing in first if needed; a successful sign-in also
    /// clears the stored decline.
    /// </summary>
    public void ShowLeaderboard()
    {
        if (LoggedIn)
        {
            (Social.Active as PlayGamesPlatform).ShowLeaderboardUI(leaderboard());
        }
        else
        {
            // Sign-in on demand; the UI opens only if it succeeds.
            Social.localUser.Authenticate((bool success) =>
            {
                LoggedIn = success;
                if (success)
                {
                    (Social.Active as PlayGamesPlatform).ShowLeaderboardUI(leaderboard());
                    PlayerPrefs.SetInt("declined_play_services", 0);
                }
            });
        }
    }

    /// <summary>
    /// Purchase callback: adds and saves the bought coins.
    /// </summary>
    public void OnCoinsPurchased(int coins)
    {
        AddCoins(coins);
    }

    /// <summary>
    /// Purchase callback for ad removal: sets and saves the flag, hides the button and logs the
    /// purchase.
    /// </summary>
    public void OnAdsRemoved()
    {
        NoAds = true;
        SaveNoAds();
        RemoveAdsButton.SetActive(false);
        RemoveBanner();

        PostIndicator(Events.Purchased);

        FirebaseAnalytics.LogEvent("purchased");
        Analytics.CustomEvent("purchased");
    }


    /// <summary>
    /// startPos is where the current swipe began, or the point of the last turn.
    /// </summary>
    Vector2 startPos;
    bool isDown;
    /// <summary>
    /// Direction worked out by OnPointerMoved; zero means no turn.
    /// </summary>
    Vector2 plannedDirection = Vector2.zero;
    /// <summary>
    /// Handle radius of the analog joystick: the handle follows the finger within 67 units and is
    /// held on that circle outside it.
    /// </summary>
    Vector3 rotVector = new Vector2(67f, 0f);

    /// <summary>
    /// Turns a touch position into plannedDirection for the current control type. Analog (3, 4)
    /// uses the angle inside the joystick. Swipe (0) uses the world-space drag since startPos, past
    /// a 0.45-unit dead zone. Point (5) compares the touch with the head and only turns across the
    /// current heading. Types 1 and 2 leave it zero here.
    /// </summary>
    private void OnPointerMoved(Vector2 pos)
    {
        // Cleared first, so a touch that does not decide anything causes no turn.
        plannedDirection = Vector2.zero;

        if (ControlType != 5)
        {
            // Handles swipe (0) and analog (3, 4); types 1 and 2 fall through both branches.
            if ((ControlType > 2) || (ControlType == 0))
            {
                float angle = 0;

                Vector2 anchoredPosition = new Vector2(0, 1);

                // Analog: the touch is turned into a point local to the joystick rectangle.
                if (ControlType != 0)
                {
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(JoystickAnalogTransform, pos, null, out anchoredPosition);

                    // Converted with this component's transform before measuring the angle to the
                    // right.
                    anchoredPosition = transform.TransformPoint(anchoredPosition);
                    angle = Vector3.Angle(anchoredPosition, Vector2.right);

                    // Inside the radius the handle follows the finger; outside, the radius vector
                    // is rotated to the touch angle so the handle stays on the rim.
                    if (Vector2.Distance(Vector2.zero, anchoredPosition) <= 67f)
                    {
                        JoystickHandlerTransform.anchoredPosition = anchoredPosition;
                    }
                    else
                    {
                        // Vector3.Angle gives 0..180 without a sign, so the sign comes from y.
                        float addRot = angle;
                        if (anchoredPosition.y < 0)
                        {
                            addRot = -angle;
                        }

                        JoystickHandlerTransform.anchoredPosition = Quaternion.Euler(0, 0, addRot) * rotVector;
                    }

                    // The direction then comes from the clamped handle position.
                    anchoredPosition = JoystickHandlerTransform.anchoredPosition;
                }
                else
                {
                    // Swipe: screen points are turned into world points so the dead zone is in
                    // world units.
                    Vector2 p1 = Camera.main.ScreenToWorldPoint(new Vector3(pos.x, pos.y, Camera.main.nearClipPlane));
                    Vector2 p2 = Camera.main.ScreenToWorldPoint(new Vector3(startPos.x, startPos.y, Camera.main.nearClipPlane));

                    if (ControlType == 0)
                    {
                        // Moves shorter than 0.45 world units on both axes are ignored.
                        float rangeToTurn = 0.45f;
                        float dX = p1.x - p2.x;
                        float dY = p1.y - p2.y;

                        if ((Mathf.Abs(dX) < rangeToTurn) && (Mathf.Abs(dY) < rangeToTurn))
                        {
                            return;
                        }
                    }

                    // The angle from the right tells horizontal from vertical; a drag downward
                    // flips the y sign used below.
                    angle = Vector3.Angle(p1 - p2, Vector2.right);

                    if (p1.y < p2.y)
                    {
                        anchoredPosition = new Vector2(0, -1);
                    }
                }

                // Under 45 degrees is right, 45 to 135 is up or down by the y sign, over 135 is
                // left. Exactly 45 or 135 gives no turn, and no direction straight back is ever
                // planned.
                if (angle < 45)
                {
                    if (LocalPlayer.Direction != Vector2.left)
                    {
                        plannedDirection = Vector2.right;
                    }
                }
                else
                if (angle > 45 && angle < 135)
                {
                    // The sign of y picks up or down.
                    if (anchoredPosition.y >= 0)
                    {
                        if (LocalPlayer.Direction != Vector2.down)
                        {
                            plannedDirection = Vector2.up;
                        }
                    }
                    else
                    {
                        if (LocalPlayer.Direction != Vector2.up)
                        {
                            plannedDirection = Vector2.down;
                        }
                    }
                }
                else
                if (angle > 135)
                {
                    if (LocalPlayer.Direction != Vector2.right)
                    {
                        plannedDirection = Vector2.left;
                    }
                }
                return;
            }
        }

        // Point mode: only a turn across the current heading is planned, once the touch is more
        // than 0.15 world units to that side of the head.
        if (ControlType == 5)
        {
            Vector2 p1 = Camera.main.ScreenToWorldPoint(new Vector3(pos.x, pos.y, Camera.main.nearClipPlane));
            Vector2 p2 = LocalPlayer.WorldPosition;

            // Small dead zone around the head's line.
            float rangeToTurn = 0.15f;

            float dX = p1.x - p2.x;
            float dY = p1.y - p2.y;

            // Moving sideways, only the vertical offset counts, and the reverse.
            if ((LocalPlayer.Direction == Vector2.left) || (LocalPlayer.Direction == Vector2.right))
            {
                if (dY > rangeToTurn)
                {
                    plannedDirection = Vector2.up;
                }
                else
                if (dY < -rangeToTurn)
                {
                    plannedDirection = Vector2.down;
                }
            }
            else
            if ((LocalPlayer.Direction == Vector2.up) || (LocalPlayer.Direction == Vector2.down))
            {
                if (dX > rangeToTurn)
                {
                    plannedDirection = Vector2.right;
                }
                else
                if (dX < -rangeToTurn)
                {
                    plannedDirection = Vector2.left;
                }
            }
        }
    }

    /// <summary>
    /// Reads the first touch: point mode reacts on touch-down, the other modes react while dragging
    /// and reset the drag start after each turn, and analog handles recentre on release.
    /// </summary>
    private void CheckSwipe()
    {
        if (Input.touchCount > 0)
        {
            // Only the first finger is used.
            Touch touch = Input.touches[0];
            switch (touch.phase)
            {
                case TouchPhase.Began:

                    // Point mode turns on a tap, with no drag needed.
                    if (ControlType == 5)
                    {
                        OnPointerMoved(touch.position);
                        if (plannedDirection != Vector2.zero)
                        {
                            LocalPlayer.NextDirection = plannedDirection;
                        }
                    }

                    // Every touch-down starts a new drag.
                    startPos = touch.position;
                    break;

                case TouchPhase.Moved:
                    // Dragging does nothing in point mode.
                    if (ControlType != 5)
                    {
                        OnPointerMoved(touch.position);
                        if (plannedDirection != Vector2.zero)
                        {
                            LocalPlayer.NextDirection = plannedDirection;
                            // Restarting from here lets one drag make several turns.
                            startPos = touch.position;
                        }
                    }
                    break;

                case TouchPhase.Ended:
                    // Analog handles go back to the centre when released.
                    if (ControlType == 3 || ControlType == 4)
                    {
                        JoystickHandlerTransform.anchoredPosition = Vector2.zero;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns a uniformly random owned cell by drawing an index below BlocksCaptured and counting
    /// owned cells in the bounds until it is reached. If the count never gets there, it falls back
    /// to the player's start position.
    /// </summary>
    public Point RandomPointInBase(Player player)
    {
        // With BlocksCaptured 0, Range(0, 0) returns 0.
        int rnd = UnityEngine.Random.Range(0, player.BlocksCaptured);
        int counter = 0;

        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                if (Map[k, z].Owner == player)
                {
                    if (rnd == counter)
                    {
                        return new Point(k, z);
                    }
                    counter++;
                }
            }
        }

        if (Settings.DebugWorld)
        {
            Debug.Log("oops1");
        }
        // Reached when BlocksCaptured is more than the owned cells found in the bounds.
        return player.StartPosition;
    }

    /// <summary>
    /// Owned cell nearest to the head by Manhattan distance, the first found in scan order on a
    /// tie; (0,0) if the player owns nothing in its bounds.
    /// </summary>
    public Point ClosestPointInBase(Player player)
    {
        Point result = new Point(0, 0);
        float diffMin = int.MaxValue;

        for (int k = player.BottomLeftEdge.X; k <= player.TopRightEdge.X; k++)
        {
            for (int z = player.BottomLeftEdge.Y; z <= player.TopRightEdge.Y; z++)
            {
                if (Map[k, z].Owner == player)
                {
                    float diffX = Math.Abs(player.MapPosition.X - k);
                    float diffY = Math.Abs(player.MapPosition.Y - z);

                    float diff = diffX + diffY;

                    if (diff < diffMin)
                    {
                        diffMin = diff;
                        result.X = k;
                        result.Y = z;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Cell index to world position, centring the grid on the origin: x - WorldSize/2 with integer
    /// division. For example, with WorldSize 100, cell 0 maps to -50 and cell 99 to 49.
    /// </summary>
    Vector2 ApplyOffset(int x, int y)
    {
        return new Vector2(x - Settings.WorldSize / 2, y - Settings.WorldSize / 2);
    }

    Vector2 ApplyOffset(Vector2 pos)
    {
        return new Vector2(pos.x - Settings.WorldSize / 2, pos.y - Settings.WorldSize / 2);
    }

    Vector2 ApplyOffset(Point pos)
    {
        return new Vector2(pos.X - Settings.WorldSize / 2, pos.Y - Settings.WorldSize / 2);
    }

    /// <summary>
    /// World position back to cell index by adding WorldSize/2 and truncating towards zero. With
    /// WorldSize 100, 12.0 maps to 62, and -50.4 gives -0.4, which truncates to cell 0.
    /// </summary>
    Point WorldToMap(float x, float y)
    {
        return new Point((int)(x + Settings.WorldSize / 2), (int)(y + Settings.WorldSize / 2));
    }

    Point WorldToMap(Vector2 pos)
    {
        return new Point((int)(pos.x + Settings.WorldSize / 2), (int)(pos.y + Settings.WorldSize / 2));
    }
}
