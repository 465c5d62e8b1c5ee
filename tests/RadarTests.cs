// What the mod does, then the rules it rests on, through the example's host part: the mod is loaded once, as the loader
// does, and each test begins from a freshly loaded level.
using System;
using System.IO;
using System.Linq;
using CosmeticsRadarMod;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RadarTests
{
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", "com.garlalix.cosmeticsradar.cfg");
    static readonly string LoadLog;
    static readonly bool RadarEnabledFromFile;
    readonly Level level;

    static RadarTests()
    {
        // The file is written before the mod loads so that the bound RadarEnabled comes from it.
        // The console is captured so the load message can be checked.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[General]\nRadarEnabled = false\n");
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        Host.Load();
        Console.SetOut(console);
        LoadLog = log.ToString();
        RadarEnabledFromFile = CosmeticsRadarPlugin.RadarEnabled.Value;
    }

    public RadarTests()
    {
        // Every test starts from the same statics: radar on, single player, not master, no restart
        // or game over, and an empty chat.
        CosmeticsRadarPlugin.RadarEnabled.Value = true;
        GameManager.multiplayer = false;
        PhotonNetwork.IsMasterClient = false;
        Traverse.Create(RunManager.instance).Field("restarting").SetValue(false);
        Traverse.Create(RunManager.instance).Field("gameOver").SetValue(false);
        PlayerAvatar.chat.Clear();
        level = Host.LoadLevel();
    }

    static CosmeticsRadarPlugin.CosmeticLEDInfo Led(int slot) => CosmeticsRadarPlugin.ledInfos[slot];
    static Color Emission(int slot) => Led(slot).ledMaterial.GetColor("_EmissionColor");
    static bool Dark(Color c) => c.r < 0.01f && c.g < 0.01f && c.b < 0.01f;
    static bool GameOver => Traverse.Create(RunManager.instance).Field<bool>("gameOver").Value;

    /// <summary>
    /// Alpha is left out, and each channel may differ by up to 0.001.
    /// </summary>
    static void AssertColor(Color expected, Color actual)
    {
        Assert.Equal(expected.r, actual.r, 0.001f);
        Assert.Equal(expected.g, actual.g, 0.001f);
        Assert.Equal(expected.b, actual.b, 0.001f);
    }

    static void AssertHiddenAndDark()
    {
        Assert.NotEmpty(CosmeticsRadarPlugin.ledInfos);
        Assert.All(CosmeticsRadarPlugin.ledInfos, info => Assert.False(info.ledObject.activeSelf));
        Assert.All(CosmeticsRadarPlugin.ledInfos, info => Assert.True(Dark(info.ledMaterial.GetColor("_EmissionColor"))));
    }

    // What the mod does

    [Fact]
    public void Load_BindsTheSettingsAppliesThePatchesAndLogs()
    {
        string config = File.ReadAllText(ConfigPath);
        Assert.False(RadarEnabledFromFile);
        // The defaults the binding writes show up in the file, while the false written for
        // RadarEnabled is kept.
        Assert.Contains("## Max detection distance for slow blink\n# Default value: 30\nDetectionDistanceMax = 30\n", config);
        Assert.Contains("[Settings]\n## Min detection distance for fast blink\n# Default value: 5\nDetectionDistanceMin = 5\n", config);
        Assert.Contains("[Positioning]\n", config);
        Assert.Contains("LedXOffset = -0.0685\n", config);
        Assert.DoesNotContain("RadarEnabled = True", config);
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("Cosmetics Radar v1.0.5 loaded successfully!", LoadLog);
    }

    [Fact]
    public void MapToolStart_BuildsAColumnOfLedsClonedFromTheReferenceAndPairsTheCosmetics()
    {
        Host.RunFrames(1, 0.1f);
        Transform spring = level.MapTool.displaySpringTransform;
        Assert.Equal(4, CosmeticsRadarPlugin.ledInfos.Count);
        for (int i = 0; i < 4; i++)
        {
            GameObject led = Led(i).ledObject;
            Assert.Same(led.transform, spring.Find("Left Side LED - Cosmetics Indicator " + (i + 1)));
            Assert.Equal(-0.0685f, led.transform.localPosition.x, 0.0001f);
            // Slots step down by 0.025 from 0.1375, so slot 3 is at 0.0625.
            Assert.Equal(0.1375f - i * 0.025f, led.transform.localPosition.z, 0.0001f);
            Assert.Same(Led(i).ledMaterial, led.GetComponent<Renderer>().material);
            // Each LED gets its own material rather than the reference LED's.
            Assert.NotSame(spring.Find("LED - L").GetComponent<Renderer>().material, Led(i).ledMaterial);
            // The level holds fewer cosmetics than there are slots, so ElementAtOrDefault gives
            // null for the unpaired last slot.
            Assert.Equal(level.Cosmetics.ElementAtOrDefault(i), Led(i).cosmeticWorldObject);
        }
        Assert.Equal(level.Cosmetics[2].blinkMaterialDefault, Led(2).color);
    }

    [Fact]
    public void Radar_BlinksFasterNearerWhileTheMapIsOpenAndGoesDarkWhenItCloses()
    {
        level.MapTool.Active = true;
        Host.RunFrames(1, 1f / 11f); // a quarter of a blink at 2.75 a second
        AssertColor(level.Cosmetics[0].blinkMaterialDefault, Emission(0));
        Assert.True(Emission(2).r < 0.9f);
        // After 0.25 s in all, the slow LED is at its peak and the fast one is 0.6875 of a blink
        // in, and dark.
        Host.RunFrames(1, 0.25f - 1f / 11f); // a quarter of a blink at 1 a second
        AssertColor(level.Cosmetics[2].blinkMaterialDefault, Emission(2));
        Assert.True(Dark(Emission(0)));
        Assert.All(CosmeticsRadarPlugin.ledInfos, info => Assert.True(info.ledObject.activeSelf));

        level.MapTool.Active = false;
        Host.RunFrames(1, 0.1f);
        AssertHiddenAndDark();
    }

    [Fact]
    public void CosmeticRespawned_TakesTheFirstFreeSlotWithItsColour()
    {
        Host.RunFrames(1, 0.1f);
        level.Cosmetics[1].GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        Host.RunFrames(1, 0.1f);
        // The freed slot 1 is taken, not slot 3, which was never paired.
        CosmeticWorldObject respawned = Host.Cosmetic("Respawned", Color.black, 10f);
        Host.RunFrames(1, 0.1f);
        Assert.Same(respawned, Led(1).cosmeticWorldObject);
        Assert.Equal(Color.black, Led(1).color);
        Assert.False(Led(1).isDestroyed);
        Assert.Null(Led(3).cosmeticWorldObject);
    }

    [Fact]
    public void CosmeticExtracted_ShowsItsColourSteadily()
    {
        level.MapTool.Active = true;
        Host.RunFrames(1, 0.1f);
        level.Cosmetics[2].ExtractRPC();
        // Frames of 0.13 s land at different blink phases, so only a steady colour passes every
        // check.
        for (int frame = 0; frame < 3; frame++)
        {
            Host.RunFrames(1, 0.13f);
            AssertColor(level.Cosmetics[2].blinkMaterialDefault, Emission(2));
        }
    }

    [Fact]
    public void CosmeticDestroyed_ShowsRedSteadily()
    {
        level.MapTool.Active = true;
        Host.RunFrames(1, 0.1f);
        level.Cosmetics[0].GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        // Destroying a grab object on a child of cosmetic 1 turns that cosmetic's LED red as well.
        GameObject part = new GameObject("Part");
        part.transform.SetParent(level.Cosmetics[1].transform, false);
        part.AddComponent<PhysGrabObject>().DestroyPhysGrabObject();
        for (int frame = 0; frame < 3; frame++)
        {
            Host.RunFrames(1, 0.13f);
            AssertColor(Color.red, Emission(0));
            AssertColor(Color.red, Emission(1));
        }
        // The destroy took effect at the end of a frame, so the object now compares equal to null.
        Assert.True(level.Cosmetics[0] == null);

        // A director that drops the destroyed entry: the next cosmetic in its list is already in its own slot.
        RoundDirector.instance.cosmeticWorldObjects.RemoveAll(c => c == null);
        Host.RunFrames(1, 0.13f);
        level.Cosmetics[1].ExtractRPC();
        Host.RunFrames(1, 0.13f);
        AssertColor(Color.red, Emission(0));
        AssertColor(level.Cosmetics[1].blinkMaterialDefault, Emission(1));
    }

    [Fact]
    public void SceneChange_EmptiesTheLedList()
    {
        Host.RunFrames(1, 0.1f);
        Assert.NotEmpty(CosmeticsRadarPlugin.ledInfos);
        SceneManager.LoadScene("Level - 2");
        Assert.Empty(CosmeticsRadarPlugin.ledInfos);
    }

    [Fact]
    public void ChatRestartCommands_ReloadTheLevelAndStayOutOfTheChat()
    {
        level.Player.ChatMessageSend("Hello");
        foreach (string command in new[] { "/reroll", "/restart", "/rr", "/refresh", "/level refresh" })
        {
            // Each command is tried from a freshly loaded level with game over set, which the
            // restart has to clear.
            Level current = Host.LoadLevel();
            Host.RunFrames(1, 0.1f);
            Traverse.Create(RunManager.instance).Field("gameOver").SetValue(true);
            current.Player.ChatMessageSend(command);
            // The reload destroys the old map tool, which then compares equal to null.
            Assert.True(current.MapTool == null);
            Assert.Equal("Level - 1", SceneManager.GetActiveScene().name);
            Assert.Empty(CosmeticsRadarPlugin.ledInfos);
            Assert.False(GameOver);
        }
        Assert.Equal(new[] { "Hello" }, PlayerAvatar.chat);
    }

    [Fact]
    public void ChatRandomCommands_LoadAnotherLevel()
    {
        foreach (string command in new[] { "/random", "/level random" })
        {
            string before = SceneManager.GetActiveScene().name;
            level.Player.ChatMessageSend(command);
            Assert.NotEqual(before, SceneManager.GetActiveScene().name);
            Assert.True(SemiFunc.RunIsLevel());
        }
        Assert.Empty(PlayerAvatar.chat);
    }

    [Fact]
    public void RadarDisabledInTheConfigFile_KeepsEveryLedHidden()
    {
        CosmeticsRadarPlugin.RadarEnabled.Value = RadarEnabledFromFile;
        level.MapTool.Active = true;
        Host.RunFrames(2, 0.1f);
        AssertHiddenAndDark();
    }

    // The LEDs: slots, ownership, fallback and pairing

    [Theory]
    [InlineData(-1, 1)]
    [InlineData(9, 8)]
    [InlineData(null, 5)]
    public void SlotCount_IsTheCosmeticMaximumPlusOneClampedToOneToEight(int? maximum, int slots)
    {
        if (maximum == null) ValuableDirector.instance = null;
        else ValuableDirector.instance.cosmeticWorldObjectsLevelLoopsMax = maximum.Value;
        Host.RunFrames(1, 0.1f);
        Assert.Equal(slots, CosmeticsRadarPlugin.ledInfos.Count);
    }

    [Fact]
    public void AnotherPlayersMapTool_BuildsNoLeds()
    {
        GameManager.multiplayer = true;
        // In multiplayer only the map tool whose view is ours builds LEDs, and the remote view is
        // left as not ours.
        level.MapTool.gameObject.AddComponent<PhotonView>().IsMine = true;
        Host.RunFrames(1, 0.1f);
        CosmeticsRadarPlugin.CosmeticLEDInfo[] built = CosmeticsRadarPlugin.ledInfos.ToArray();
        GameObject remote = new GameObject("Remote Map Tool");
        remote.AddComponent<PhotonView>();
        remote.AddComponent<MapToolController>();
        Host.RunFrames(1, 0.1f);
        Assert.Equal(4, built.Length);
        Assert.Equal(built, CosmeticsRadarPlugin.ledInfos);
    }

    [Fact]
    public void WithoutAReferenceLed_SpheresWithoutAColliderAreBuilt()
    {
        // Renaming the reference LED means it can no longer be found by name, so the fallback
        // spheres are built.
        level.MapTool.displaySpringTransform.Find("LED - L").gameObject.name = "Screen";
        Host.RunFrames(1, 0.1f);
        for (int i = 0; i < 4; i++)
        {
            GameObject led = Led(i).ledObject;
            Assert.Equal("CosmeticsRadar_LED_" + i, led.name);
            Assert.Null(led.GetComponent<Collider>());
            Assert.Same(Led(i).ledMaterial, led.GetComponent<Renderer>().material);
            Assert.Contains("_EMISSION", Led(i).ledMaterial.shaderKeywords);
        }
    }

    [Fact]
    public void MapToolPairing_SkipsAClearOrBlackColour()
    {
        // The map tool stays inactive through the first frame, so its Start runs only after the
        // colours are changed.
        level.MapTool.gameObject.SetActive(false);
        level.Cosmetics[0].blinkMaterialDefault = Color.black;
        level.Cosmetics[1].blinkMaterialDefault = Color.clear;
        Host.RunFrames(1, 0.1f);
        level.MapTool.gameObject.SetActive(true);
        Host.RunFrames(1, 0.1f);
        Assert.Equal(Color.white, Led(0).color);
        Assert.Equal(Color.white, Led(1).color);
        Assert.Equal(level.Cosmetics[2].blinkMaterialDefault, Led(2).color);
    }

    [Fact]
    public void OpenMap_BindsAnEmptySlotFromTheDirectorsList()
    {
        level.MapTool.Active = true;
        Host.RunFrames(1, 0.1f);
        CosmeticWorldObject late = Host.Cosmetic("Late", new Color(1f, 0.5f, 0f), 10f);
        late.gameObject.SetActive(false);
        // It is added inactive and after the LEDs were paired, so only the director's list can
        // bind it.
        RoundDirector.instance.cosmeticWorldObjects.Add(late);
        Host.RunFrames(1, 0.1f);
        Assert.Same(late, Led(3).cosmeticWorldObject);
        Assert.Equal(late.blinkMaterialDefault, Led(3).color);
    }

    [Fact]
    public void ExtractedWinsOverDestroyed()
    {
        level.MapTool.Active = true;
        Host.RunFrames(1, 0.1f);
        level.Cosmetics[1].ExtractRPC();
        level.Cosmetics[1].GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        Host.RunFrames(1, 0.1f);
        AssertColor(level.Cosmetics[1].blinkMaterialDefault, Emission(1));
    }

    [Fact]
    public void OutsideALevel_LedsStayHiddenAndDarkAndNoCommandRestarts()
    {
        // The shop is not a level, so the radar stays off and /rr restarts nothing, yet the
        // command is still kept out of the chat.
        Level shop = Host.LoadLevel("Shop");
        shop.MapTool.Active = true;
        Host.RunFrames(2, 0.1f);
        AssertHiddenAndDark();
        shop.Player.ChatMessageSend("/rr");
        Assert.False(shop.MapTool == null);
        Assert.Empty(PlayerAvatar.chat);
    }

    // The chat commands: who may restart, when, and what matches

    [Fact]
    public void MultiplayerClient_CommandIsKeptOutOfTheChatButOnlyTheMasterRestarts()
    {
        GameManager.multiplayer = true;
        level.Player.ChatMessageSend("/rr");
        Assert.False(level.MapTool == null);
        PhotonNetwork.IsMasterClient = true;
        level.Player.ChatMessageSend("/rr");
        Assert.True(level.MapTool == null);
        Assert.Empty(PlayerAvatar.chat);
    }

    [Fact]
    public void WhileARestartRuns_NothingHappens()
    {
        // A restart already under way makes every command do nothing.
        Traverse.Create(RunManager.instance).Field("restarting").SetValue(true);
        level.Player.ChatMessageSend("/random");
        Assert.False(level.MapTool == null);
        Assert.Equal("Level - 1", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void InTheTutorial_ARestartLeavesGameOverAsItWas()
    {
        Level tutorial = Host.LoadLevel("Level - Tutorial");
        Traverse.Create(RunManager.instance).Field("gameOver").SetValue(true);
        tutorial.Player.ChatMessageSend("/restart");
        Assert.True(tutorial.MapTool == null);
        Assert.True(GameOver);
    }

    [Fact]
    public void Commands_MatchWhateverTheirCaseAndOuterSpaces()
    {
        // The inner double space is not trimmed, so this is not a command and it reaches the chat.
        level.Player.ChatMessageSend("/level  refresh");
        Assert.False(level.MapTool == null);
        level.Player.ChatMessageSend("  /RR ");
        Assert.True(level.MapTool == null);
        level.Player.ChatMessageSend(" /Level RANDOM");
        Assert.NotEqual("Level - 1", SceneManager.GetActiveScene().name);
        Assert.Equal(new[] { "/level  refresh" }, PlayerAvatar.chat);
    }
}
