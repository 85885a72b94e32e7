// Stand-in for the host game's classes (not the game itself): the round flow, the crown, the win
// counter, time and pause, the options screen, and the scenes that hold them. Methods that the
// plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MatchmakingHandler : MonoBehaviour
{
    public static bool IsNetworkMatch;
}

public class MapInfo : MonoBehaviour
{
    public Transform[] spawnPoints;
}

public class GameManager : MonoBehaviour
{
    public const int MapCount = 3;
    public static GameManager Instance;
    public static bool stillInMenu = true;
    public static bool inFight;
    public TextMeshProUGUI winText;
    public AudioClip[] winClips;
    public List<Controller> playersAlive = new List<Controller>();
    public MapInfo currentMapInfo;
    private Crown crown;
    private float nextRoundAt = -1f;
    private int map;

    private void Awake()
    {
        Instance = this;
        stillInMenu = true;
        inFight = true;
    }

    private void Start()
    {
        crown = FindObjectOfType<Crown>();
        currentMapInfo = FindObjectOfType<MapInfo>();
    }

    // The lobby's match begins on the first map.
    public void StartMatch()
    {
        stillInMenu = false;
        map = 0;
        GetComponent<PauseManager>().CloseOptions();
        FindObjectOfType<WinCounterUI>().ToggleWinCounterVisibility(true);
        NextMap();
    }

