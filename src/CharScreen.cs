using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZenbeFen;

/// <summary>
/// The Characters screen, built at runtime on top of the game's own start screen. A panel lists every character by last played,
/// with source and date, and takes over the vanilla Start, New, Remove, Saves and Back buttons. The most recently played characters
/// stand or sit on two benches around the menu fire; hovering one plays an emote or a weapon draw, clicking selects it and a double
/// click starts it. Selection still goes through the vanilla screen.
/// </summary>
internal sealed class CharScreen : MonoBehaviour
{
    /// <summary>
    /// The one live screen. For hands it back while the start screen is the same FejdStartup, and
    /// replaces it when a new one appears.
    /// </summary>
    internal static CharScreen Instance;

    /// <summary>
    /// Must not exceed Seats.Length, because BuildLineup reads Seats[i] for every picked character
    /// and a pick holds at most LineupSize.
    /// </summary>
    private const int LineupSize = 5;
    private const float CameraBack = 1.2f;
    private const float CameraLeft = 0.5f;
    /// <summary>
    /// How far a sitter steps forward off the seat, along the seat's flat facing, before playing a
    /// reaction.
    /// </summary>
    private const float StandOut = 0.65f;

    private FejdStartup _fs;
    private Transform _fire;
    private Camera _cam;
    private Vector3 _camHome;
    private bool _camPulled;
    private RectTransform _panel;
    private RectTransform _content;
    private TMP_FontAsset _font;
    private string _listKey;
    private string _lineupKey;
    private List<PlayerProfile> _source;
    private PlayerProfile _scrolledTo;
    private readonly List<Row> _rows = new();
    private readonly List<Slot> _slots = new();
    private readonly List<GameObject> _benches = new();
    private string[] _emotes;
    private Slot _hovered;
    /// <summary>
    /// Seconds a drawn weapon stays out before it is put away.
    /// </summary>
    private const float DrawHold = 3f;
    private const string BenchPath = "Assets/GameElements/Pieces/piece_logbench01.prefab";
    /// <summary>
    /// Seconds allowed between two clicks on the same character for them to count as a double
    /// click, measured in unscaled time.
    /// </summary>
    private const float DoubleClick = 0.4f;
    private PlayerProfile _lastClick;
    private float _lastClickTime;
    /// <summary>
    /// A hovered row's body slides SlidePx to the right over SlideTime seconds, so 2 / 0.15 is
    /// about 13.3 px per second.
    /// </summary>
    private const float SlidePx = 2f;
    private const float SlideTime = 0.15f;
    private Color _accent;
    private const string CauldronPath = "Assets/GameElements/Pieces/piece_cauldron.prefab";
    private GameObject _cauldron;
    private GameObject _logo;
    private bool _rowHover;
    private RectTransform _view;
    private TMP_Text _empty;
    private float _canvasH;

    internal static readonly AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> Profiles = AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");
    internal static readonly AccessTools.FieldRef<FejdStartup, int> Index = AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");
    internal static readonly AccessTools.FieldRef<FejdStartup, GameObject> Preview = AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");
    private static readonly AccessTools.FieldRef<Character, Animator> Anim = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly MethodInfo UpdateList = AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList");
    private static readonly int SitHash = Animator.StringToHash("emote_sit");
    private static readonly int EmoteTag = Animator.StringToHash("emote");
    private static readonly string[] Wanted = {"wave", "challenge", "flex", "cheer", "thumbsup", "bow", "roar", "headbang"};
    /// <summary>
    /// Read with the same index as Angles, so both arrays must keep the same length.
    /// </summary>
    private static readonly float[] Radii = {2.3f};

    // A slot without a seat stands Radii[i] from the fire, on the line toward the camera turned by Angles[i].
    private static readonly float[] Angles = {-60f};

    // Each bench: its angle around the fire from the camera line, its distance from the fire and its own extra turn.
    // Seats gives each lineup slot its bench and seat; the first slot stands.
    private static readonly (float Yaw, float Line, float Side)[] Logs = {(140f, 2.5f, 20f), (-120f, 2.5f, -20f)};
    /// <summary>
    /// Indexed by lineup slot. Seat 0 is the seat nearest the camera because Bench returns its
    /// seats sorted that way, and -1 means no bench.
    /// </summary>
    private static readonly (int Log, int Seat)[] Seats = {(-1, -1), (0, 0), (1, 0), (0, 1), (1, 1)};

    // Humanoid's hand item internals, reached by reflection.
    private static readonly MethodInfo ShowHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly int EquipHip = Animator.StringToHash("equip_hip");

    /// <summary>
    /// One character of the in-world lineup. Owned is set only for models this screen spawned, and
    /// only those are destroyed here; the vanilla preview is borrowed. Phase is 0 at rest, 1 once
    /// an emote is triggered, 2 while it plays and 3 while a weapon is drawn.
    /// </summary>
    private sealed class Slot
    {
        public PlayerProfile P;
        public Player Player;
        public Animator Anim;
        public Vector3 Pos;
        public bool Sit;
        public bool Owned;
        public Transform Seat;
        public string SeatAnim;
        /// <summary>
        /// Where a sitter is moved when he stands up for a reaction. It is set only for slots with
        /// a seat.
        /// </summary>
        public Vector3 Stand;
        public int Phase;
        /// <summary>
        /// The layer 0 state at the moment the emote was triggered. Leaving it for an emote-tagged
        /// state marks the emote as playing.
        /// </summary>
        public int StartHash;
        public int EmoteHash;
        public float Started;
    }

    /// <summary>
    /// Bar is the selection mark. Refresh shows it on the selected row, and the d-pad reads it to
    /// find the current position.
    /// </summary>
    private sealed class Row
    {
        public PlayerProfile P;
        public Image Bg;
        public GameObject Bar;
    }

    /// <summary>A row's pointer handler: it reports the pointer entering and leaving, and slides the row's body toward Slide.</summary>
    private sealed class RowEvents : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public RectTransform Body;
        public Action Enter;
        public Action Exit;
        public float Slide;

        public void OnPointerEnter(PointerEventData eventData) => Enter?.Invoke();

        public void OnPointerExit(PointerEventData eventData) => Exit?.Invoke();

