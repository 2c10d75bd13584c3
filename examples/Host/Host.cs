/*
 * Builds every object the game looks up by name, recording each in Objects, then wires Game's
 * public fields from that map by matching field names. It calls Awake on the active behaviours and
 * only then Start, re-collecting the behaviours between the two passes. Do turns one command line
 * into queued input, an object toggle, or a reflected call on a public method of Game, else of
 * IAP, through Call. Frames runs fixed 1/60 s steps: each step hands the queued input to Input for
 * that step alone, then runs Update, OnGUI and the scroll-view checks. ScreenText walks the active
 * canvas tree and the live players to print what is on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using GoogleMobileAds.Api;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The Unity player's part: builds the scene in code (there is no Unity scene file), calls Awake and Start as
// Unity does, runs frames and takes the commands of README.md. Blank sprites stand in for the art.
public class Host
{
    /// <summary>
    /// Lets Invoke reach Awake, Start, Update and OnGUI whatever their access, and lets DescribeMap
    /// read Game's Players field whatever its access.
    /// </summary>
    const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Keyed by object name; Make overwrites the entry, so of two objects with one name only the
    /// later can be found.
    /// </summary>
    public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    public readonly Game Game;
    public readonly IAP Iap;

    /// <summary>
    /// Objects made without a parent, in creation order; ActiveBehaviours starts its walk from
    /// these.
    /// </summary>
    readonly List<GameObject> roots = new List<GameObject>();
    readonly Sprite blank = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
    /// <summary>
    /// The last anchoredPosition seen for each scroll content; no entry means the next time the
    /// view is shown fires its event.
    /// </summary>
    readonly Dictionary<string, Vector2> scrollPositions = new Dictionary<string, Vector2>();

    /// <summary>
    /// Queued by the key and touch commands and used by the next frame only; they stay queued if no
    /// frame runs, for example after frames 0.
    /// </summary>
    Touch[] nextTouches = new Touch[0];
    KeyCode nextKey = KeyCode.None;

    public bool Quit { get; private set; }

    public Host()
    {
        SceneManager.LoadScene("Origami");
        Time.time = 0f;
        Time.deltaTime = 1f / 60f;
        // Quitting through Application stops both the frame loop in Frames and the command loop in
        // Program.
        Application.quitting += () => Quit = true;

        BuildWorld();
        BuildUI();

        Game = Make("Game").AddComponent<Game>();
        // For example, a Text field named CoinsText receives the Text on the object CoinsText, and
        // a GameObject field receives the object itself; fields with no object of that name keep
        // their value.
        foreach (FieldInfo field in typeof(Game).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (Objects.TryGetValue(field.Name, out GameObject o))
            {
                field.SetValue(Game, field.FieldType == typeof(GameObject) ? o : o.GetComponent(field.FieldType));
            }
        }
        // An array field has no object of its own name, so it is filled here from CostItem1 to
        // CostItem4, in that order.
        Game.CostItems = Enumerable.Range(1, 4).Select(i => Objects["CostItem" + i].GetComponent<Text>()).ToArray();

        Iap = Make("IAP").AddComponent<IAP>();

        // Every Awake runs before any Start, so a Start can use instances set in another
        // behaviour's Awake, such as IAP.Instance. The list is gathered again because an Awake may
        // show or hide objects.
        foreach (MonoBehaviour behaviour in ActiveBehaviours())
        {
            Invoke(behaviour, "Awake");
        }
        foreach (MonoBehaviour behaviour in ActiveBehaviours())
        {
            Invoke(behaviour, "Start");
        }
    }

    void BuildWorld()
    {
        GameObject camera = Make("Main Camera");
        // The camera begins at IdleZoom, and DescribeMap later reports its orthographicSize as the
        // zoom.
        camera.AddComponent<Camera>().orthographicSize = Settings.IdleZoom;
        camera.transform.position = new Vector3(0, 0, Settings.CamZ);
        camera.AddComponent<FPSDisplay>();

        foreach (string name in new[] { "SquarePrefab", "TrianglePrefab", "HeadBaseSprite", "BackgroundTile", "CrownObject", "Border1", "BorderBL", "BorderTL", "BorderTR", "BorderBR" })
        {
            SpriteObject(name, null);
        }
        Objects["TrianglePrefab"].GetComponent<SpriteRenderer>().sharedMaterial = new Material();

        Make("Quad").AddComponent<MeshFilter>().sharedMesh = new Mesh();
        Make("Quad125").AddComponent<MeshFilter>().sharedMesh = new Mesh();
        Make("Player");
        Make("SpriteBGObject");
        Make("VignettingFrame");
        Make("PlayerDestroy").AddComponent<ParticleSystem>();
        // Made inactive, so ActiveBehaviours skips them and their behaviours get no Awake, Start
        // or Update.
        Make("BoomPrefab", null, false).AddComponent<BoomDestroy>();
        Make("NamePrefab", null, false).AddComponent<TextMesh>();

        GameObject origamis = Make("SmallOrigamisParent");
        GameObject shadows = Make("SmallOrigamisShadowsParent");
        // One sprite and one shadow per avatar, under separate parents: Origami0 to Origami8 when
        // OrigamiCount is 9.
        for (int i = 0; i < Settings.OrigamiCount; i++)
        {
            SpriteObject("Origami" + i, origamis);
            SpriteObject("OrigamiShadow" + i, shadows);
        }
        SpriteObject("Color", Make("ColorsParent"));
    }

    /// <summary>
    /// Panels made with active false are screens the game shows later; until then their behaviours
    /// get no calls and Describe leaves them out.
    /// </summary>
    void BuildUI()
    {
        GameObject canvas = Make("Canvas");

        GameObject title = Make("TitleUI", canvas);
        Label("LastScoreText", title);
        Label("BestScoreText", title);
        Make("LocalNameText", title).AddComponent<InputField>();
        Label("CoinsText", title);
        Make("VideoAds", title);
        Make("RemoveAdsButton", title);
        Make("RestorePurchasesBtn", title);
        Label("GameOverMessage", title);
        Make("CrownImg", title);
        Label("KilledByMessage", title);
        // Label returns nothing, so each parent is made inline and its text object is its only
        // child.
        Label("LastKilledByText", Make("LastKilledByLabel", title));
        Label("AchievedText", Make("AchievementsScore", title));
        GameObject earned = Make("CoinsEarnedPanel", title, false);
        foreach (string name in new[] { "CoinsForPercentText", "CoinsForKillsText", "CoinsForPercentTotalText", "CoinsForKillsTotalText", "CoinsTotalText" })
        {
            Label(name, earned);
        }
        GameObject flyingCoins = Make("FlyingCoins", title, false);
        Label("CoinsJustEarnedFlyingText", flyingCoins);
        flyingCoins.AddComponent<AnimFlyingCoins>();

        GameObject game = Make("GameUI", canvas);
        Label("ScoreValueLocalText", Picture("ScoreValueLocal", game));
        Picture("ScorePencilLocal", game);
        Label("BestScoreValueLocalText", game);
        // One row per leaderboard place: ScoreValue1 to ScoreValue5, each with its own text child,
        // plus a pencil picture.
        for (int i = 1; i <= Settings.ScorePanelsCount; i++)
        {
            Label("ScoreValueText" + i, Picture("ScoreValue" + i, game));
            Picture("ScorePencil" + i, game);
        }
        Make("JoystickArrow", game);
        Make("JoystickHandler", Make("JoystickAnalog", game));
        Label("LocalNameObject", game);
        Label("TodaysBestText", game);
        Make("GameWonPanel", game, false);
        GameObject playAnimation = Make("PlayBtnAvatorAnimation", game, false);
        playAnimation.AddComponent<Animator>();
        playAnimation.AddComponent<AnimDisableAfter>();

        Make("HelpScreen", canvas, false);

        GameObject controls = Make("ControlSelectionScreen", canvas, false);
        foreach (string name in new[] { "ControlSettingsHeader1", "ControlSettingsHeader2", "ControlSettingsOKBtn", "LeftJoystickSelectedShow", "RightJoystickSelectedShow", "SwipeSelectedShow", "LeftJoystick2SelectedShow", "RightJoystick2SelectedShow", "PointSelectedShow" })
        {
            Make(name, controls);
        }

        GameObject skins = Make("SkinsUI", canvas, false);
        Label("CoinsTextAvatar", skins);
        // The child order of this prefab matters: Shadow, Origami, Lock, Cost, Trail, with
        // CostText and IdText under Cost. Argument reaches IdText as child 3, then child 1.
        GameObject avatar = Picture("AvatorScrollImagePrefab", Make("AvatorScrollParent", Make("AvatorScrollView", skins)));
        Picture("Shadow", avatar);
        Picture("Origami", avatar);
        Make("Lock", avatar);
        GameObject cost = Make("Cost", avatar);
        Label("CostText", cost);
        Label("IdText", cost);
        Picture("Trail", avatar);
        Picture("AvatorColorScrollImagePrefab", Make("AvatorColorScrollParent", Make("AvatorColorScrollView", skins)));
        Picture("TrailColorScrollImagePrefab", Make("TrailColorScrollParent", Make("TrailColorScrollView", skins)));
        GameObject buy = Make("SingleItemBuy", skins, false);
        Picture("SingleItemBuyOrigami", Make("SingleItemBuyFrame", buy));
        Label("SingleItemBuyCost", buy);
        Picture("AvatarPurchasedAnim", Make("AvatarPurchasedFrame", skins), false).AddComponent<AnimDisableAfter>();

        GameObject store = Make("StoreUI", canvas, false);
        // CostItem1 to CostItem4 are the labels put into Game.CostItems in the constructor.
        foreach (string name in new[] { "CostItem1", "CostItem2", "CostItem3", "CostItem4", "CostItemRemoveAds", "CoinsTextStore" })
        {
            Label(name, store);
        }

        Make("RateMenu1", canvas);
        Make("RateMenu2", canvas);
        GameObject feedback = Make("RateMenu3", canvas);
        Make("FeedbackText", feedback).AddComponent<InputField>();
        Make("FeedbackEmailText", feedback).AddComponent<InputField>();

        Make("QuitMenu", canvas, false);
    }

    /// <summary>
    /// Parenting happens before SetActive, and SetParent keeps the local layout rather than the
    /// world position because its second argument is false.
    /// </summary>
    GameObject Make(string name, GameObject parent = null, bool active = true)
    {
        GameObject o = new GameObject(name);
        if (parent == null)
        {
            roots.Add(o);
        }
        else
        {
            o.transform.SetParent(parent.transform, false);
        }
        o.SetActive(active);
        Objects[name] = o;
        return o;
    }

    void SpriteObject(string name, GameObject parent)
    {
        Make(name, parent).AddComponent<SpriteRenderer>().sprite = blank;
    }

    void Label(string name, GameObject parent)
    {
        Make(name, parent).AddComponent<Text>();
    }

    GameObject Picture(string name, GameObject parent, bool active = true)
    {
        GameObject o = Make(name, parent, active);
        o.AddComponent<Image>().sprite = blank;
        return o;
    }

    /// <summary>
    /// Gathered fresh on each call, so objects shown or hidden by an earlier call are counted. The
    /// order is depth-first from the roots, in creation order.
    /// </summary>
    List<MonoBehaviour> ActiveBehaviours()
    {
        List<MonoBehaviour> found = new List<MonoBehaviour>();
        foreach (GameObject root in roots)
        {
            AddBehaviours(root, found);
        }
        return found;
    }

    static void AddBehaviours(GameObject o, List<MonoBehaviour> found)
    {
        // An inactive object cuts off its whole subtree, so the walk matches activeInHierarchy
        // without checking parents again.
        if (!o.activeSelf)
        {
            return;
        }
        found.AddRange(o.GetComponents<MonoBehaviour>());
        for (int i = 0; i < o.transform.childCount; i++)
        {
            AddBehaviours(o.transform.GetChild(i).gameObject, found);
        }
    }

    static void Invoke(MonoBehaviour behaviour, string method)
    {
        // The lookup only matches methods without parameters, and ?. skips a behaviour without
        // one. Private methods declared only on a base class are not found, because reflection
        // does not return them for the derived type.
        behaviour.GetType().GetMethod(method, AnyInstance, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
    }

    // Runs one command line
    public void Do(string line)
    {
        // The line is split on single spaces, so "a  b" gives an empty middle word. A blank line
        // gives one empty word, which the first case ignores.
        string[] words = line.Trim().Split(' ');
        switch (words[0])
        {
            case "":
                break;
            case "quit":
                Quit = true;
                break;
            case "frames":
                // A missing count throws here; Program catches it and prints it, then reads the
                // next line.
                Frames(int.Parse(words[1]));
                break;
            case "show":
            case "hide":
                Find(words[1]).SetActive(words[0] == "show");
                break;
            case "send":
                Find(words[1]).SendMessage(words[2]);
                break;
            case "type":
                // The words after the object name are joined back with single spaces, so "type
                // LocalNameText Ann B" sets the text "Ann B".
                Find(words[1]).GetComponent<InputField>().text = string.Join(" ", words.Skip(2));
                break;
            case "key":
                // The key only takes effect in the next frame, for example "key Escape" then
                // "frames 1".
                nextKey = Enum.Parse<KeyCode>(words[1]);
                break;
            case "touch":
                // The invariant culture makes "1.5" parse the same on any locale. For example,
                // "touch Began 100 200" queues one Began touch at (100, 200) for the next frame.
                Vector2 position = new Vector2(float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                nextTouches = new[] { new Touch { phase = Enum.Parse<TouchPhase>(words[1]), position = position } };
                break;
            case "dialog":
                MNPopup.Answer(Enum.Parse<MNDialogResult>(words[1]));
                break;
            case "screen":
                Console.Write(ScreenText());
                break;
            default:
                // Any other word is a method name with at most one argument, for example
                // "BuyCoins1", which goes to IAP when Game has no public method of that name.
                Call(words[0], words.Length > 1 ? words[1] : null);
                break;
        }
    }

    GameObject Find(string name)
    {
        return Objects.TryGetValue(name, out GameObject o) ? o : throw new ArgumentException("no object " + name);
    }

    // Frames of 1/60 s: the ads asked for in the last frame load, Update of every active behaviour, then OnGUI,
    // then the scroll views' events
    public void Frames(int count)
    {
        // The loop stops early once Quit is set, even partway through the count.
        for (int i = 0; i < count && !Quit; i++)
        {
            RewardBasedVideoAd.Instance.LoadPending();
            Time.deltaTime = 1f / 60f;
            Time.time += Time.deltaTime;
            // The queued touch and key are visible for this frame only and are cleared before the
            // behaviours run.
            Input.touches = nextTouches;
            Input.keyDown = MNPopup.Showing == null ? nextKey : KeyCode.None;  // a native dialog takes the back key
            nextTouches = new Touch[0];
            nextKey = KeyCode.None;

            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                Invoke(behaviour, "Update");
            }

            // Cleared each frame, so ScreenText lists only the labels of the last frame's OnGUI.
            GUI.Labels.Clear();
            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                Invoke(behaviour, "OnGUI");
            }

            Scrolled("AvatorScrollView", "AvatorScrollParent", "UIAvatarChanged");
            Scrolled("AvatorColorScrollView", "AvatorColorScrollParent", "UIAvatarColorChanged");
            Scrolled("TrailColorScrollView", "TrailColorScrollParent", "UITrailColorChanged");
        }
        // Cleared after the run so that calls and screen output between frame runs see no stale
        // input.
        Input.touches = new Touch[0];
        Input.keyDown = KeyCode.None;
    }

    // As a scroll view: its event when it is shown and its content moved
    void Scrolled(string view, string content, string method)
    {
        Vector2 position = ((RectTransform)Objects[content].transform).anchoredPosition;
        // While the view is hidden its position is not recorded. When it is shown again, the event
        // fires only if the content moved since the last recorded position, or if it was never
        // recorded.
        if (!Objects[view].activeInHierarchy || (scrollPositions.TryGetValue(content, out Vector2 last) && last == position))
        {
            return;
        }
        scrollPositions[content] = position;
        Call(method);
    }

    // A public method of Game (or of IAP, for the store's buttons), called as a button's onClick does
    public void Call(string name, string argument = null)
    {
        MonoBehaviour target = Game;
        // Game is searched first, so a method name public on both Game and IAP always reaches
        // Game.
        MethodInfo method = typeof(Game).GetMethod(name, BindingFlags.Instance | BindingFlags.Public);
        if (method == null)
        {
            target = Iap;
            method = typeof(IAP).GetMethod(name, BindingFlags.Instance | BindingFlags.Public);
        }
        if (method == null)
        {
            throw new ArgumentException("no command or method " + name);
        }
        // Every parameter is built from the same argument string. Invoke wraps a thrown exception,
        // so Program prints its InnerException.
        method.Invoke(target, method.GetParameters().Select(p => Argument(p.ParameterType, argument)).ToArray());
    }

    object Argument(Type type, string argument)
    {
        if (type == typeof(int))
        {
            // With no argument, int.Parse(null) throws ArgumentNullException.
            return int.Parse(argument);
        }
        // For example, argument 2 selects child 3 of AvatorScrollParent, because child 0 is the
        // prefab. Its child 3 is Cost, and Cost's child 1 is IdText.
        if (type == typeof(Text))
        {
            // the id Text of that avatar item: the items follow their prefab in the scroll content
            return Objects["AvatorScrollParent"].transform.GetChild(int.Parse(argument) + 1).GetChild(3).GetChild(1).GetComponent<Text>();
        }
        // Any other parameter type receives Vector2.zero, whatever the argument.
        return Vector2.zero;
    }

    // What a person would see: the active screens and panels with their texts, the item in the middle of each
    // scroll view, the GUI labels, then the map: the camera's zoom and a line for each live player
    public string ScreenText()
    {
        StringBuilder text = new StringBuilder();
        Describe(Objects["Canvas"].transform, 0, text);
        foreach (string label in GUI.Labels)
        {
            text.AppendLine("GUI: " + label);
        }
        DescribeMap(text);
        return text.ToString();
    }

    void DescribeMap(StringBuilder text)
    {
        Camera camera = Camera.main;
        Vector3 center = camera.transform.position;
        text.AppendLine("Map: zoom " + camera.orthographicSize.ToString("0.0", CultureInfo.InvariantCulture));
        // Null slots and dead players are left out.
        foreach (Player player in ((Player[])typeof(Game).GetField("Players", AnyInstance).GetValue(Game)).Where(p => p != null && p.IsAlive))
        {
            // Direction is compared exactly with the four unit vectors, and any other value is
            // printed as "right".
            Vector2 d = player.Direction;
            text.Append("  ").Append(player.IsLocal ? Game.LocalNameObject.text : player.Name)
                .Append(" at ").Append(player.MapPosition.X).Append(',').Append(player.MapPosition.Y)
                .Append(" heading ").Append(d == Vector2.up ? "up" : d == Vector2.down ? "down" : d == Vector2.left ? "left" : "right")
                .Append(", tail ").Append(player.Steps).Append(", owns ").Append(player.BlocksCaptured)
                .Append(", avatar ").Append(player.FaceId).Append(", colours ").Append(player.FaceColorId).Append('/').Append(player.TrailColorId);
            // Bot is null for the local player, so it shows none of these states.
            if (player.Bot != null)
            {
                text.Append(player.Bot.IsAttacking ? ", attacking" : "").Append(player.Bot.IsStealing ? ", stealing" : "").Append(player.Bot.IsRunningAway ? ", running home" : "");
            }
            // the camera shows orthographicSize world units each way up and down, times the aspect left and right
            if (Math.Abs(player.WorldPosition.x - center.x) > camera.orthographicSize * camera.aspect || Math.Abs(player.WorldPosition.y - center.y) > camera.orthographicSize)
            {
                text.Append(", off screen");
            }
            text.AppendLine();
        }
    }

    /// <summary>
    /// Depth-first, two spaces of indent per level; an inactive child is skipped together with
    /// everything under it.
    /// </summary>
    void Describe(Transform parent, int depth, StringBuilder text)
    {
        bool scroll = parent.gameObject.name.EndsWith("ScrollParent");
        for (int i = 0; i < parent.childCount; i++)
        {
            RectTransform child = (RectTransform)parent.GetChild(i);
            // Inside a scroll content, an item is listed only if its x plus the content's x lies
            // within 10 of zero. With the content at -300, an item at 300 is listed and one at 150
            // is not.
            if (!child.gameObject.activeSelf || (scroll && Math.Abs(child.anchoredPosition.x + ((RectTransform)parent).anchoredPosition.x) > 10))
            {
                continue;
            }
            text.Append(' ', depth * 2).Append(child.gameObject.name);
            // Text is tried first, then InputField; a child with neither prints only its name.
            string shown = child.GetComponent<Text>()?.text ?? child.GetComponent<InputField>()?.text;
            if (shown != null)
            {
                text.Append(": ").Append(shown);
            }
            text.AppendLine();
            Describe(child, depth + 1, text);
        }
    }
}
