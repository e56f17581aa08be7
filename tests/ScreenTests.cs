/*
 * Drives the character-select plugin end to end through the Host helper, which writes save
 * folders, loads and shows the start screen, reads the rows and advances game time. Each save spec
 * is folder/file:Name, an optional right-hand item, then @ and a number that the rows report as
 * days since last played. Tests cover patching, row order and clicks, the fireside lineup, hover
 * animations, moved vanilla buttons, the frame image, scaling, lighting, theming and teardown.
 * Several tests change shared files or the plugin registry and put them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class ScreenTests
{
    /// <summary>
    /// Astrid (30 days, with an Axe), Bjorn (1 day) and Gudrun (10 days), so the rows sort Bjorn,
    /// Gudrun, Astrid.
    /// </summary>
    private static FejdStartup StartThree() => Host.Start("local/astrid:Astrid:Axe@30", "cloud/bjorn:Bjorn@1", "local/gudrun:Gudrun@10");

    [Fact]
    public void The_plugin_patches_the_game_and_builds_a_row_for_each_character()
    {
        FejdStartup fs = Host.Start("local/astrid:Astrid@3", "cloud/bjorn:Bjorn@1");

        // Exactly one postfix and one prefix must be present, so patching twice would fail here.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(FejdStartup), "ClearCharacterPreview")).Prefixes);
        Assert.True(Host.Panel().gameObject.activeSelf);
        Assert.Equal(2, Host.Rows().Length);
    }

    [Fact]
    public void A_copy_outranked_by_another_leaves_the_vanilla_screen_alone()
    {
        // The extra Load argument sets up a competing copy; no panel is built and the vanilla name
        // label stays visible.
        FejdStartup fs = Host.Show(Host.Load(Host.Saves("local/astrid:Astrid@3"), "1000|ZenbeFenElsewhere"));

        Assert.Null(Host.Panel());
        Assert.True(fs.m_csName.gameObject.activeSelf);
    }

    [Fact]
    public void The_list_shows_every_character_newest_first_and_follows_changes()
    {
        string saves = Host.Saves("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1", "local/gudrun:Gudrun@10");
        FejdStartup fs = Host.Show(Host.Load(saves));
        Button[] rows = Host.Rows();

        // Bjorn's @1 shows as yesterday's date in "d MMM yyyy" form, next to his save folder in
        // capitals.
        Assert.Equal(new[] {"Bjorn", "CLOUD", "Last played " + DateTime.Now.AddDays(-1).ToString("d MMM yyyy")}, Host.Cells(rows[0]));
        Assert.Equal(new[] {"Bjorn", "Gudrun", "Astrid"}, rows.Select(r => Host.Cells(r)[0]));
        Assert.Equal("LOCAL", Host.Cells(rows[1])[1]);
        // The mark is not tied to sort order: the oldest character, Astrid, is selected and sits
        // in the last row.
        Assert.Equal(new[] {false, false, true}, rows.Select(Host.Marked));
        Assert.DoesNotContain(new[] {fs.m_csName.gameObject, fs.m_csFileSource.gameObject, fs.m_csLeftButton.gameObject, fs.m_csRightButton.gameObject,
            fs.m_selectCharacterPanel.transform.Find("Topic").gameObject}, g => g.activeSelf);
        // The empty-list label is found with inactive children included because it starts hidden.
        TMPro.TMP_Text empty = Host.Panel().GetComponentsInChildren<TMPro.TMP_Text>(true).Single(t => t.text == "No characters yet");
        Assert.False(empty.gameObject.activeSelf);

        // The new file is written now, so Dagny becomes the newest and takes the first row after a
        // reload.
        File.WriteAllLines(Path.Combine(saves, "local", "dagny.fch"), new[] {"Dagny"});
        Host.Reload(fs);
        Assert.Equal("Dagny", Host.Cells(Host.Rows()[0])[0]);

        // Removing the whole saves folder leaves zero rows and brings the empty label up.
        Directory.Delete(saves, true);
        Host.Reload(fs);
        Assert.Empty(Host.Rows());
        Assert.True(empty.gameObject.activeSelf);
    }

    [Fact]
    public void A_row_click_selects_and_a_second_click_starts_only_within_the_double_click_time()
    {
        FejdStartup fs = Host.Start("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1");
        Button bjorn = Host.Rows()[0];

        bjorn.onClick.Invoke();
        Assert.True(Host.Marked(bjorn));
        // Half a second exceeds the double-click time, so this second click acts as a fresh first
        // click and nothing starts.
        Host.Run(0.5f);
        bjorn.onClick.Invoke();
        Assert.True(fs.m_selectCharacterPanel.activeSelf);

        // Only 0.2 s after the previous click, this one counts as the double click and leaves the
        // select panel.
        Host.Run(0.2f);
        bjorn.onClick.Invoke();
        Assert.False(fs.m_selectCharacterPanel.activeSelf);
        Assert.Contains("starting character Bjorn", Host.Log.ToString());
    }

    [Fact]
    public void The_dpad_and_a_click_on_a_character_at_the_fire_select()
    {
        FejdStartup fs = StartThree();

        // From Astrid in row 2, one press up moves the mark to Gudrun in row 1.
        ZInput.Press("JoyDPadUp");
        Host.Run(Host.Frame);
        Assert.True(Host.Marked(Host.Rows()[1]));

        Player bjorn = Host.At("Bjorn");
        // The pointer is aimed one unit above Bjorn's feet, projected to screen space; hovering
        // alone plays an emote, and the Mouse0 press then selects his row 0.
        ZInput.pointerPosition = fs.m_mainCamera.GetComponent<Camera>().WorldToScreenPoint(bjorn.transform.position + Vector3.up);
        Host.Run(Host.Frame);
        Assert.StartsWith("emote_", Host.State(bjorn));

        ZInput.Press("Mouse0");
        Host.Run(Host.Frame);
        Assert.True(Host.Marked(Host.Rows()[0]));
    }

    [Fact]
    public void The_five_latest_gather_at_the_fire_with_the_selected_one_swapped_in()
    {
        // Seven characters, but only five appear: the five latest would be Bjorn through Frode,
        // and Aslaug, the oldest but selected, replaces Frode.
        FejdStartup fs = Host.Start("local/a:Aslaug@40", "local/b:Bjorn@1", "local/c:Canute@2", "local/d:Dagny@3", "local/e:Eir@4", "local/f:Frode@5",
            "local/g:Gudrun@6");
        Transform marker = fs.m_cameraMarkerCharacter;
        // The marker position after showing is kept to check it is restored after leaving and
        // reopening the select panel.
        Vector3 pulled = marker.position;

        Assert.Equal(new[] {"Aslaug", "Bjorn", "Canute", "Dagny", "Eir"}, Object.FindObjectsOfType<Player>().Select(p => p.m_playerName).Order());
        Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "piece_logbench01(Clone)"));
        // The selected character's preview object is the lineup member itself, not a separate
        // copy.
        Assert.Same(Host.Preview(fs), Host.At("Aslaug").gameObject);
        Assert.Equal(new[] {"Aslaug", "Canute", "Dagny", "Eir"},
            Object.FindObjectsOfType<Player>().Where(p => p.GetComponent<Animator>().GetBool("attach_chair")).Select(p => p.m_playerName).Order());
        Vector3 stand = Host.At("Bjorn").transform.position;
        // Bjorn, the newest, stands rather than sits, 2.3 units from the origin on the ground
        // plane, checked to three decimals.
        Assert.Equal(2.3f, new Vector3(stand.x, 0f, stand.z).magnitude, 3);

        // Choosing one from outside the lineup builds it again, the new benches on the ground where the old ones stood.
        Host.Rows().Single(r => Host.Cells(r)[0] == "Gudrun").onClick.Invoke();
        Host.Run(Host.Frame);
        Transform[] benches = Object.FindObjectsOfType<Transform>().Where(t => t.name == "piece_logbench01(Clone)").ToArray();
        Assert.Equal(2, benches.Length);
        // Rebuilt benches sit at y = 0.
        Assert.All(benches, t => Assert.Equal(0f, t.position.y));

        // Opening the new-character panel clears every player and chair and puts the camera marker
        // back at (0, 3, 5).
        fs.m_csNewButton.onClick.Invoke();
        Host.Run(Host.Frame);
        Assert.Empty(Object.FindObjectsOfType<Player>());
        Assert.Empty(Object.FindObjectsOfType<Chair>());
        Assert.Equal(new Vector3(0f, 3f, 5f), marker.position);

        // Returning to the select panel rebuilds the five and moves the marker back to its pulled
        // position.
        fs.m_newCharacterPanel.SetActive(false);
        fs.m_selectCharacterPanel.SetActive(true);
        Host.Run(Host.Frame);
        Assert.Equal(5, Object.FindObjectsOfType<Player>().Length);
        Assert.Equal(pulled, marker.position);
    }

    [Fact]
    public void Hovering_plays_an_emote_or_draws_a_weapon_and_a_sitter_sits_again()
    {
        StartThree();
        Button[] rows = Host.Rows();
        Player gudrun = Host.At("Gudrun");
        Vector3 seat = gudrun.transform.position;
        // The row's Body child shifts right by 2 while hovered and returns to 0 afterwards.
        RectTransform body = (RectTransform) rows[1].transform.Find("Body");

        // Handlers are called directly with a blank event, bypassing the EventSystem raycast.
        rows[1].GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
        Host.Run(0.2f);
        Assert.StartsWith("emote_", Host.State(gudrun));
        Assert.False(gudrun.GetComponent<Animator>().GetBool("attach_chair"));
        Assert.NotEqual(seat, gudrun.transform.position);
        Assert.Equal(2f, body.anchoredPosition.x);

        rows[1].GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
        // After 1.5 s Gudrun is back in her chair at exactly her original seat position.
        Host.Run(1.5f);
        Assert.True(gudrun.GetComponent<Animator>().GetBool("attach_chair"));
        Assert.Equal(seat, gudrun.transform.position);
        Assert.Equal(0f, body.anchoredPosition.x);

        // A seed whose first roll draws the weapon.
        int seed = Enumerable.Range(0, 100).First(s =>
        {
            UnityEngine.Random.InitState(s);
            return UnityEngine.Random.value < 0.5f;
        });
        // Reseeding just before the hover makes the roll that decides the weapon the first draw
        // from this seed.
        UnityEngine.Random.InitState(seed);
        Player astrid = Host.At("Astrid");
        rows[2].GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
        // The axe is in hand on enter with no time advanced; 3.2 s later it is put away.
        Assert.Equal("Axe", astrid.m_rightItem?.m_name);
        Host.Run(3.2f);
        Assert.Null(astrid.m_rightItem);
    }

    [Fact]
    public void Clearing_the_preview_puffs_only_while_the_select_panel_is_down()
    {
        FejdStartup fs = Host.Start("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1");
        GameObject preview = Host.Preview(fs);

        Host.Rows()[0].onClick.Invoke();
        Host.Run(Host.Frame);
        // Unity's overloaded == reports the destroyed preview as null; no puff spawns while the
        // select panel is up.
        Assert.True(preview == null);
        Assert.Equal(0, Puffs());

        fs.m_csNewButton.onClick.Invoke();
        Host.UpdateList(fs);
        // After the new-character button hides the select panel, updating the list clears the
        // preview with one puff.
        Assert.Equal(1, Puffs());
    }

    /// <summary>
    /// Counts spawned puff effects by clone name.
    /// </summary>
    private static int Puffs() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "vfx_change(Clone)");

    [Fact]
    public void The_vanilla_buttons_move_into_the_panel_and_the_bar_hides_only_when_all_came()
    {
        FejdStartup fs = Host.Start("local/astrid:Astrid@3");
        RectTransform panel = Host.Panel();

        Assert.All(new[] {"Start", "New", "Remove", "ManageSaves", "Back"}, name => Assert.NotNull(panel.Find(name)));
        Assert.Equal(32, fs.m_csStartButton.GetComponent<Image>().sprite.texture.height);
        Assert.Equal(Selectable.Transition.ColorTint, fs.m_csStartButton.transition);
        // The bottom bar hides because all five buttons moved into the panel.
        Assert.False(fs.m_selectCharacterPanel.transform.Find("BottomWindow").gameObject.activeSelf);

        fs = Host.Load(Host.Saves("local/astrid:Astrid@3"));
        Transform bar = fs.m_selectCharacterPanel.transform.Find("BottomWindow");
        // Destroy is deferred to the end of the frame, so one frame runs before Show; with
        // ManageSaves gone the bar stays up and a log line says so.
        Object.Destroy(bar.Find("ManageSaves").gameObject);
        Host.Run(Host.Frame);
        Host.Show(fs);
        Assert.True(bar.gameObject.activeSelf);
        Assert.Contains("vanilla button bar left up", Host.Log.ToString());
    }

    [Fact]
    public void The_frame_is_drawn_from_well_png_and_plain_when_that_is_missing_or_no_image()
    {
        // The frame image is read from the test output's assets folder and restored in the finally
        // block so later tests see the real file.
        string well = Path.Combine(AppContext.BaseDirectory, "assets", "well.png");
        byte[] png = File.ReadAllBytes(well);
        Host.Start("local/astrid:Astrid@3");
        Assert.Equal(64, Frame().sprite.texture.width);
        try
        {
            File.WriteAllText(well, "not an image");
            Host.Start("local/astrid:Astrid@3");
            // Unreadable bytes give no sprite and a tinted, non-white plain frame instead.
            Assert.Null(Frame().sprite);
            Assert.NotEqual(Color.white, Frame().color);

            File.Delete(well);
            Host.Start("local/astrid:Astrid@3");
            Assert.Null(Frame().sprite);
            // A deleted file also gives a plain frame, and the log mentions it as missing.
            Assert.Contains("missing", Host.Log.ToString());
        }
        finally
        {
            File.WriteAllBytes(well, png);
        }
    }

    private static Image Frame() => Host.Panel().Find("Frame").GetComponent<Image>();

    [Fact]
    public void The_panel_shows_with_the_select_panel_and_scales_down_on_a_short_screen_only()
    {
        FejdStartup fs = Host.Start("local/astrid:Astrid@3");
        RectTransform panel = Host.Panel();
        RectTransform canvas = (RectTransform) GameObject.Find("GUI").transform;

        canvas.sizeDelta = new Vector2(3840f, 2160f);
        Host.Run(Host.Frame);
        // A 2160-pixel-high canvas leaves the panel at full scale.
        Assert.Equal(1f, panel.localScale.x);
        canvas.sizeDelta = new Vector2(1280f, 720f);
        Host.Run(Host.Frame);
        // At 720 high, the scale is 0.86 × 720 / 776 ≈ 0.7979, compared to four decimals.
        Assert.Equal(0.86f * 720f / 776f, panel.localScale.x, 4);

        fs.m_csNewButton.onClick.Invoke();
        Host.Run(Host.Frame);
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void A_cauldron_hangs_over_the_fire_and_the_spotlights_cool_while_the_panel_is_up()
    {
        FejdStartup fs = Host.Load(Host.Saves("local/astrid:Astrid@3"));
        // The tree spotlight's colour and intensity are recorded before showing, as the vanilla
        // baseline.
        Light trees = Object.FindObjectsOfType<Light>().Single(l => l.name == "Spotlight_trees");
        (Color colour, float intensity) = (trees.color, trees.intensity);
        Host.Show(fs);

        CraftingStation cauldron = Object.FindObjectsOfType<CraftingStation>().Single();
        Assert.Equal(GameObject.Find("MenuFire").transform.position, cauldron.transform.position);
        Assert.False(cauldron.m_areaMarker.activeSelf);
        Assert.True(cauldron.m_haveFireObject.activeSelf);
        // While the panel is up the light is bluer and dimmer; pressing Start restores both exact
        // values.
        Assert.True(trees.color.b > colour.b && trees.intensity < intensity);

        fs.m_csStartButton.onClick.Invoke();
        Host.Run(Host.Frame);
        Assert.Equal((colour, intensity), (trees.color, trees.intensity));
    }

    [Fact]
    public void With_RuneUI_installed_the_panel_takes_its_theme()
    {
        // Registering an empty plugin entry under this id switches on the theme; the finally
        // clears every entry.
        Chainloader.PluginInfos["com.jalrero.valheim.carturruneui"] = new PluginInfo();
        try
        {
            FejdStartup fs = Host.Start("local/astrid:Astrid@3");

            Assert.Equal(new Color32(255, 183, 92, 255), Host.Rows()[0].transform.Find("Selected").GetComponent<Image>().color);
            // Themed buttons use sprite swapping with ccs_ sprites instead of the plain
            // colour-tint transition.
            Assert.StartsWith("ccs_", fs.m_csStartButton.GetComponent<Image>().sprite.name);
            Assert.Equal(Selectable.Transition.SpriteSwap, fs.m_csStartButton.transition);
            Assert.True(GameObject.Find("RuneUI_Logo") != null);
        }
        finally
        {
            Chainloader.PluginInfos.Clear();
        }
    }

    [Fact]
    public void A_new_start_scene_takes_down_what_the_old_screen_put_up()
    {
        string saves = Host.Saves("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1", "local/gudrun:Gudrun@10");
        FejdStartup old = Host.Load(saves);
        Vector3 home = old.m_cameraMarkerCharacter.position;
        Host.Show(old);
        // Collects the two lineup players other than the preview, the chairs, the cauldron and the
        // panel; with 2 + 1 + 1 the count of 8 means four chairs.
        Object[] put = Object.FindObjectsOfType<Player>().Where(p => p.gameObject != Host.Preview(old)).Cast<Object>()
            .Concat(Object.FindObjectsOfType<Chair>()).Concat(Object.FindObjectsOfType<CraftingStation>()).Append(Host.Panel()).ToArray();

        // Showing a freshly built start scene must destroy everything the old screen created and
        // put its camera marker home.
        Host.Show(StartScene.Build(saves, true));
        Assert.Equal(8, put.Length);
        Assert.All(put, o => Assert.True(o == null));
        Assert.Equal(home, old.m_cameraMarkerCharacter.position);
    }

    [Fact]
    public void Rules_a_gone_save_sorts_last_undated_and_a_click_on_the_selected_row_keeps_the_preview()
    {
        string saves = Host.Saves("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1");
        FejdStartup fs = Host.Show(Host.Load(saves));
        GameObject preview = Host.Preview(fs);

        // Row 1 is Astrid, already selected, so clicking it keeps the same preview object.
        Host.Rows()[1].onClick.Invoke();
        Assert.Same(preview, Host.Preview(fs));

        File.Delete(Path.Combine(saves, "cloud", "bjorn.fch"));
        Host.UpdateList(fs);
        Host.Run(Host.Frame);
        // Bjorn's file is gone, yet his row remains, now last and with an empty date cell.
        Assert.Equal(new[] {"Bjorn", "CLOUD", ""}, Host.Cells(Host.Rows()[1]));
    }

    [Fact]
    public void Rules_without_a_bench_everyone_stands_and_a_warning_says_why()
    {
        FejdStartup fs = Host.Load(Host.Saves("local/astrid:Astrid@30", "cloud/bjorn:Bjorn@1", "local/gudrun:Gudrun@10"));
        // With the bench asset unregistered, all three characters stand and a warning is logged.
        Runtime.Assets.Remove(StartScene.BenchPath);
        Host.Show(fs);

        Assert.Equal(3, Object.FindObjectsOfType<Player>().Length);
        Assert.DoesNotContain(Object.FindObjectsOfType<Player>(), p => p.GetComponent<Animator>().GetBool("attach_chair"));
        Assert.Contains("not loadable", Host.Log.ToString());
    }
}