        /// <summary>
        /// Runs every frame and eases toward Slide, so a quick exit after an enter turns back from
        /// wherever the body is.
        /// </summary>
        private void Update()
        {
            Vector2 at = Body.anchoredPosition;
            at.x = Mathf.MoveTowards(at.x, Slide, SlidePx / SlideTime * Time.deltaTime);
            Body.anchoredPosition = at;
        }
    }

    internal static CharScreen For(FejdStartup fs)
    {
        if (Instance != null && Instance._fs == fs)
        {
            return Instance;
        }

        GameObject fire = GameObject.Find("MenuFire");
        Camera cam = fs.m_mainCamera != null ? fs.m_mainCamera.GetComponent<Camera>() : null;
        Canvas rootCanvas = fs.m_selectCharacterPanel.GetComponentInParent<Canvas>()?.rootCanvas;
        // Everything is checked before the old instance goes, so a bad scene leaves the current
        // screen in place.
        if (fire == null || cam == null || rootCanvas == null)
        {
            Core.Log.LogWarning($"start scene not as expected (fire {fire != null}, camera {cam != null}, canvas {rootCanvas != null}) - vanilla character select left alone");
            return null;
        }

        if (Instance != null)
        {
            // Destroy takes effect only at the end of the frame, so the old OnDestroy runs after
            // Instance already points at the new screen. The Instance == this test there keeps it
            // from clearing the new one.
            Destroy(Instance.gameObject);
        }

        GameObject go = new("ZenbeFen");
        Instance = go.AddComponent<CharScreen>();
        Instance._fs = fs;
        Instance._fire = fire.transform;
        Instance._cam = cam;
        // Taken before any pull, so this is the vanilla camera spot that PullCamera offsets from
        // and OnDestroy restores.
        Instance._camHome = fs.m_cameraMarkerCharacter.position;
        Instance._font = fs.m_csName.font;
        try
        {
            Instance.BuildPanel(rootCanvas.transform);
            Instance.Scenery();
        }
        catch
        {
            // OnDestroy removes whatever part of the panel and scenery was already built. Instance
            // is cleared here as well, since Destroy only takes effect at the end of the frame.
            Destroy(go);
            Instance = null;
            throw;
        }

        return Instance;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        if (_panel != null)
        {
            Destroy(_panel.gameObject);
        }

        if (_logo != null)
        {
            Destroy(_logo);
        }

        if (_cauldron != null)
        {
            Destroy(_cauldron);
        }

        // Puts the camera marker back in case the screen goes away while it is pulled.
        if (_fs != null && _fs.m_cameraMarkerCharacter != null)
        {
            _fs.m_cameraMarkerCharacter.position = _camHome;
        }

        foreach (GameObject bench in _benches)
        {
            if (bench != null)
            {
                Destroy(bench);
            }
        }

        // Only owned models are destroyed here. A slot holding the vanilla preview leaves that
        // model to the vanilla screen.
        foreach (Slot slot in _slots)
        {
            if (slot.Owned && slot.Player != null)
            {
                Destroy(slot.Player.gameObject);
            }
        }
    }

    internal void Refresh()
    {
        // A missing list counts as no characters.
        List<PlayerProfile> profiles = Profiles(_fs) ?? new List<PlayerProfile>();
        int selected = Index(_fs);
        // An index out of range means no selection: p is null, no row is marked and the lineup is
        // just the most recent characters.
        PlayerProfile p = selected >= 0 && selected < profiles.Count ? profiles[selected] : null;
        _fs.m_csLeftButton.gameObject.SetActive(false);
        _fs.m_csRightButton.gameObject.SetActive(false);
        _fs.m_csName.gameObject.SetActive(false);
        _fs.m_csFileSource.gameObject.SetActive(false);
        _fs.m_selectCharacterPanel.transform.Find("Topic")?.gameObject.SetActive(false);

        List<PlayerProfile> recent = profiles.OrderByDescending(LastPlayed).ToList();
        // A new list object forgets both keys, so rows and lineup are rebuilt even when the file
        // names match.
        if (!ReferenceEquals(profiles, _source))
        {
            _source = profiles;
            _listKey = _lineupKey = null;
        }

        // Rows are rebuilt only when the set or order of file names changes, for example "a|b|c"
        // to "b|a|c" after b is played. A change of selection alone only recolours them.
        string listKey = string.Join("|", recent.Select(p => p.GetFilename()));
        if (listKey != _listKey)
        {
            _listKey = listKey;
            BuildRows(recent);
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            bool on = _rows[i].P == p;
            _rows[i].Bg.color = on ? RowSelected : RowNormal;
            _rows[i].Bar.SetActive(on);
            // Scrolls once per new selection, so scrolling away by hand is not undone on the next
            // refresh.
            if (on && p != _scrolledTo)
            {
                _scrolledTo = p;
                ScrollTo(i);
            }
        }

        _empty.gameObject.SetActive(profiles.Count == 0);

        // The most recently played, with the chosen one swapped in for the least recent when he is not among them.
        List<PlayerProfile> pick = recent.Take(LineupSize).ToList();
        // Example: with seven characters A to G by last played and F selected, the pick is A, B,
        // C, D, F. With three characters and none selected, it is all three.
        if (p != null && !pick.Contains(p))
        {
            if (pick.Count == LineupSize)
            {
                pick[LineupSize - 1] = p;
            }
            else
            {
                pick.Add(p);
            }
        }

        string lineupKey = string.Join("|", pick.Select(p => p.GetFilename()));
        if (lineupKey != _lineupKey)
        {
            _lineupKey = lineupKey;
            BuildLineup(pick);
        }

        GameObject preview = Preview(_fs);
        foreach (Slot slot in _slots)
        {
            // Only when the preview exists. Otherwise the selected slot keeps, or gets, a model of
            // its own below.
            if (slot.P == p && preview != null)
            {
                // The vanilla preview takes the selected character's place in the lineup.
                if (slot.Player == null || slot.Player.gameObject != preview)
                {
                    // The slot's own model would otherwise stand in the same place as the preview.
                    if (slot.Owned && slot.Player != null)
                    {
                        Destroy(slot.Player.gameObject);
                    }

                    Pose(slot, out Vector3 at, out Quaternion facing);
                    preview.transform.SetPositionAndRotation(at, facing);

                    // Move the rigidbody too, so the body does not stay where it started.
                    if (preview.TryGetComponent(out Rigidbody rb))
                    {
                        rb.position = at;
                        rb.rotation = facing;
                    }

                    // owned is false, so neither a rebuild nor OnDestroy destroys the preview.
                    Use(slot, preview.GetComponent<Player>(), false);
                }

                continue;
            }

            // A slot that held the preview before, and is no longer the selected one, gets a
            // spawned model again.
            if (!slot.Owned)
            {
                Pose(slot, out Vector3 at, out Quaternion facing);
                Use(slot, Spawn(slot.P, at, facing), true);
            }
        }

        foreach (Slot slot in _slots)
        {
            // Sit mirrors having a seat. Animate drives seated and seatless slots with different
            // animator flags.
            slot.Sit = slot.Seat != null;
        }
    }

    /// <summary>Shows or hides the character's held items, and plays the draw trigger when the animator has it.</summary>
    private static void Draw(Slot s, bool draw)
    {
        if (draw)
        {
            // Reflected. When the method is not found nothing is shown, but the trigger below
            // still plays.
            ShowHands?.Invoke(s.Player, new object[] {false, false});
        }
        else
        {
            s.Player.HideHandItems();
        }

        // Unity logs a warning when a trigger is set that the controller does not have, so the
        // parameter is looked for first.
        if (s.Anim.parameters.Any(p => p.nameHash == EquipHip))
        {
            s.Anim.SetTrigger(EquipHip);
        }
    }

    /// <summary>Pulls the camera marker back and to the side while the lineup shows, and puts it back home otherwise.</summary>
    private void PullCamera(bool pulled)
    {
        _camPulled = pulled;
        Transform marker = _fs.m_cameraMarkerCharacter;
        Vector3 facing = marker.forward;
        // Flattened so the pull stays horizontal. A marker looking straight down gives a zero
        // vector and no pull.
        facing.y = 0f;
        facing.Normalize();
        // In Unity's left-handed axes Cross(up, forward) points to the marker's right. Subtracting
        // it below moves the camera 0.5 to its left, while CameraBack takes it 1.2 back.
        Vector3 left = Vector3.Cross(Vector3.up, facing);
        marker.position = pulled ? _camHome - facing * CameraBack - left * CameraLeft : _camHome;
    }

    /// <summary>Where a lineup slot stands: its seat on a bench when it has one, otherwise its spot facing the fire.</summary>
    private void Pose(Slot s, out Vector3 at, out Quaternion rot)
    {
        if (s.Seat != null)
        {
            at = s.Seat.position;
            rot = s.Seat.rotation;
            return;
        }

        at = s.Pos;
        // For a spot exactly above the fire the direction is zero. Unity then logs a warning and
        // returns the identity rotation.
        rot = Facing(s.Pos, _fire.position);
    }

    /// <summary>Places a log bench centred on a point, its seats facing the fire turned by yaw, and returns its seats nearest the
    /// camera first. Null when the bench cannot be loaded or has no seats.</summary>
    private Chair[] Bench(Vector3 centre, float yaw)
    {
        GameObject prefab = LoadPrefab(BenchPath);
        if (prefab == null)
        {
            return null;
        }

        // Instantiated without network initialisation.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            go = Object.Instantiate(prefab, centre, Quaternion.identity);
        }
        finally
        {
            // Reset in finally so a failed instantiation cannot leave network initialisation off
            // for everything spawned later.
            ZNetView.m_forceDisableInit = false;
        }

        // Recorded before the seat check, so even a seatless bench is hidden with the lineup and
        // destroyed on rebuild.
        _benches.Add(go);
        Chair[] seats = go.GetComponentsInChildren<Chair>().Where(c => c.m_attachPoint != null).ToArray();
        if (seats.Length == 0)
        {
            Core.Log.LogWarning("log bench has no seat - sitters on the ground");
            return null;
        }

        // Turn the bench so its first seat faces the fire, then centre the seats on the given point.
        Quaternion lateral = Quaternion.Euler(0f, yaw, 0f) * Facing(centre, _fire.position);
        // Inverse(bench) * seat is the seat's rotation relative to the bench. Multiplying the
        // target by its inverse makes the seat's world rotation equal lateral. The bench was
        // instantiated with the identity rotation, so this reads the seat's own rotation at that
        // moment.
        go.transform.rotation = lateral * Quaternion.Inverse(Quaternion.Inverse(go.transform.rotation) * seats[0].m_attachPoint.rotation);

        // The mean of all seat points. Only x and z are moved, so the bench keeps the ground
        // height it was placed at.
        Vector3 sat = seats.Aggregate(Vector3.zero, (v, c) => v + c.m_attachPoint.position) / seats.Length;
        Vector3 offset = centre - sat;
        offset.y = 0f;
        go.transform.position += offset;

        Vector3 eye = _fs.m_cameraMarkerCharacter.position;
        // Sorted by distance to the camera marker as it stands at this moment.
        return seats.OrderBy(c => Vector3.Distance(c.m_attachPoint.position, eye)).ToArray();
    }

    /// <summary>Loads a game prefab by its asset path through the soft reference system, or null when the path is unknown.</summary>
    private static GameObject LoadPrefab(string path)
    {
        // A path absent from the manifest gives null and a warning instead of an exception.
        if (!SoftReferenceableAssets.Runtime.GetAllAssetPathsInBundleMappedToAssetID().TryGetValue(path, out SoftReferenceableAssets.AssetID asset))
        {
            Core.Log.LogWarning($"not loadable (SoftRef extended manifest not read): {path}");
            return null;
        }

        SoftReferenceableAssets.SoftReference<GameObject> loaded = new(asset);
        loaded.Load();
        return loaded.Asset;
    }

    private static Quaternion Facing(Vector3 from, Vector3 to)
    {
        Vector3 dir = to - from;
        dir.y = 0f;
        return Quaternion.LookRotation(dir);
    }

    private static void Use(Slot s, Player p, bool owned)
    {
        if (p != null)
        {
            p.HideHandItems();
        }

        s.Player = p;
        s.Anim = p != null ? Anim(p) : null;
        s.Owned = owned;
        s.Phase = 0;
    }

    private static DateTime LastPlayed(PlayerProfile p)
    {
        // Unknown or deleted saves get DateTime.MinValue, so they sort last and Played shows no
        // date for them.
        return SaveSystem.TryGetSaveByName(p.GetFilename(), SaveDataType.Character, out SaveWithBackups save) && !save.IsDeleted
            ? save.PrimaryFile.LastModified
            : DateTime.MinValue;
    }

    private void Click(PlayerProfile p)
    {
        // Needs the very same profile object clicked twice within 0.4 s. Unscaled time keeps this
        // working when the time scale is zero.
        bool startIt = ReferenceEquals(p, _lastClick) && Time.unscaledTime - _lastClickTime < DoubleClick;
        // After a start the remembered click is cleared, so a third quick click counts as a first
        // click again.
        _lastClick = startIt ? null : p;
        _lastClickTime = Time.unscaledTime;
        Select(p);
        // Select does nothing when the profile is not in the list, so a start also needs some
        // selection to exist.
        if (startIt && Index(_fs) >= 0)
        {
            _fs.OnCharacterStart();
        }
    }

    /// <summary>Makes a character the vanilla screen's selection and lets it update its list.</summary>
    private void Select(PlayerProfile p)
    {
        int index = Profiles(_fs).IndexOf(p);
        // Also returns when the profile is already selected, so the vanilla list is not updated
        // again for the same character.
        if (index < 0 || index == Index(_fs))
        {
            return;
        }

        Index(_fs) = index;
        UpdateList.Invoke(_fs, null);
    }

    /// <summary>Rebuilds the in-world lineup: benches around the fire, each character in a seat or, without one, on its spot
    /// near the fire. The hover emotes are looked up on the first animator.</summary>
    private void BuildLineup(List<PlayerProfile> pick)
    {
        foreach (Slot slot in _slots)
        {
            if (slot.Owned && slot.Player != null)
            {
                Destroy(slot.Player.gameObject);
            }
        }

        _slots.Clear();

        foreach (GameObject bench in _benches)
        {
            if (bench != null)
            {
                // Out of the ground rays now: it goes only at the end of the frame.
                bench.SetActive(false);
                Destroy(bench);
            }
        }

        _benches.Clear();
        _hovered = null;

        Vector3 centre = _fire.position;
        // Measured from the unpulled camera spot, so the layout is the same whether or not the
        // camera is pulled.
        Vector3 toCamera = _camHome - centre;
        toCamera.y = 0f;
        toCamera.Normalize();

        List<Chair[]> logs = new();
        foreach ((float yaw, float line, float side) in Logs)
        {
            // Example: the first bench sits 2.5 from the fire, turned 140° from the line toward
            // the camera, which puts it behind the fire on one side. The second sits at -120° on
            // the other side.
            Vector3 at = centre + Quaternion.Euler(0f, yaw, 0f) * toCamera * line;
            at.y = Ground(at);
            // A lone character gets no benches and stands on his spot.
            logs.Add(pick.Count > 1 ? Bench(at, side) : null);
        }

        for (int i = 0; i < pick.Count; i++)
        {
            Slot s = new() {P = pick[i]};
            (int log, int seat) = Seats[i];
            // No bench, a bench that failed to load, or a bench with too few seats all fall back
            // to the standing spot.
            Chair c = log >= 0 && logs[log] != null && seat < logs[log].Length ? logs[log][seat] : null;
            if (c != null)
            {
                s.Seat = c.m_attachPoint;
                s.SeatAnim = c.m_attachAnimation;

                // Where a sitter stands up to play an emote: a step forward from the seat.
                s.Pos = c.m_attachPoint.position;
                Vector3 outward = c.m_attachPoint.forward;
                outward.y = 0f;
                Vector3 stand = s.Pos + outward.normalized * StandOut;
                stand.y = Ground(stand);
                s.Stand = stand;
            }
            else
            {
                // Past the end of Angles the last entry is reused. With one entry, every seatless
                // slot is placed at -60° and 2.3 from the fire.
                int arc = Mathf.Min(i, Angles.Length - 1);
                Vector3 at = centre + Quaternion.Euler(0f, Angles[arc], 0f) * toCamera * Radii[arc];
                at.y = Ground(at);
                s.Pos = at;
            }

            Pose(s, out Vector3 pos, out Quaternion rot);
            Use(s, Spawn(pick[i], pos, rot), true);
            _slots.Add(s);
        }

        // Looked up once, on the first animator, kept across rebuilds and used for every slot.
        if (_emotes == null && _slots.Count > 0 && _slots[0].Anim != null)
        {
            HashSet<string> have = new(_slots[0].Anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
            // Example: an animator with the triggers emote_wave and emote_bow gives {"wave",
            // "bow"}.
            _emotes = Wanted.Where(e => have.Contains("emote_" + e)).ToArray();
            if (_emotes.Length == 0)
            {
                Core.Log.LogWarning("none of the hover emotes exist on the player animator - hover does nothing");
            }
        }
    }

    /// <summary>The highest ground under a point, ignoring players, benches, seats and the cauldron.</summary>
    private float Ground(Vector3 pos)
    {
        // Take the highest hit under the point rather than the first one.
        Vector3 origin = pos + Vector3.up * 3f;
        // The ray starts 3 above the point and reaches 3 below it, so ground further than 3 from
        // the point's height is not found.
        float down = 6f;
        float height = float.NegativeInfinity;
        foreach (RaycastHit h in Physics.RaycastAll(origin, Vector3.down, down))
        {
            // Skipped so that models, benches and seats already placed in a rebuild are not taken
            // for ground.
            if (h.collider.GetComponentInParent<Player>() != null || h.collider.GetComponentInParent<Chair>() != null
                || _benches.Any(b => b != null && h.collider.transform.IsChildOf(b.transform)))
            {
                continue;
            }

            if (_cauldron != null && h.collider.transform.IsChildOf(_cauldron.transform))
            {
                continue;
            }

            if (h.point.y > height)
            {
                height = h.point.y;
            }
        }

        // Nothing underneath: use the height of the fire.
        return height > float.NegativeInfinity ? height : _fire.position.y;
    }

    /// <summary>A character model built from the game's player prefab without network initialisation, with its profile loaded onto it.</summary>
    private Player Spawn(PlayerProfile p, Vector3 pos, Quaternion rot)
    {
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            go = Object.Instantiate(_fs.m_playerPrefab, pos, rot);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        // No physics on a display model.
        Destroy(go.GetComponent<Rigidbody>());
        foreach (Animator anim in go.GetComponentsInChildren<Animator>())
        {
            anim.updateMode = AnimatorUpdateMode.Normal;
        }

        Player player = go.GetComponent<Player>();
        try
        {
            // A profile that fails to load is logged and still shown, with whatever the prefab
            // has.
            p.LoadPlayerData(player);
        }
        catch (Exception e)
        {
            Core.Log.LogWarning($"could not load {p.GetFilename()} for the fire: {e.Message}");
        }

        return player;
    }

    /// <summary>Plays a hover reaction: a sitter stands up first, then either draws his hidden weapon (half the time, when he has one)
    /// or plays a random emote.</summary>
    private void Play(Slot s)
    {
        // A reaction starts only from rest. Weapon draws also need the emote list to be non-empty.
        if (s == null || s.Anim == null || s.Phase != 0 || _emotes == null || _emotes.Length == 0)
        {
            return;
        }

        // Both sit flags are turned off for the reaction. Animate turns the right one back on when
        // Phase returns to 0.
        s.Anim.SetBool(SitHash, false);
        if (s.Seat != null)
        {
            s.Anim.SetBool(s.SeatAnim, false);
            // Moved off the seat to the standing point. Animate puts him back on the seat when he
            // sits again.
            s.Player.transform.position = s.Stand;
        }

        // One chance in two, and only when a hand item is hidden.
        if ((HiddenRight(s.Player) != null || HiddenLeft(s.Player) != null) && UnityEngine.Random.value < 0.5f)
        {
            Draw(s, true);
            s.Started = Time.time;
            s.Phase = 3;
            return;
        }

        string word = _emotes[UnityEngine.Random.Range(0, _emotes.Length)];

        // Stop any running emote so the new one can start.
        s.Anim.SetTrigger("emote_stop");
        s.Anim.ResetTrigger("emote_stop");
        s.Anim.SetTrigger("emote_" + word);
        // Read right after the trigger, so this is the state the emote has to leave. Animate moves
        // to phase 2 once an emote-tagged state differs from it.
        s.StartHash = s.Anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
        s.Started = Time.time;
        s.Phase = 1;
    }

    private void Update()
    {
        // The lineup shows at all times except while a new character is being created.
        bool showing = !_fs.m_newCharacterPanel.activeInHierarchy;
        if (showing != _camPulled)
        {
            PullCamera(showing);
        }

        foreach (Slot slot in _slots)
        {
            if (slot.Player != null && slot.Player.gameObject.activeSelf != showing)
            {
                slot.Player.gameObject.SetActive(showing);
            }
        }

        foreach (GameObject bench in _benches)
        {
            if (bench != null && bench.activeSelf != showing)
            {
                bench.SetActive(showing);
            }
        }

        // The panel follows the vanilla select panel.
        bool manage = _fs.m_selectCharacterPanel.activeInHierarchy;
        if (_panel.gameObject.activeSelf != manage)
        {
            _panel.gameObject.SetActive(manage);
        }

        if (_logo != null && _logo.activeSelf != manage)
        {
            _logo.SetActive(manage);
        }

        // Called only on a change, so the remembered colours are never cooled twice.
        if (manage != _cooled)
        {
            Cool(manage);
        }

        if (manage)
        {
            FitPanel();
        }

        if (!showing)
        {
            return;
        }

        foreach (Slot s in _slots)
        {
            Animate(s);
        }

        if (!manage)
        {
            return;
        }

        // Up is -1 and down is +1, and the clamp holds at both ends. With no row marked, FindIndex
        // gives -1 and either direction lands on the first row.
        int step = ZInput.GetButtonDown("JoyDPadUp") ? -1 : ZInput.GetButtonDown("JoyDPadDown") ? 1 : 0;
        if (step != 0 && _rows.Count > 0)
        {
            int at = _rows.FindIndex(r => r.Bar.activeSelf);
            Select(_rows[Mathf.Clamp(at + step, 0, _rows.Count - 1)].P);
        }

        Slot over = null;
        // World hover is ignored while the pointer is over any UI.
        if (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject())
        {
            Ray ray = _cam.ScreenPointToRay(ZInput.pointerPosition);
            float nearest = float.PositiveInfinity;
            // Of the hits within 30 units, the nearest lineup model wins. Other colliders, and
            // players not in the lineup, are passed over.
            foreach (RaycastHit h in Physics.RaycastAll(ray, 30f))
            {
                Player hit = h.collider.GetComponentInParent<Player>();
                Slot owner = hit == null ? null : _slots.FirstOrDefault(x => x.Player == hit);
                if (owner != null && h.distance < nearest)
                {
                    nearest = h.distance;
                    over = owner;
                }
            }
        }

        if (over != null && ZInput.GetMouseButtonDown(0))
        {
            Click(over.P);
        }

        // Plays only when the pointer moves onto a different model, not on every frame it stays
        // there.
        if (over != null && !ReferenceEquals(over, _hovered))
        {
            Play(over);
        }

        // While the pointer is on a list row, the row decides what is hovered.
        if (over != null || !_rowHover)
        {
            _hovered = over;
        }
    }

    /// <summary>Follows an emote through its phases - triggered, playing, done - and puts a drawn weapon away after a while;
    /// sitters sit again when idle, and a character faces the camera while reacting and the fire otherwise.</summary>
    private void Animate(Slot s)
    {
        if (s.Anim == null || !s.Anim.isInitialized)
        {
            return;
        }

        AnimatorStateInfo state = s.Anim.GetCurrentAnimatorStateInfo(0);
        // Phase 1 becomes 2 once the animator has left the state it was in at the trigger for one
        // tagged emote.
        if (s.Phase == 1 && state.fullPathHash != s.StartHash && state.tagHash == EmoteTag)
        {
            s.Phase = 2;
            s.EmoteHash = state.fullPathHash;
        }
        else if (s.Phase == 3)
        {
            // Handled in its own branch so the 6 s limit below never cuts a draw short. After
            // DrawHold the items are hidden again.
            if (Time.time - s.Started > DrawHold)
            {
                Draw(s, false);
                s.Phase = 0;
            }
        }
        else if ((s.Phase == 2 && state.fullPathHash != s.EmoteHash) || (s.Phase != 0 && Time.time - s.Started > 6f))
        {
            s.Phase = 0;
        }

        if (s.Seat != null)
        {
            bool sitting = s.Phase == 0;
            // Set only on a change. When he sits again he is put back on the seat he stood up
            // from.
            if (s.Anim.GetBool(s.SeatAnim) != sitting)
            {
                s.Anim.SetBool(s.SeatAnim, sitting);
                if (sitting)
                {
                    s.Player.transform.SetPositionAndRotation(s.Seat.position, s.Seat.rotation);
                }
            }

            // A sitter keeps the seat's facing.
            if (sitting)
            {
                return;
            }
        }
        else
        {
            bool sit = s.Sit && s.Phase == 0;
            if (s.Anim.GetBool(SitHash) != sit)
            {
                s.Anim.SetBool(SitHash, sit);
            }
        }

        // At rest the vanilla preview is not turned; owned models are.
        if (!s.Owned && s.Phase == 0)
        {
            return;
        }

        // During a reaction face the camera, otherwise the fire.
        Vector3 at = (s.Phase != 0 ? _cam.transform.position : _fire.position) - s.Player.transform.position;
        at.y = 0f;
        // Under 0.1 units of flat distance there is no turn, which keeps LookRotation off a zero
        // vector.
        if (at.sqrMagnitude > 0.01f)
        {
            // Turns at up to 360° per second.
            s.Player.transform.rotation = Quaternion.RotateTowards(s.Player.transform.rotation, Quaternion.LookRotation(at), 360f * Time.deltaTime);
        }
    }

    /// <summary>Border of the sliced atlases and the pixels-per-unit multiplier they are drawn with.</summary>
    private const float RulePx = 20f;
    private const float RulePxPerUnit = 2.5f;
    private const float RowH = 36f;
    private const float RowGap = 2f;
    private const float PanelW = 420f;
    private const float PanelH = 776f;

    /// <summary>Set when the RuneUI plugin is installed: the panel then takes its theme colours, fonts and flat frames.</summary>
    private static bool s_rune;
    private const string RuneGuid = "com.jalrero.valheim.carturruneui";

    private void Rune(Canvas canvas)
    {
        s_rune = true;
        // Used as the pixels-per-unit multiplier for the one-pixel flat borders, so they stay
        // about one screen pixel wide; at scale 2 a border is half a canvas unit. The floor of 1
        // keeps a border from growing wider than one canvas unit.
        s_runePx = Mathf.Max(1f, canvas.scaleFactor);

        object accent = AccessTools.Field(AccessTools.TypeByName("LanrorioRuneUI.Theme"), "Accent")?.GetValue(null);
        // Falls back to a fixed accent when the theme field is not found or is not a Color.
        Color accentColor = accent is Color c ? c : new Color32(255, 183, 92, 255);
        if (AccessTools.Property(AccessTools.TypeByName("LanrorioRuneUI.Fonts"), "Regular")?.GetValue(null) is TMP_FontAsset rune)
        {
            _font = rune;
        }

        _accent = accentColor;
        RowNormal = new Color(0.054f, 0.054f, 0.054f, 0f);
        Thumb = accentColor;
        Edge = new Color(accentColor.r, accentColor.g, accentColor.b, 0.4f);
        RowHover = new Color(1f, 1f, 1f, 0.05f);
        RowSelected = Hex(0x1a1a1a);
        RowSelectedHover = Hex(0x222222);
        Gold = new Color(1f, 0.82f, 0f);
        Mark = accentColor;
        Muted = new Color(0.72f, 0.72f, 0.72f);
        Meta = new Color(1f, 0.82f, 0f, 0.45f);
        HintColor = new Color(1f, 0.82f, 0f, 0.4f);
        Band = Hex(0x141414);
        BandRule = new Color(accentColor.r, accentColor.g, accentColor.b, 0.4f);
        Separator = new Color(1f, 1f, 1f, 0.05f);
        ShadowColor = new Color(0f, 0f, 0f, 0.55f);
        TitleSize = 20f;
        TitleSpacing = 12f;
        HintSize = 11f;
        HintSpacing = 3f;
        NameSize = 17f;
        MetaSize = 12f;

        BarWidth = 2.5f;

        ShadowBlur = 6f;
        ShadowDrop = 3f;
    }

    /// <summary>Scene lights tinted cooler while the panel is up.</summary>
    private static readonly string[] CoolLights = {"Spotlight_trees", "Spotlight_mountain"};
    private static readonly Color CoolTo = new(0.82f, 0.88f, 1f);

    private readonly List<(Light Light, Color Colour, float Intensity)> _warm = new();

    /// <summary>Remembers the lights to cool and puts a cauldron over the menu fire.</summary>
    private void Scenery()
    {
        // The original colour and intensity are kept so Cool can return to them exactly.
        foreach (Light light in FindObjectsOfType<Light>())
        {
            if (CoolLights.Contains(light.name))
            {
                _warm.Add((light, light.color, light.intensity));
            }
        }

        try
        {
            GameObject prefab = LoadPrefab(CauldronPath);
            if (prefab == null)
            {
                return;
            }

            ZNetView.m_forceDisableInit = true;
            try
            {
                _cauldron = Object.Instantiate(prefab, _fire.position, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            // Hide the station's area marker and show it as lit.
            if (_cauldron.GetComponent<CraftingStation>() is CraftingStation station)
            {
                station.m_areaMarker?.SetActive(false);
                station.m_haveFireObject?.SetActive(true);
            }
        }
        catch (Exception e)
        {
            Core.Log.LogWarning($"no cauldron over the fire: {e.Message}");
        }
    }

    private bool _cooled;

    private void Cool(bool on)
    {
        _cooled = on;
        foreach ((Light light, Color colour, float intensity) in _warm)
        {
            if (light == null)
            {
                continue;
            }

            // A third of the way toward CoolTo and 85 % of the intensity. Turning off restores the
            // stored values rather than reversing the calculation.
            light.color = on ? Color.Lerp(colour, CoolTo, 0.33f) : colour;
            light.intensity = on ? intensity * 0.85f : intensity;
        }
    }

    /// <summary>The RuneUI logo beside the panel: a small line of text over the large word, in the theme's bold font when it has one.</summary>
    private void RuneLogo()
    {
        TMP_FontAsset bold = AccessTools.Property(AccessTools.TypeByName("LanrorioRuneUI.Fonts"), "Bold")?.GetValue(null) as TMP_FontAsset;

        RectTransform logo = Rect("RuneUI_Logo", _panel.parent);
        // Anchored and pivoted at the canvas's bottom right, 24 in and 16 up.
        logo.pivot = logo.anchorMin = logo.anchorMax = new Vector2(1f, 0f);
        logo.sizeDelta = new Vector2(260f, 80f);
        logo.anchoredPosition = new Vector2(-24f, 16f);
        _logo = logo.gameObject;
        _logo.SetActive(false);

        TMP_Text lanrorio = Text(logo, "LANRORIO'S", 16f, Color.white);
        lanrorio.alignment = TextAlignmentOptions.Center;
        lanrorio.characterSpacing = 8f;
        Fill(lanrorio.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -22f), Vector2.zero);

        TMP_Text rune = Text(logo, "RUNE<color=#FFFFFF>UI</color>", 45f, _accent);
        if (bold != null)
        {
            rune.font = bold;
        }

        rune.richText = true;
        rune.alignment = TextAlignmentOptions.Center;
        Fill(rune.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -20f));
    }

    /// <summary>The colour fields of the game's ButtonTextColor, set so a label keeps its colour after a hover.</summary>
    private static readonly FieldInfo[] LabelColours =
    {
        AccessTools.Field(typeof(ButtonTextColor), "m_defaultColor"),
        AccessTools.Field(typeof(ButtonTextColor), "m_defaultMeshColor"),
    };

    /// <summary>A clear sprite with the current edge colour as its border.</summary>
    private static Sprite Hollow() => Flat(Color.clear);

    /// <summary>A 32x32 white sprite whose alpha fades out toward its edges, used for the panel's soft shadow.</summary>
    private static Sprite Soft()
    {
        Texture2D tex = new(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // rim is the distance in pixels to the nearest edge, 0 to 15. Example: x = 7 in
                // the middle row gives 7/15 ≈ 0.47 and an alpha of about 0.45; from 15 in it is
                // fully opaque.
                float rim = Mathf.Min(Mathf.Min(x, 31 - x), Mathf.Min(y, 31 - y));
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(rim / 15f));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        tex.Apply();
        // The 15-pixel border matches the fade, so slicing stretches only the opaque centre.
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(15, 15, 15, 15));
    }

    private static Sprite Gradient(Color top, Color bottom)
    {
        Texture2D tex = new(1, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
        {
            // Row 0 is the bottom of the texture, so the bottom colour lands at the bottom.
            tex.SetPixel(0, y, Color.Lerp(bottom, top, y / 31f));
        }

        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 1f, 32f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>A flat fill with a one-pixel border in the current edge colour.</summary>
    private static Sprite Flat(Color fill) => Flat(fill, Edge);

    /// <summary>A 3x3 sliced sprite: the fill in the centre pixel and the edge colour around it, named after both colours.</summary>
    private static Sprite Flat(Color fill, Color edge)
    {
        Texture2D tex = new(3, 3, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                tex.SetPixel(x, y, x == 1 && y == 1 ? fill : edge);
            }
        }

        tex.Apply();
        // One-pixel borders on every side, so slicing stretches only the centre fill. The name
        // holds both colours as RGBA hex.
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 3f, 3f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
        sprite.name = "ccs_" + ColorUtility.ToHtmlStringRGBA(fill) + "_" + ColorUtility.ToHtmlStringRGBA(edge);
        return sprite;
    }

    /// <summary>
    /// Example: 0x1A120C gives 26/255, 18/255 and 12/255.
    /// </summary>
    private static Color Hex(int rgb, float a = 1f) => new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);

    /// <summary>Places a widget by its rect in the panel's 420x776 layout, measured from the top left.</summary>
    private static void Box(RectTransform rt, Rect u)
    {
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = new Vector2(0.5f, 0.5f);
        // Converts top-down layout numbers to Unity's bottom-up offsets. BandBox's 12 to 50
        // becomes 726 to 764 from the panel's bottom, since the anchors sit at the bottom left.
        rt.offsetMin = new Vector2(u.xMin, PanelH - u.yMax);
        rt.offsetMax = new Vector2(u.xMax, PanelH - u.yMin);
    }

    private static readonly Rect BandBox = UnityEngine.Rect.MinMaxRect(16, 12, 404, 50);
    private static readonly Rect TitleBox = UnityEngine.Rect.MinMaxRect(24, 12, 396, 50);
    private static readonly Rect HintBox = UnityEngine.Rect.MinMaxRect(24, 54, 396, 72);
    /// <summary>
    /// 468 high, so with 38 per row about twelve rows show at once.
    /// </summary>
    private static readonly Rect ListBox = UnityEngine.Rect.MinMaxRect(24, 80, 384, 548);
    private static readonly Rect BarBox = UnityEngine.Rect.MinMaxRect(390, 80, 393, 548);
    private static readonly Rect StartBox = UnityEngine.Rect.MinMaxRect(24, 562, 396, 610);
    private static readonly Rect NewBox = UnityEngine.Rect.MinMaxRect(24, 620, 396, 660);
    private static readonly Rect RemoveBox = UnityEngine.Rect.MinMaxRect(24, 670, 205, 708);
    private static readonly Rect SavesBox = UnityEngine.Rect.MinMaxRect(215, 670, 396, 708);
    private static readonly Rect BackBox = UnityEngine.Rect.MinMaxRect(24, 718, 396, 756);
    private static readonly Color Fallback = Hex(0x1A120C, 0.94f);

    /// <summary>
    /// These are static, and Rune() overwrites them with the theme before the panel is built.
    /// </summary>
    private static Color RowNormal = Hex(0x20160E, 0.9f);
    private static Color Thumb = Hex(0x8B6914);
    private static Color RowHover = Hex(0x2C1E13, 0.95f);
    private static Color RowSelected = Hex(0x2C1E13, 0.95f);
    private static Color RowSelectedHover = Hex(0x382716);
    private static Color Gold = Hex(0xE8C84A);
    private static Color Mark = Hex(0xE09A20);
    private static Color Muted = Hex(0xA89070);
    private static Color Meta = Hex(0x9A8048, 0.65f);
    private static Color HintColor = Hex(0xB89A48, 0.5f);
    private static Color Band = Hex(0x332813, 0.95f);
    private static Color BandRule = Hex(0x8B6914, 0.7f);
    private static Color Separator = new(0f, 0f, 0f, 0.33f);
    private static Color ShadowColor = new(0f, 0f, 0f, 0.4f);
    private static float TitleSize = 21f;
    private static float TitleSpacing = 8f;
    private static float HintSize = 10f;
    private static float HintSpacing = 2f;
    private static float NameSize = 15f;
    private static float MetaSize = 10f;
    private static float BarWidth = 4f;
    private static float ShadowBlur = 9f;
    private static float ShadowDrop = 4f;
    private static float s_runePx = 1f;
    private static Color Edge = Color.black;

    /// <summary>The panel's frame: a flat sliced fill under RuneUI, otherwise the atlas from the assets folder, or a plain
    /// colour when that file is missing.</summary>
    private static Image Frame(GameObject go, string file)
    {
        Image img = go.AddComponent<Image>();
        if (s_rune)
        {
            // Under RuneUI the file is not read.
            img.sprite = Flat(new Color(0.054f, 0.054f, 0.054f, 1f));
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = s_runePx;
            return img;
        }

        Sprite sprite = LoadSprite(file, RulePx);
        if (sprite == null)
        {
            img.color = Fallback;
            return img;
        }

        img.sprite = sprite;
        img.type = Image.Type.Sliced;
        img.pixelsPerUnitMultiplier = RulePxPerUnit;
        return img;
    }

    /// <summary>Builds the panel on the root canvas: shadow, frame, title band, hint, the scrolling list and the vanilla buttons
    /// moved into it, themed by RuneUI when it is installed.</summary>
    private void BuildPanel(Transform canvas)
    {
        // Static, so it is reset on every build.
        s_rune = false;
        if (Chainloader.PluginInfos.ContainsKey(RuneGuid))
        {
            Rune(canvas.GetComponent<Canvas>());
        }
        // Anchored at the canvas's right middle, 32 in from the edge.
        _panel = Rect("ZenbeFen_Menu", canvas);
        _panel.pivot = _panel.anchorMin = _panel.anchorMax = new Vector2(1f, 0.5f);
        _panel.sizeDelta = new Vector2(PanelW, PanelH);
        _panel.anchoredPosition = new Vector2(-32f, 0f);

        // A canvas of its own, drawn pixel perfect.
        Canvas own = _panel.gameObject.AddComponent<Canvas>();
        own.overridePixelPerfect = true;
        own.pixelPerfect = true;
        _panel.gameObject.AddComponent<GraphicRaycaster>();

        // A soft shadow under the panel.
        RectTransform shadow = Rect("Shadow", _panel);
        // The shadow reaches ShadowBlur past every side and is lowered by ShadowDrop. 9 and 4 give
        // 13 below the panel and 5 above.
        Fill(shadow, Vector2.zero, Vector2.one, new Vector2(-ShadowBlur, -ShadowBlur - ShadowDrop), new Vector2(ShadowBlur, ShadowBlur - ShadowDrop));
        Image shadowImg = shadow.gameObject.AddComponent<Image>();
        shadowImg.sprite = Soft();
        shadowImg.type = Image.Type.Sliced;
        shadowImg.color = ShadowColor;
        shadowImg.raycastTarget = false;

        RectTransform frame = Rect("Frame", _panel);
        Fill(frame, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Frame(frame.gameObject, "well.png");
        if (!s_rune)
        {
            // Without RuneUI: a shade darkening toward the bottom and a faint gold line along the top.
            RectTransform shade = Rect("Shade", _panel);
            Fill(shade, Vector2.zero, Vector2.one, new Vector2(8f, 8f), new Vector2(-8f, -8f));
            Image shadeImg = shade.gameObject.AddComponent<Image>();
            shadeImg.sprite = Gradient(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0.35f));
            shadeImg.raycastTarget = false;

            RectTransform highlight = Rect("Highlight", _panel);
            Fill(highlight, new Vector2(0f, 1f), Vector2.one, new Vector2(8f, -9f), new Vector2(-8f, -8f));
            highlight.gameObject.AddComponent<Image>().color = new Color(0.55f, 0.41f, 0.08f, 0.25f);
        }

        RectTransform band = Rect("Band", _panel);
        Box(band, BandBox);
        band.gameObject.AddComponent<Image>().color = Band;
        RectTransform rule = Rect("Rule", band);
        Fill(rule, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 1f));
        rule.gameObject.AddComponent<Image>().color = BandRule;

        TMP_Text title = Text(_panel, "CHARACTERS", TitleSize, Gold);
        title.characterSpacing = TitleSpacing;
        title.alignment = TextAlignmentOptions.Center;
        Box(title.rectTransform, TitleBox);

        TMP_Text hint = Text(_panel, "Double-click a character to play", HintSize, HintColor);
        hint.characterSpacing = HintSpacing;
        hint.alignment = TextAlignmentOptions.Center;
        Box(hint.rectTransform, HintBox);

        _view = Rect("Viewport", _panel);
        Box(_view, ListBox);
        _view.gameObject.AddComponent<RectMask2D>();
        _view.gameObject.AddComponent<Image>().color = Color.clear; // Raycast target on the mask itself, so the wheel lands anywhere in the well.

        _content = Rect("Content", _view);
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        // The height comes from the ContentSizeFitter. anchoredPosition.y is then how far the list
        // is scrolled.
        _content.sizeDelta = Vector2.zero;
        VerticalLayoutGroup vlg = _content.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = RowGap;
        // Rows take their height from their LayoutElement, RowH.
        vlg.childControlHeight = vlg.childControlWidth = true;
        vlg.childForceExpandHeight = false;
        _content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = _view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = _view;
        scroll.content = _content;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;

        RectTransform bar = Rect("Scrollbar", _panel);
        Box(bar, BarBox);
        bar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform handle = Rect("Handle", bar);
        Fill(handle, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Image thumb = handle.gameObject.AddComponent<Image>();
        thumb.color = Thumb;
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = thumb;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        _empty = Text(_view, "No characters yet", 18f, Muted);
        _empty.alignment = TextAlignmentOptions.Center;
        Fill(_empty.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        // When this is not found, Saves and Back cannot be seated and _seatFailed keeps the
        // vanilla bar up.
        Transform buttons = _fs.m_selectCharacterPanel.transform.Find("BottomWindow");
        // The thin button sprite for the moved buttons.
        s_button = LoadSprite("button_thin.png", RulePx);

        // The vanilla buttons move into the panel; the old button bar is hidden only when all of them made it.
        Seat(_fs.m_csStartButton, StartBox);
        // Start and the big New button share one rect.
        Seat(_fs.m_csNewBigButton, StartBox);
        Seat(_fs.m_csNewButton, NewBox);
        Seat(_fs.m_csRemoveButton, RemoveBox);
        Seat(buttons?.Find("ManageSaves")?.GetComponent<Button>(), SavesBox);
        Seat(buttons?.Find("Back")?.GetComponent<Button>(), BackBox);
        if (_seatFailed)
        {
            Core.Log.LogWarning("vanilla button bar left up: not every button could be moved into the menu");
        }
        else
        {
            buttons?.gameObject.SetActive(false);
        }

        if (s_rune)
        {
            RuneLogo();
        }

        if (s_rune)
        {
            AccessTools.Method(AccessTools.TypeByName("LanrorioRuneUI.Skin"), "Apply")?.Invoke(null, new object[] {_panel, Array.Empty<Transform>()});
        }

        if (s_rune)
        {
            // RuneUI buttons: flat fill with an accent border and sprite-swap states; Start and New get a stronger accent.
            foreach (Button b in _panel.GetComponentsInChildren<Button>(true))
            {
                // Only the seated vanilla buttons sit directly under the panel. List rows live
                // under the content and keep their own look.
                if (b.transform.parent != _panel)
                {
                    continue;
                }

                bool start = ReferenceEquals(b, _fs.m_csStartButton) || ReferenceEquals(b, _fs.m_csNewBigButton);
                Color fill = new Color(0.07f, 0.07f, 0.07f, 1f);
                Color filled = start ? Color.Lerp(fill, _accent, 0.18f) : fill;
                Color border = new Color(_accent.r, _accent.g, _accent.b, start ? 0.8f : 0.4f);
                Image img = b.GetComponent<Image>();
                if (img == null)
                {
                    continue;
                }

                img.sprite = Flat(filled, border);
                img.overrideSprite = null;
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = s_runePx;
                img.color = Color.white;
                b.targetGraphic = img;
                b.transition = Selectable.Transition.SpriteSwap;
                b.spriteState = new SpriteState
                {
                    highlightedSprite = Flat(Color.Lerp(filled, _accent, 0.14f), _accent),
                    pressedSprite = Flat(Color.Lerp(fill, Color.black, 0.4f), _accent),
                    selectedSprite = img.sprite,
                    disabledSprite = Flat(fill, new Color(_accent.r, _accent.g, _accent.b, 0.15f)),
                };
            }
        }

        if (s_rune && _panel.GetComponentsInChildren<Button>(true).FirstOrDefault(x => x.name == "Back") is Button back)
        {
            Label(back, alpha: 0.6f);
        }

        // Hidden until Update sees the vanilla select panel.
        _panel.gameObject.SetActive(false);
    }

    /// <summary>Scales the panel down when the canvas is too short for it, never up, and shrinks the logo when there is little
    /// room left beside it.</summary>
    private void FitPanel()
    {
        float ch = ((RectTransform) _panel.parent).rect.height;
        // _canvasH starts at 0, so the first visible frame with a real canvas always fits.
        if (Mathf.Approximately(ch, _canvasH))
        {
            return;
        }

        _canvasH = ch;
        // Example: a 720-high canvas gives 0.86 × 720 / 776 ≈ 0.80, leaving about 50 above and
        // below the panel and a logo at half size. From about 902 up the panel stays at full size.
        float scale = Mathf.Min(1f, 0.86f * ch / PanelH);
        _panel.localScale = new Vector3(scale, scale, 1f);
        float room = (ch - PanelH * scale) * 0.5f;
        if (_logo != null)
        {
            // The logo reaches full size with 100 of room.
            _logo.transform.localScale = Vector3.one * Mathf.Clamp01(room / 100f);
        }
    }

    /// <summary>Loads an image from the mod's assets folder as a sprite with the given border. Null when the file is missing
    /// or cannot be decoded.</summary>
    private static Sprite LoadSprite(string file, float border)
    {
        string path = Path.Combine(Core.AssetsDir, file);
        if (!File.Exists(path))
        {
            Core.Log.LogWarning($"missing {path} - plain panel instead");
            return null;
        }

        // ImageConversion is looked up by reflection.
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, false) {wrapMode = TextureWrapMode.Clamp};
        Type imageConversion = AccessTools.TypeByName("UnityEngine.ImageConversion");
        MethodInfo loadImage = imageConversion == null
            ? null
            : imageConversion.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(
                m => m.Name == "LoadImage" && m.GetParameters() is {Length: 3} p && p[1].ParameterType == typeof(byte[]));
        // The last argument leaves the texture readable. A decode failure returns false and gives
        // null.
        if (loadImage == null || !(bool) loadImage.Invoke(null, new object[] {tex, File.ReadAllBytes(path), false}))
        {
            return null;
        }

        return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
    }

    private static Sprite s_button;
    private bool _seatFailed;

    /// <summary>Moves a vanilla button into the panel at the given rect and restyles it; a missing button is noted so the vanilla
    /// bar stays up. Under RuneUI a button it has already styled is left as it is.</summary>
    private void Seat(Button b, Rect px)
    {
        // A missing button only flags the failure; the other buttons are still moved.
        if (b == null)
        {
            _seatFailed = true;
            return;
        }

        RectTransform rt = (RectTransform) b.transform;
        // false keeps the local layout, which Box then sets anew.
        rt.SetParent(_panel, false);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        Box(rt, px);

        // && binds tighter than ||. A button counts as already styled when it is a sprite-swap
        // button with a highlight sprite, or a colour-tint button whose highlight differs from its
        // normal colour.
        if (s_rune && b.transition == Selectable.Transition.SpriteSwap && b.spriteState.highlightedSprite != null ||
            s_rune && b.transition == Selectable.Transition.ColorTint && b.targetGraphic != null && b.colors.highlightedColor != b.colors.normalColor)
        {
            return;
        }

        Image img = b.GetComponent<Image>();
        if (!s_rune && img != null && s_button != null)
        {
            // Every button gets the thin button sprite.
            img.sprite = s_button;
            img.overrideSprite = null;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 3.2f;
            img.color = Color.white;
        }

        // When the button has no Image, any Graphic on it stands in.
        b.targetGraphic = img != null ? img : b.GetComponent<Graphic>();
        b.transition = Selectable.Transition.ColorTint;
        ColorBlock c = b.colors;

        c.selectedColor = c.normalColor = new Color(0.66f, 0.64f, 0.60f);
        c.highlightedColor = new Color(1f, 0.92f, 0.72f);
        c.pressedColor = new Color(0.55f, 0.5f, 0.42f);
        c.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
        // The tint colours are multiplied by 1.3, so normal 0.66 comes out at about 0.86.
        c.colorMultiplier = 1.3f;
        c.fadeDuration = 0.08f;
        b.colors = c;

        if (s_rune)
        {
            return;
        }

        bool primary = b == _fs.m_csStartButton || b == _fs.m_csNewBigButton;
        if (primary)
        {
            // A warmer tint for the buttons that start or create a character.
            c.selectedColor = c.normalColor = new Color(0.77f, 0.71f, 0.58f);
            b.colors = c;

            // Start and New labels get 15 at full alpha; the others get 12 at 80 %.
            Label(b, 15f);
        }
        else
        {
            Label(b, 12f, 0.8f);
        }
    }

    private static void Label(Button b, float? size = null, float alpha = 1f)
    {
        Color label = new(Gold.r, Gold.g, Gold.b, alpha);
        foreach (TMP_Text t in b.GetComponentsInChildren<TMP_Text>(true))
        {
            // Gamepad hint labels keep their own colour and size.
            if (!t.transform.parent.name.StartsWith("gamepad_hint"))
            {
                t.color = label;
                // A null size leaves the label's own size and auto-sizing.
                if (size is float pt)
                {
                    t.enableAutoSizing = false;
                    t.fontSize = pt;
                }
            }
        }

        foreach (ButtonTextColor btc in b.GetComponentsInChildren<ButtonTextColor>(true))
        {
            foreach (FieldInfo field in LabelColours)
            {
                field?.SetValue(btc, label); // So the label returns to this colour after a hover.
            }
        }
    }

    /// <summary>
    /// Anything that is not Cloud shows as Local.
    /// </summary>
    private static string Source(PlayerProfile p) => p.m_fileSource == FileHelpers.FileSource.Cloud ? "Cloud" : "Local";

    private static string Played(PlayerProfile p)
    {
        DateTime played = LastPlayed(p);
        // An unknown date gives an empty label.
        return played == DateTime.MinValue ? "" : "Last played " + played.ToString("d MMM yyyy");
    }

    /// <summary>Scrolls the list just enough to bring a row into view.</summary>
    private void ScrollTo(int row)
    {
        // Each row takes 38, so row 5 starts at 190. A row above the view scrolls to its top, a
        // row below scrolls until its bottom edge meets the view's bottom, and a row in view
        // leaves the scroll alone.
        float top = row * (RowH + RowGap);
        float height = _view.rect.height;
        Vector2 pos = _content.anchoredPosition;
        if (top < pos.y)
        {
            pos.y = top;
        }
        else if (top + RowH > pos.y + height)
        {
            pos.y = top + RowH - height;
        }

        _content.anchoredPosition = pos;
    }

    /// <summary>Rebuilds the list rows: a selection bar, a separator, the name, the save's source and the last-played date. Clicking
    /// a row selects its character, and hovering it highlights the row and plays that character's reaction.</summary>
    private void BuildRows(List<PlayerProfile> recent)
    {
        foreach (Row r in _rows)
        {
            // Bg sits on the row's own object, so this removes the whole row.
            Destroy(r.Bg.gameObject);
        }

        _rows.Clear();
        foreach (PlayerProfile p in recent)
        {
            RectTransform row = Rect("Row", _content);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = RowH;
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = RowNormal;
            // p is the loop's own variable, so each row's click selects its own character.
            row.gameObject.AddComponent<Button>().onClick.AddListener(() => Click(p));

            RectTransform mark = Rect("Selected", row);
            Fill(mark, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(BarWidth, 0f));
            mark.gameObject.AddComponent<Image>().color = Mark;
            mark.gameObject.SetActive(false);

            RectTransform rule = Rect("Separator", row);
            Fill(rule, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 1f));
            Image sep = rule.gameObject.AddComponent<Image>();
            sep.color = Separator;
            sep.raycastTarget = false;

            RectTransform body = Rect("Body", row);
            Fill(body, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            RowEvents hover = row.gameObject.AddComponent<RowEvents>();
            hover.Body = body;
            hover.Enter = () =>
            {
                _rowHover = true;
                hover.Slide = SlidePx;
                // The hover colour depends on whether this row carries the selection bar.
                bg.color = mark.gameObject.activeSelf ? RowSelectedHover : RowHover;

                Slot over = _slots.FirstOrDefault(x => x.P == p);
                if (over != null && !ReferenceEquals(over, _hovered))
                {
                    Play(over);
                }

                // Null when the character is not in the lineup. While _rowHover is set, Update
                // keeps this value when the world ray finds nothing.
                _hovered = over;
            };
            hover.Exit = () =>
            {
                // Hover is cleared on exit, so entering the same row again plays a new reaction.
                _rowHover = false;
                _hovered = null;
                hover.Slide = 0f;
                bg.color = mark.gameObject.activeSelf ? RowSelected : RowNormal;
            };

            TMP_Text name = Text(body, p.GetName(), NameSize, Gold);
            // Column layout: name in the left 40 % indented 14, source from 40 to 55 %, and date
            // from 55 % to 12 short of the right edge.
            Fill(name.rectTransform, Vector2.zero, new Vector2(0.4f, 1f), new Vector2(14f, 0f), Vector2.zero);

            TMP_Text source = Text(body, Source(p).ToUpperInvariant(), MetaSize, Meta);
            source.characterSpacing = 2f;
            source.alignment = TextAlignmentOptions.Center;
            Fill(source.rectTransform, new Vector2(0.4f, 0f), new Vector2(0.55f, 1f), Vector2.zero, Vector2.zero);

            TMP_Text played = Text(body, Played(p), MetaSize, Meta);
            played.alignment = TextAlignmentOptions.MidlineRight;
            Fill(played.rectTransform, new Vector2(0.55f, 0f), Vector2.one, Vector2.zero, new Vector2(-12f, 0f));

            _rows.Add(new Row {P = p, Bg = bg, Bar = mark.gameObject});
        }
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform) go.transform;
    }

    private static void Fill(RectTransform rt, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
    {
        rt.anchorMin = min;
        rt.anchorMax = max;
        rt.offsetMin = offMin;
        rt.offsetMax = offMax;
    }

    /// <summary>A single-line TextMeshPro label in the panel's font, left aligned, ellipsised when too long and not a raycast target.</summary>
    private TMP_Text Text(Transform parent, string s, float size, Color c)
    {
        GameObject go = new("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = _font;
        t.text = s;
        t.fontSize = size;
        t.color = c;
        t.raycastTarget = false;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        return t;
    }
}
