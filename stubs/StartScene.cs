// Stand-in for the content of Valheim's start scene: the objects that FejdStartup and ZenbeFen look up, built in code, with the
// log bench and cauldron prefabs registered at their asset paths.
using System;
using System.Linq;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StartScene
{
    public const string BenchPath = "Assets/GameElements/Pieces/piece_logbench01.prefab";
    public const string CauldronPath = "Assets/GameElements/Pieces/piece_cauldron.prefab";
    private static readonly string[] Emotes = {"wave", "challenge", "flex", "cheer", "thumbsup", "bow", "roar", "headbang", "point", "stop"};

    /// <summary>Builds the start scene with the characters of a saves folder; unless additive, the scene before it goes first.</summary>
    public static FejdStartup Build(string saves, bool additive = false)
    {
        if (!additive)
        {
            Engine.Unload();
        }

        SaveSystem.Root = saves;
        new GameObject("MenuFire");
        Box(new GameObject("Ground"), new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Light("Spotlight_trees", new Color(1f, 0.78f, 0.55f), 1.2f);
        Light("Spotlight_mountain", new Color(0.95f, 0.7f, 0.5f), 0.8f);
        GameObject camera = new("Main Camera");
        camera.AddComponent<Camera>();
        GameObject marker = new("CameraMarkerCharacter");
        marker.transform.SetPositionAndRotation(new Vector3(0f, 3f, 5f), Quaternion.LookRotation(new Vector3(0f, -2.2f, -5f)));
        GameObject previewPoint = new("CharacterPreviewPoint");
        previewPoint.transform.SetPositionAndRotation(new Vector3(1.6f, 0f, 2.4f), Quaternion.Euler(0f, 180f, 0f));

        GameObject prefabs = new("Prefabs");
        prefabs.SetActive(false);
        GameObject player = Child("Player", prefabs.transform);
        // The parameters are assigned straight to the animator here; in Unity, Animator.parameters
        // is read-only and lists the parameters of the assigned controller.
        player.AddComponent<Animator>().parameters = Emotes.Select(e => Parameter("emote_" + e, AnimatorControllerParameterType.Trigger))
            .Append(Parameter("equip_hip", AnimatorControllerParameterType.Trigger))
            .Append(Parameter("emote_sit", AnimatorControllerParameterType.Bool))
            .Append(Parameter("attach_chair", AnimatorControllerParameterType.Bool)).ToArray();
        player.AddComponent<Player>();
        player.AddComponent<Rigidbody>();
        Box(player, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));

        GameObject bench = Child("piece_logbench01", prefabs.transform);
        Box(bench, new Vector3(0f, 0.25f, 0f), new Vector3(1.8f, 0.5f, 0.5f));
        for (int i = 0; i < 2; i++)
        {
            GameObject seat = Child("sit" + i, bench.transform, new Vector3(i * 1.1f - 0.55f, 0f, 0f));
            seat.AddComponent<Chair>().m_attachPoint = Child("attach", seat.transform, new Vector3(0f, 0.5f, 0f)).transform;
        }

        GameObject cauldron = Child("piece_cauldron", prefabs.transform);
        Box(cauldron, new Vector3(0f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f));
        CraftingStation station = cauldron.AddComponent<CraftingStation>();
        station.m_areaMarker = Child("AreaMarker", cauldron.transform);
        station.m_haveFireObject = Child("HaveFire", cauldron.transform);
        station.m_haveFireObject.SetActive(false);
        Runtime.Assets[BenchPath] = bench;
        Runtime.Assets[CauldronPath] = cauldron;

        GameObject gui = new("GUI", typeof(RectTransform));
        // In Unity a screen-space root canvas is sized by the screen; here the fixed sizeDelta set
        // next is what RectTransform.rect reports for it.
        gui.AddComponent<Canvas>();
        ((RectTransform) gui.transform).sizeDelta = new Vector2(1920f, 1080f);
        RectTransform select = Ui("SelectCharacter", gui.transform);
        Text("Topic", select, "Select character");
        RectTransform bottom = Ui("BottomWindow", select);
        RectTransform create = Ui("NewCharacterPanel", gui.transform);
        create.gameObject.SetActive(false);

        FejdStartup fs = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        fs.m_mainCamera = camera;
        fs.m_cameraMarkerCharacter = marker.transform;
        fs.m_characterPreviewPoint = previewPoint.transform;
        fs.m_selectCharacterPanel = select.gameObject;
        fs.m_newCharacterPanel = create.gameObject;
        fs.m_playerPrefab = player;
        fs.m_changeEffectPrefab = Child("vfx_change", prefabs.transform);
        fs.m_csName = Text("Name", select, "");
        fs.m_csFileSource = Text("FileSource", select, "");
        fs.m_csLeftButton = Button("Left", select);
        fs.m_csRightButton = Button("Right", select);
        fs.m_csStartButton = Button("Start", bottom, fs.OnCharacterStart);
        fs.m_csNewBigButton = Button("NewBig", bottom, fs.OnNewCharacter);
        fs.m_csNewButton = Button("New", bottom, fs.OnNewCharacter);
        fs.m_csRemoveButton = Button("Remove", bottom);
        Button("ManageSaves", bottom);
        Button("Back", bottom);
        return fs;
    }

    private static GameObject Child(string name, Transform parent, Vector3 at = default)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static void Light(string name, Color color, float intensity)
    {
        Light light = new GameObject(name).AddComponent<Light>();
        light.color = color;
        light.intensity = intensity;
    }

    private static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type) => new() {name = name, type = type};

    private static RectTransform Ui(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform) go.transform;
    }

    private static TMP_Text Text(string name, Transform parent, string text)
    {
        TMP_Text label = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button Button(string name, Transform parent, Action onClick = null)
    {
        RectTransform rt = Ui(name, parent);
        rt.gameObject.AddComponent<Image>();
        Button button = rt.gameObject.AddComponent<Button>();
        Text("Text", rt, name).gameObject.AddComponent<ButtonTextColor>();
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }

        return button;
    }
}
