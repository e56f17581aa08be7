// The host's part for ZenbeFen on the stand-in engine: builds the start scene from stubs/, loads the plugin as BepInEx does, shows
// character select as the game does, then acts out one command a line from standard input and prints what a player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Runs the scene headless in fixed frames of one thirtieth of a second through Engine.Frame.
// Console output is redirected into log, so whatever the plugin or the stubs write is held back,
// then shown as "log:" lines by Print, which empties it. Each input line is split into a command
// and one argument, and the command is checked against the current rows, characters and numbers
// before anything changes. An accepted command then acts and is followed by one frame and a
// printout. CharPanel and Rows search the scene afresh on each call, so they follow the panel as
// it is rebuilt or hidden.
const float Step = 1f / 30f;
// Without a saves folder the run stops at once with exit code 2, before anything is built.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: StartScene <saves folder> [--runeui]");
    return 2;
}

TextWriter screen = Console.Out;
StringWriter log = new();
// From here on, every Console.WriteLine lands in log rather than on the terminal, and screen keeps
// the real output; this happens before the scene and the plugin are built, so their start-up lines
// are caught too.
Console.SetOut(log);
if (args.Contains("--runeui"))
{
    // An empty PluginInfo under this GUID makes the plugin table list it as installed; it is added
    // before the plugin component is created.
    Chainloader.PluginInfos["com.jalrero.valheim.carturruneui"] = new BepInEx.PluginInfo();
}

FejdStartup fs = StartScene.Build(args[0]);
new GameObject("BepInEx_Manager").AddComponent<ZenbeFen.Plugin>();
// AccessTools finds the method by its name whatever its access; the method takes no arguments,
// hence the null.
Action updateList = () => AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList").Invoke(fs, null);
updateList();
Engine.Frame(Step);

// A second frame brings the camera to the marker that the screen pulled back in the first.
Engine.Frame(Step);
Print();

string line;
while ((line = Console.In.ReadLine()) != null)
{
    // The line splits into at most two parts, so an argument keeps its inner spaces and a
    // character name with a space stays whole.
    string[] word = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (word.Length == 0)
    {
        continue;
    }

    string arg = word.Length > 1 ? word[1] : "";
    Button[] rows = Rows();
    bool number = int.TryParse(arg, out int n);
    // Rows count from 1, so "row 1" is rows[0]; a number out of range, or no number, leaves row
    // null, which the check below reports.
    Button row = number && n >= 1 && n <= rows.Length ? rows[n - 1] : null;
    Player named = Object.FindObjectsOfType<Player>().FirstOrDefault(p => p.m_playerName == arg);
    // A bad line prints its error and changes nothing, and no frame runs.
    string error = word[0] switch
    {
        "frame" => float.TryParse(arg, out float s) && s > 0f ? null : "frame takes a number of seconds",
        "row" or "leave" or "click" => row != null ? null : $"no row {arg}",
        "point" => named != null ? null : $"no character {arg} at the fire",
        "height" => number && n > 0 ? null : "height takes a number of pixels",
        "press" or "up" or "down" or "new" or "back" or "reload" => null,
        _ => $"unknown command {word[0]}",
    };
    if (error != null)
    {
        screen.WriteLine(error);
        continue;
    }

    switch (word[0])
    {
        case "frame":
            // The time is cut into Step frames with a shorter last one: 0.05 runs 0.0333, then
            // 0.0167. The 1e-4 floor keeps float rounding from adding a near-zero extra frame. The
            // continue below skips the single frame at the end of the loop.
            for (float left = float.Parse(arg); left > 1e-4f; left -= Step)
            {
                Engine.Frame(Mathf.Min(Step, left));
            }

            Print();
            continue;
        case "row":
            row.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
            break;
        case "leave":
            row.GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
            break;
        case "click":
            row.onClick.Invoke();
            break;
        case "point":
            // This only moves the pointer, to where the main camera sees a point one unit above
            // the character; pressing is a separate command.
            ZInput.pointerPosition = fs.m_mainCamera.GetComponent<Camera>().WorldToScreenPoint(named.transform.position + Vector3.up);
            break;
        case "press":
            ZInput.Press("Mouse0");
            break;
        case "up" or "down":
            ZInput.Press(word[0] == "up" ? "JoyDPadUp" : "JoyDPadDown");
            break;
        case "new":
            fs.m_csNewButton.onClick.Invoke();
            break;
        case "back":
            fs.m_newCharacterPanel.SetActive(false);
            fs.m_selectCharacterPanel.SetActive(true);
            break;
        case "reload":
            // Profiles are read afresh from SaveSystem before the list is rebuilt, so changes in
            // the saves folder show up.
            AccessTools.Field(typeof(FejdStartup), "m_profiles").SetValue(fs, SaveSystem.GetAllPlayerProfiles());
            updateList();
            break;
        case "height":
            // The canvas and the camera get the same height and keep their width, so the menu
            // layout and the camera's screen projection agree.
            RectTransform canvas = (RectTransform) GameObject.Find("GUI").transform;
            canvas.sizeDelta = new Vector2(canvas.sizeDelta.x, n);
            fs.m_mainCamera.GetComponent<Camera>().pixelHeight = n;
            break;
    }

    Engine.Frame(Step);
    Print();
}

