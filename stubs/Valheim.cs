// Stand-in for Valheim's game classes (assembly_valheim) that ZenbeFen reaches, with the game's behaviour that its jobs meet.
// Saves are read from a folder that the host names: one file per character in local/ and cloud/, its first line the character's
// name and its second, when there is one, the weapon it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public GameObject m_mainCamera;
    public Transform m_cameraMarkerCharacter;
    public Transform m_characterPreviewPoint;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_playerPrefab;
    public GameObject m_changeEffectPrefab;
    public TMP_Text m_csName;
    public TMP_Text m_csFileSource;
    public Button m_csLeftButton;
    public Button m_csRightButton;
    public Button m_csStartButton;
    public Button m_csNewButton;
    public Button m_csNewBigButton;
    public Button m_csRemoveButton;
    private List<PlayerProfile> m_profiles;
    private int m_profileIndex;
    private GameObject m_playerInstance;

    private void Awake() => m_profiles = SaveSystem.GetAllPlayerProfiles();

    private void Update() => m_mainCamera.transform.SetPositionAndRotation(m_cameraMarkerCharacter.position, m_cameraMarkerCharacter.rotation);

    /// <summary>Keeps the selection in range, shows Start or, without characters, NewBig, and sets up the selected one's preview.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCharacterList()
    {
        m_profileIndex = Math.Min(Math.Max(m_profileIndex, 0), m_profiles.Count - 1);
        m_csStartButton.gameObject.SetActive(m_profiles.Count > 0);
        m_csNewBigButton.gameObject.SetActive(m_profiles.Count == 0);
        ClearCharacterPreview();
        if (m_profileIndex >= 0)
        {
            m_playerInstance = Instantiate(m_playerPrefab, m_characterPreviewPoint.position, m_characterPreviewPoint.rotation);
            m_profiles[m_profileIndex].LoadPlayerData(m_playerInstance.GetComponent<Player>());
        }
    }

    /// <summary>A puff where the preview stood, then the preview goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearCharacterPreview()
    {
        if (m_playerInstance != null)
        {
            Instantiate(m_changeEffectPrefab, m_playerInstance.transform.position, Quaternion.identity);
            Destroy(m_playerInstance);
            m_playerInstance = null;
        }
    }

    public void OnCharacterStart()
    {
        Debug.Log("starting character " + m_profiles[m_profileIndex].GetName());
        m_selectCharacterPanel.SetActive(false);
    }

    public void OnNewCharacter()
    {
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterPanel.SetActive(true);
    }
}

public class Character : MonoBehaviour
{
    private Animator m_animator;

    protected virtual void Awake() => m_animator = GetComponent<Animator>();
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_hiddenRightItem;
    private ItemDrop.ItemData m_hiddenLeftItem;

    /// <summary>Puts away what the hands hold; empty hands leave what was put away before.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null)
        {
            return;
        }

        (m_hiddenRightItem, m_hiddenLeftItem, m_rightItem, m_leftItem) = (m_rightItem, m_leftItem, null, null);
    }

    private void ShowHandItems(bool onlyRightHand, bool animation)
    {
        if (m_hiddenRightItem == null && m_hiddenLeftItem == null)
        {
            return;
        }

        (m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem) = (m_hiddenRightItem, m_hiddenLeftItem, null, null);
    }
}

public class Player : Humanoid
{
    public string m_playerName;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public string m_name;
    }
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
    public GameObject m_haveFireObject;
}

public class ButtonTextColor : MonoBehaviour
{
    private Color m_defaultColor;
    private Color m_defaultMeshColor;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// The flag is only stored here, since this ZNetView has no Awake; in the game, ZNetView.Awake
    /// checks it.
    /// </summary>
    public static bool m_forceDisableInit;
}

/// <summary>Answers what the host pressed for the current frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> s_down = new();

    public static Vector3 pointerPosition;

    /// <summary>Stand-in only: the button counts as pressed down in the next frame.</summary>
    public static void Press(string button) => s_down[button] = Time.frameCount + 1;

    public static bool GetButtonDown(string name) => s_down.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static bool GetMouseButtonDown(int button) => GetButtonDown("Mouse" + button);
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud,
    }
}

public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;
    private readonly string m_filename;
    private readonly string m_playerName;
    private readonly string m_weapon;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource, string playerName, string weapon)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = playerName;
        m_weapon = weapon;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;

    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName;
        if (!string.IsNullOrEmpty(m_weapon))
        {
            player.m_rightItem = new ItemDrop.ItemData {m_name = m_weapon};
        }
    }
}

public enum SaveDataType
{
    World,
    Character,
}

public class SaveFile
{
    public string PathPrimary;
    public DateTime LastModified => File.GetLastWriteTime(PathPrimary);
}

public class SaveWithBackups
{
    public SaveFile PrimaryFile;
    public bool IsDeleted => !File.Exists(PrimaryFile.PathPrimary);
}

public static class SaveSystem
{
    /// <summary>Stand-in only: the saves folder, named by the host.</summary>
    public static string Root;

    private static readonly FileHelpers.FileSource[] Sources = {FileHelpers.FileSource.Local, FileHelpers.FileSource.Cloud};

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        string path = Sources.Select(s => Path.Combine(Folder(s), name + ".fch")).FirstOrDefault(File.Exists);
        save = path == null ? null : new SaveWithBackups {PrimaryFile = new SaveFile {PathPrimary = path}};
        return save != null;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        List<PlayerProfile> profiles = new();
        foreach (FileHelpers.FileSource source in Sources.Where(s => Directory.Exists(Folder(s))))
        {
            foreach (string file in Directory.GetFiles(Folder(source), "*.fch").Order())
            {
                string[] lines = File.ReadAllLines(file);
                profiles.Add(new PlayerProfile(Path.GetFileNameWithoutExtension(file), source, lines.FirstOrDefault(), lines.ElementAtOrDefault(1)));
            }
        }

        return profiles;
    }

    private static string Folder(FileHelpers.FileSource source) => Path.Combine(Root, source.ToString().ToLowerInvariant());
}

namespace SoftReferenceableAssets
{
    public readonly record struct AssetID(string Path);

    /// <summary>Maps asset paths to the prefabs that the host registered, once MakeAllAssetsLoadable has set up the loader.</summary>
    public static class Runtime
    {
        /// <summary>Stand-in only: the prefabs by asset path, registered by the host.</summary>
        public static readonly Dictionary<string, GameObject> Assets = new();

        private static object s_assetLoader;

        public static void MakeAllAssetsLoadable() => s_assetLoader = Assets;

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() =>
            s_assetLoader == null ? new() : Assets.Keys.ToDictionary(path => path, path => new AssetID(path));
    }

    public sealed class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID _id;

        public SoftReference(AssetID id) => _id = id;

        public T Asset { get; private set; }

        public void Load() => Asset = Runtime.Assets.GetValueOrDefault(_id.Path) as T;
    }
}
