// Stand-in for the host game's classes (not the game itself): players, their parts and how the
// game colours them, and the handler that creates them as devices join.
using System.Collections.Generic;
using InControl;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Player state is kept as plain fields. Spawn builds a GameObject for each join, puts it on layer
/// 8 plus its slot, adds parts at fixed heights and colours them with the material for that slot.
/// It then registers the player with GameManager, and it stops once every colour is used.
/// </summary>
public enum InputType { Keyboard, Gamepad }

public class CharacterActions
{
    public InputDevice Device;
    public InputType InputType;
}

public class Controller : MonoBehaviour
{
    public int playerID;
    public bool isAI;
    public Controller damager;
    public CharacterActions PlayerActions;
}

public class CharacterInformation : MonoBehaviour
{
    public bool isDead;
    public Material myMaterial;
}

public class CharacterStats : MonoBehaviour
{
    public int wins;
    public int crownSteals;
}

// Flashes white when hit, then goes back to its start colour or material.
public class SetColorWhenDamaged : MonoBehaviour
{
    public Color startColor;
    public Material startMat;
    private float flashUntil = -1f;
    private static readonly Material white = new Material { name = "Flash", color = Color.white };

    public void Flash()
    {
        flashUntil = Time.time + 0.1f;
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null) sr.color = Color.white;
        MeshRenderer mr = GetComponent<MeshRenderer>();
        if (mr != null) mr.sharedMaterial = white;
    }

    private void Update()
    {
        if (flashUntil < 0f || Time.time < flashUntil) return;
        flashUntil = -1f;
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null) sr.color = startColor;
        MeshRenderer mr = GetComponent<MeshRenderer>();
        if (mr != null) mr.sharedMaterial = startMat;
    }
}

// Draws the body's lines in its start material.
public class SetLinePositions : MonoBehaviour
{
    private Material startMat;
    internal void Init(Material mat) { startMat = mat; }
    private void Update() { GetComponent<LineRenderer>().sharedMaterial = startMat; }
}

public class BlockAnimation : MonoBehaviour
{
    private Color startColor;
    internal void Init(Color colour) { startColor = colour; }
}

public class SetImageColor : MonoBehaviour { }

public class SetParticleColor : MonoBehaviour
{
    public bool setMaterialInstead;
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public List<Controller> players = new List<Controller>();
    public Material[] colors = Scenes.PlayerColours;

    private void Awake() { Instance = this; }

    // A device's join press; a null device is the keyboard.
    public void JoinPressed(InputDevice device) { CreatePlayer(device, device == null); }

    public void AddAI() { Spawn(null, false, true); }

    private void CreatePlayer(InputDevice device, bool useKeyboard) { Spawn(device, useKeyboard, false); }

    private void Spawn(InputDevice device, bool useKeyboard, bool ai)
    {
        int id = players.Count;
        if (id >= colors.Length) return;
        var go = new GameObject("Player " + (id + 1)) { layer = 8 + id };
        Controller c = go.AddComponent<Controller>();
        c.playerID = id;
        c.isAI = ai;
        if (!ai) c.PlayerActions = new CharacterActions { Device = useKeyboard ? null : device, InputType = useKeyboard ? InputType.Keyboard : InputType.Gamepad };
        go.AddComponent<CharacterInformation>();
        go.AddComponent<CharacterStats>();
        go.AddComponent<HealthHandler>();
        go.AddComponent<Rigidbody>();

        Part(go, "Body", 0f, typeof(LineRenderer), typeof(SetLinePositions));
        Part(go, "Head", 1.5f, typeof(SpriteRenderer), typeof(SetColorWhenDamaged), typeof(Head), typeof(BodyPart), typeof(Collider));
        Part(go, "Torso", 0.5f, typeof(SpriteRenderer), typeof(SetColorWhenDamaged), typeof(Torso), typeof(BodyPart), typeof(Collider));
        Part(go, "Eyes", 1.6f, typeof(SpriteRenderer)).tag = "DontChangeColor";
        Part(go, "Block", 0.8f, typeof(SpriteRenderer), typeof(BlockAnimation));
        Part(go, "Marker", 2.5f, typeof(Image), typeof(SetImageColor));
        Part(go, "Sparks", 0.5f, typeof(ParticleSystem), typeof(SetParticleColor));
        Part(go, "Trail", 0f, typeof(ParticleSystemRenderer), typeof(SetParticleColor)).GetComponent<SetParticleColor>().setMaterialInstead = true;
        GameObject gun = Part(Part(go, "Weapons", 1f, typeof(Weapons)), "Gun", 0f, typeof(SpriteRenderer), typeof(LineRenderer));
        gun.GetComponent<SpriteRenderer>().color = new Color(0.3f, 0.3f, 0.3f);
        gun.GetComponent<LineRenderer>().sharedMaterial = Scenes.GunMetal;

        Colour(c, colors[id]);
        players.Add(c);
        GameManager gm = GameManager.Instance;
        gm.playersAlive.Add(c);
        gm.Place(c, id);
        WinCounterUI counter = FindObjectOfType<WinCounterUI>();
        if (counter != null) counter.RefreshWinTexts();
    }

    private static GameObject Part(GameObject parent, string name, float height, params System.Type[] parts)
    {
        var go = new GameObject(name, parts);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = new Vector3(0f, height, 0f);
        return go;
    }

    // The game's own colouring of a new player: every part but the weapons and the eyes.
    private static void Colour(Controller c, Material mat)
    {
        c.GetComponent<CharacterInformation>().myMaterial = mat;
        foreach (Transform part in c.transform.children)
        {
            if (part.name == "Weapons" || part.tag == "DontChangeColor") continue;
            var line = part.GetComponent<LineRenderer>();
            if (line != null) { line.sharedMaterial = mat; part.GetComponent<SetLinePositions>().Init(mat); }
            var sr = part.GetComponent<SpriteRenderer>();
            if (sr != null) sr.color = mat.color;
            var flash = part.GetComponent<SetColorWhenDamaged>();
            if (flash != null) { flash.startColor = mat.color; flash.startMat = mat; }
            var block = part.GetComponent<BlockAnimation>();
            if (block != null) block.Init(mat.color);
            var img = part.GetComponent<Image>();
            if (img != null) img.color = mat.color;
            var ps = part.GetComponent<ParticleSystem>();
            if (ps != null) ps.startColor = mat.color;
            var psr = part.GetComponent<ParticleSystemRenderer>();
            if (psr != null) psr.sharedMaterial = mat;
        }
    }
}