return 0;

Button[] Rows() => CharPanel()?.GetComponentsInChildren<Button>(true).Where(b => b.name == "Row").ToArray() ?? Array.Empty<Button>();

string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

void Print()
{
    List<string> lines = new();
    RectTransform menu = CharPanel();
    if (menu == null)
    {
        lines.Add("panel: none, the vanilla screen shows");
    }
    else
    {
        lines.Add($"panel: {(menu.gameObject.activeSelf ? "shown" : "hidden")}, scale {menu.localScale.x:0.00}");
        // Only texts directly under the panel form the heading; row cells sit deeper.
        TMP_Text[] heading = menu.GetComponentsInChildren<TMP_Text>(true).Where(t => t.transform.parent == menu).ToArray();
        lines.Add("  " + string.Join(" | ", heading.Select(t => t.text)));
        foreach (Button row in Rows())
        {
            string[] cells = row.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();
            lines.Add($"  {(row.transform.Find("Selected").gameObject.activeSelf ? ">" : " ")} {string.Join("  ", cells)}");
        }

        // The panel must hold this text, or First throws.
        TMP_Text empty = menu.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "No characters yet");
        if (empty.gameObject.activeSelf)
        {
            lines.Add("  No characters yet");
        }

        foreach (Button b in menu.GetComponentsInChildren<Button>().Where(b => b.transform.parent == menu))
        {
            RectTransform rt = (RectTransform) b.transform;
            TMP_Text label = b.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();
            lines.Add($"  [{b.name}] at ({rt.offsetMin.x:0}, {776f - rt.offsetMax.y:0}) label {(label == null ? "none" : Hex(label.color))}");
        }

        lines.Add($"  vanilla button bar: {(fs.m_selectCharacterPanel.transform.Find("BottomWindow").gameObject.activeSelf ? "shown" : "hidden")}");
    }

    GameObject logo = GameObject.Find("RuneUI_Logo");
    if (logo != null)
    {
        lines.Add("logo: " + string.Join(" ", logo.GetComponentsInChildren<TMP_Text>().Select(t => t.text)));
    }

    foreach (Player p in Object.FindObjectsOfType<Player>())
    {
        Animator anim = p.GetComponent<Animator>();
        int state = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // The stub animator names a state after the trigger that started it, so the parameter
        // whose hash matches gives that name, and "idle" otherwise.
        string playing = anim.parameters.FirstOrDefault(x => x.nameHash == state)?.name ?? "idle";
        bool sits = anim.GetBool("attach_chair") || anim.GetBool("emote_sit");
        lines.Add($"fire: {p.m_playerName} at {p.transform.position} {(sits ? "sits" : "stands")}, {playing}, holds {p.m_rightItem?.m_name ?? "nothing"}");
    }

    lines.Add("camera marker: " + fs.m_cameraMarkerCharacter.position);
    lines.Add("lights: " + string.Join(", ", Object.FindObjectsOfType<Light>().Select(l => $"{l.name} {Hex(l.color)} x{l.intensity:0.00}")));
    CraftingStation cauldron = Object.FindObjectsOfType<CraftingStation>().FirstOrDefault();
    lines.Add(cauldron == null ? "cauldron: none" : $"cauldron: at {cauldron.transform.position}, area marker {(cauldron.m_areaMarker.activeSelf ? "on" : "off")}, fire {(cauldron.m_haveFireObject.activeSelf ? "on" : "off")}");
    lines.AddRange(log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => "log: " + l));
    log.GetStringBuilder().Clear();
    screen.WriteLine(string.Join("\n", lines) + "\n");
}

// Inactive objects are searched too, so a hidden panel is still found; GUI itself must be active
// for Find to see it.
RectTransform CharPanel() => GameObject.Find("GUI").GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "ZenbeFen_Menu");