    private void NextMap()
    {
        map = map % MapCount + 1;
        SceneManager.sceneLoaded += OnLevelFinishedLoading;
        SceneManager.LoadScene("Map" + map, LoadSceneMode.Additive);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Additive) return;
        MapInfo next = null;
        foreach (MapInfo m in FindObjectsOfType<MapInfo>()) if (m != currentMapInfo) next = m;
        if (next == null) return;
        if (currentMapInfo != null) Destroy(currentMapInfo.gameObject);
        currentMapInfo = next;
        ReviveAllPlayers();
    }

    private void Update()
    {
        if (nextRoundAt < 0f || Time.time < nextRoundAt) return;
        nextRoundAt = -1f;
        if (stillInMenu) ReviveAllPlayers();
        else NextMap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer(Controller playerToKill)
    {
        CharacterInformation info = playerToKill.GetComponent<CharacterInformation>();
        if (info.isDead) return;
        info.isDead = true;
        playersAlive.Remove(playerToKill);
        Controller killer = playerToKill.damager;
        if (crown.crownBarrer == playerToKill && killer != null && killer != playerToKill)
        {
            crown.SetNewKing(killer, false);
            if (!killer.isAI) killer.GetComponent<CharacterStats>().crownSteals++;
        }
        FindObjectOfType<WinCounterUI>().RefreshWinTexts();
        if (inFight && playersAlive.Count <= 1) AllButOnePlayersDied();
    }

    // The last one alive wins the round; three seconds later the next one begins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AllButOnePlayersDied()
    {
        inFight = false;
        Controller winner = playersAlive.Count > 0 ? playersAlive[0] : null;
        if (winner != null)
        {
            winner.GetComponent<CharacterStats>().wins++;
            crown.SetNewKing(winner, true);
            winText.text = "P" + (winner.playerID + 1) + " WINS";
            winText.color = winner.GetComponent<CharacterInformation>().myMaterial.color;
            winText.gameObject.SetActive(true);
        }
        FindObjectOfType<WinCounterUI>().RefreshWinTexts();
        nextRoundAt = Time.time + 3f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReviveAllPlayers()
    {
        List<Controller> players = ControllerHandler.Instance.players;
        playersAlive.Clear();
        for (int i = 0; i < players.Count; i++)
        {
            Controller p = players[i];
            p.GetComponent<CharacterInformation>().isDead = false;
            p.GetComponent<HealthHandler>().health = 100f;
            p.damager = null;
            playersAlive.Add(p);
            Place(p, i);
        }
        winText.gameObject.SetActive(false);
        inFight = true;
    }

    internal void Place(Controller p, int index)
    {
        if (currentMapInfo == null) return;
        Transform[] spots = currentMapInfo.spawnPoints;
        MovePlayer(p.GetComponent<Rigidbody>(), spots[index % spots.Length].localPosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MovePlayer(Rigidbody player, Vector3 targetPosition) { player.position = targetPosition; }

    public void RestartGame()
    {
        ControllerHandler ch = ControllerHandler.Instance;
        foreach (Controller p in ch.players) Destroy(p.gameObject);
        ch.players.Clear();
        playersAlive.Clear();
        stillInMenu = true;
        inFight = false;
        nextRoundAt = -1f;
        SceneManager.LoadScene("Lobby");
    }
}

public class Crown : MonoBehaviour
{
    public Controller crownBarrer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewKing(Controller character, bool win) { crownBarrer = character; }
}

// A round-win count in each corner, one per slot, and the crown icon.
public class WinCounterUI : MonoBehaviour
{
    private TextMeshProUGUI[] mPlayerWinTexts;
    private Color[] mPlayerColors;
    private bool visible;

    private void Awake()
    {
        mPlayerWinTexts = new TextMeshProUGUI[4];
        mPlayerColors = new Color[4];
        for (int i = 0; i < 4; i++)
        {
            mPlayerWinTexts[i] = transform.Find("P" + (i + 1)).GetComponent<TextMeshProUGUI>();
            mPlayerColors[i] = Scenes.PlayerColours[i].color;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshWinTexts()
    {
        List<Controller> players = ControllerHandler.Instance.players;
        for (int i = 0; i < mPlayerWinTexts.Length; i++)
        {
            bool here = i < players.Count;
            mPlayerWinTexts[i].gameObject.SetActive(visible && here);
            if (!here) continue;
            mPlayerWinTexts[i].text = players[i].GetComponent<CharacterStats>().wins.ToString();
            mPlayerWinTexts[i].color = mPlayerColors[i];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleWinCounterVisibility(bool isVisible)
    {
        visible = isVisible;
        transform.Find("Crown").gameObject.SetActive(isVisible);
        int count = ControllerHandler.Instance.players.Count;
        for (int i = 0; i < mPlayerWinTexts.Length; i++) mPlayerWinTexts[i].gameObject.SetActive(isVisible && i < count);
    }
}

// managerTime is the game's speed; pausing stops it.
public class TimeHandler : MonoBehaviour
{
    public static float managerTime = 1f;
    private void Update() { Time.timeScale = PauseManager.isPaused ? 0f : managerTime; }
}

public class PauseManager : MonoBehaviour
{
    public static bool isPaused;
    private GameObject options;

    // Built when first opened; opening again shows it and refreshes each row.
    public void OpenOptions()
    {
        if (options != null)
        {
            options.SetActive(true);
            foreach (OptionsButton b in options.GetComponentsInChildren<OptionsButton>()) b.Start();
            return;
        }
        options = new GameObject("Options", typeof(Canvas));
        Selectable music = Scenes.OptionsRow(options.transform, "Music", "MUSIC", 120f);
        Selectable wins = Scenes.OptionsRow(options.transform, "Show Wins", "SHOW WINS", 0f);
        Selectable shake = Scenes.OptionsRow(options.transform, "Screen Shake", "SCREEN SHAKE", -120f);
        wins.gameObject.AddComponent<SelectMe>();
        Scenes.Link(music, wins);
        Scenes.Link(wins, shake);
    }

    public void CloseOptions()
    {
        if (options != null) options.SetActive(false);
    }
}

public class SelectMe : MonoBehaviour { }

// A row's value, stepped left or right through values.
public class OptionsButton : MonoBehaviour
{
    public string[] values;
    public TextMeshProUGUI label;
    private int index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { label.text = values[index % values.Length]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveIndexLeft() { index = (index + values.Length - 1) % values.Length; label.text = values[index]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveIndexRight() { index = (index + 1) % values.Length; label.text = values[index]; }
}

// What the lobby and the maps hold, registered with the engine; art and sound are blank
// placeholders.
public static class Scenes
{
    public static readonly Material[] PlayerColours =
    {
        Mat("Yellow", new Color32(242, 194, 48, 255)), Mat("Blue", new Color32(79, 127, 208, 255)),
        Mat("Red", new Color32(217, 68, 58, 255)), Mat("Green", new Color32(35, 133, 58, 255)),
    };
    internal static readonly Material GunMetal = Mat("Gun", new Color(0.3f, 0.3f, 0.3f));
    private static readonly TMP_FontAsset font = new TMP_FontAsset { name = "Anton SDF", material = Mat("Anton SDF Material", Color.white) };
    private static readonly Sprite box = new Sprite { name = "box", border = new Vector4(8f, 8f, 8f, 8f) };
    private static readonly Sprite crown = new Sprite { name = "crown" };
    private static readonly AudioClip[] winClips = { new AudioClip { name = "win1" }, new AudioClip { name = "win2" } };

    private static Material Mat(string name, Color c) { return new Material { name = name, color = c }; }

    // Registers the lobby and the maps, then loads the lobby.
    public static void Boot()
    {
        SceneManager.Builders["Lobby"] = BuildLobby;
        SceneManager.Builders["Map1"] = () => Map("Map1", 8f, 0f, -8f, 0f, 3f, 3f, -3f, 3f);
        SceneManager.Builders["Map2"] = () => Map("Map2", -7f, 0f, 7f, 0f, -2f, 4f, 2f, 4f);
        SceneManager.Builders["Map3"] = () => Map("Map3", 5f, 2f, -5f, 2f, 10f, 0f, -10f, 0f);
        SceneManager.LoadScene("Lobby");
    }

    private static void BuildLobby()
    {
        var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.transform.position = new Vector3(-20f, 5f, 0f);
        new GameObject("Camera_Pause", typeof(Camera)).GetComponent<Camera>().cullingMask = 1 << LayerMask.NameToLayer("MENU");
        Map("Lobby Map", 6f, 0f, -6f, 0f, 2f, 3f, -2f, 3f);
        new GameObject("Crown", typeof(Crown));

        var canvas = new GameObject("Canvas", typeof(Canvas));
        var counter = new GameObject("WinCounter", typeof(RectTransform));
        counter.transform.SetParent(canvas.transform, false);
        Vector2[] corners = { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
        for (int i = 0; i < 4; i++)
        {
            TextMeshProUGUI t = Text(counter.transform, "P" + (i + 1), "0", 60f);
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = corners[i];
            t.rectTransform.anchoredPosition = new Vector2(corners[i].x > 0f ? -80f : 80f, corners[i].y > 0f ? -60f : 60f);
            t.gameObject.SetActive(false);
        }
        var icon = new GameObject("Crown", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(counter.transform, false);
        icon.GetComponent<Image>().sprite = crown;
        icon.GetComponent<Image>().color = new Color(1f, 0.85f, 0.2f);
        icon.SetActive(false);
        counter.AddComponent<WinCounterUI>();
        TextMeshProUGUI winText = Text(canvas.transform, "WinText", "", 120f);
        winText.gameObject.SetActive(false);

        var game = new GameObject("GameManager");
        GameManager gm = game.AddComponent<GameManager>();
        gm.winText = winText;
        gm.winClips = winClips;
        game.AddComponent<ControllerHandler>();
        game.AddComponent<TimeHandler>();
        game.AddComponent<PauseManager>();
    }

    // Spawn points as z, y pairs.
    private static void Map(string name, params float[] zy)
    {
        var map = new GameObject(name);
        var spots = new Transform[zy.Length / 2];
        for (int i = 0; i < spots.Length; i++)
        {
            spots[i] = new GameObject("Spawn " + (i + 1)).transform;
            spots[i].SetParent(map.transform, false);
            spots[i].localPosition = new Vector3(0f, zy[i * 2 + 1], zy[i * 2]);
        }
        map.AddComponent<MapInfo>().spawnPoints = spots;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.text = text;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        return t;
    }

    // A caption and a button with its label, the button stepping through ON and OFF.
    internal static Selectable OptionsRow(Transform panel, string name, string caption, float y)
    {
        var row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(panel, false);
        ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
        ((RectTransform)row.transform).sizeDelta = new Vector2(800f, 100f);
        Text(row.transform, "Caption", caption, 40f).rectTransform.anchoredPosition = new Vector2(-200f, 0f);
        var button = new GameObject("Button", typeof(RectTransform));
        button.transform.SetParent(row.transform, false);
        ((RectTransform)button.transform).anchoredPosition = new Vector2(200f, 0f);
        OptionsButton ob = button.AddComponent<OptionsButton>();
        ob.values = new[] { "ON", "OFF" };
        ob.label = Text(button.transform, "Label", "", 40f);
        return button.AddComponent<Selectable>();
    }

    internal static void Link(Selectable up, Selectable down)
    {
        Navigation n = up.navigation;
        n.mode = Navigation.Mode.Explicit;
        n.selectOnDown = down;
        up.navigation = n;
        n = down.navigation;
        n.mode = Navigation.Mode.Explicit;
        n.selectOnUp = up;
        down.navigation = n;
    }
}
