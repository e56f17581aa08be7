using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part in the tests: a saves folder, a start scene of its own, the plugin loaded as BepInEx loads it, and
/// character select shown as the game shows it. The log is kept for the test to read.</summary>
internal static class Host
{
    /// <summary>
    /// Thirty frames to the second, so Run(0.5f) is 15 frames and Run(0.2f) is 6.
    /// </summary>
    public const float Frame = 1f / 30f;
    public static StringWriter Log;

    /// <summary>A saves folder with one file per character, each "source/file:Name[:weapon]@days ago".</summary>
    public static string Saves(params string[] characters)
    {
        // A fresh folder per call, so one test never reads another's saves.
        string root = Path.Combine(Path.GetTempPath(), "zenbefen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "local"));
        Directory.CreateDirectory(Path.Combine(root, "cloud"));
        foreach (string c in characters)
        {
            // For "local/astrid:Astrid:Axe@30", local/astrid.fch holds the lines Astrid and Axe
            // and was last written 30 days ago. Without "@days", int.Parse throws.
            string[] at = c.Split('@');
            string[] parts = at[0].Split(':');
            string file = Path.Combine(root, parts[0] + ".fch");
            File.WriteAllLines(file, parts.Skip(1));
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-int.Parse(at[1])));
        }

        return root;
    }

    /// <summary>A fresh game: the start scene, then the plugin; owner stands for another copy of ZenbeFen that installed first.</summary>
    public static FejdStartup Load(string saves, string owner = null)
    {
        // Earlier tests' patches go first, so each load patches the game exactly once.
        new Harmony("com.jalrero.valheim.zenbefen.ZenbeFen").UnpatchAll("com.jalrero.valheim.zenbefen.ZenbeFen");
        // A null owner means no other copy installed first.
        AppDomain.CurrentDomain.SetData("ZenbeFen.Owner", owner);
        Log = new StringWriter();
        // Console output goes into Log for the test to search.
        Console.SetOut(Log);
        FejdStartup fs = StartScene.Build(saves);
        new GameObject("BepInEx_Manager").AddComponent<ZenbeFen.Plugin>();
        return fs;
    }

    /// <summary>Character select as the game shows it, then two frames: the camera reaches the marker in the second.</summary>
    public static FejdStartup Show(FejdStartup fs)
    {
        UpdateList(fs);
        Run(2 * Frame);
        return fs;
    }

    public static FejdStartup Start(params string[] characters) => Show(Load(Saves(characters)));

    public static void UpdateList(FejdStartup fs) => AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList").Invoke(fs, null);

    /// <summary>The profiles read again and the list updated, as the game does after a character is created or removed.</summary>
    public static void Reload(FejdStartup fs)
    {
        AccessTools.Field(typeof(FejdStartup), "m_profiles").SetValue(fs, SaveSystem.GetAllPlayerProfiles());
        UpdateList(fs);
        Engine.Frame(Frame);
    }

    public static void Run(float seconds)
    {
        // The 1e-4 margin absorbs float drift, so 15 steps of 1/30 s cover 0.5 s without a
        // sixteenth frame.
        for (float left = seconds; left > 1e-4f; left -= Frame)
        {
            Engine.Frame(Frame);
        }
    }

    /// <summary>
    /// Null when no panel exists; throws when there are two.
    /// </summary>
    public static RectTransform Panel() => GameObject.Find("GUI").GetComponentsInChildren<RectTransform>(true).SingleOrDefault(t => t.name == "ZenbeFen_Menu");

    public static Button[] Rows() => Panel().GetComponentsInChildren<Button>(true).Where(b => b.name == "Row").ToArray();

    public static string[] Cells(Button row) => row.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text).ToArray();

    public static bool Marked(Button row) => row.transform.Find("Selected").gameObject.activeSelf;

    public static Player At(string name) => UnityEngine.Object.FindObjectsOfType<Player>().Single(p => p.m_playerName == name);

    public static GameObject Preview(FejdStartup fs) => (GameObject) AccessTools.Field(typeof(FejdStartup), "m_playerInstance").GetValue(fs);

    public static string State(Player p)
    {
        Animator anim = p.GetComponent<Animator>();
        int hash = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // A state is named by the parameter whose hash equals its full path hash; "idle" when none
        // matches.
        return anim.parameters.FirstOrDefault(x => x.nameHash == hash)?.name ?? "idle";
    }
}
