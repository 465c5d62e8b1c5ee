// The host's part, played by the example and the tests: the loader loading the mod, and the game loading a level,
// filling it and running its frames.
using BepInEx;
using CosmeticsRadarMod;
using UnityEngine;
using UnityEngine.SceneManagement;

public record Level(PlayerAvatar Player, MapToolController MapTool, CosmeticWorldObject[] Cosmetics);

public static class Host
{
    /// <summary>Loads the mod as the loader does, then the game's persistent run manager and debug command handler.</summary>
    public static void Load()
    {
        Chainloader.LoadPlugins(typeof(CosmeticsRadarPlugin).Assembly);
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Debug Command Handler").AddComponent<DebugCommandHandler>();
    }

    /// <summary>Loads a scene holding the directors (a cosmetic maximum of 3), the player at the origin, the player's map
    /// tool with its display spring and reference LED, and three cosmetics at 3, 15 and 40 units.</summary>
    public static Level LoadLevel(string scene = "Level - 1")
    {
        SceneManager.LoadScene(scene);
        new GameObject("Round Director").AddComponent<RoundDirector>();
        new GameObject("Valuable Director").AddComponent<ValuableDirector>().cosmeticWorldObjectsLevelLoopsMax = 3;
        PlayerAvatar player = new GameObject("Player").AddComponent<PlayerAvatar>();
        new GameObject("Player Controller").AddComponent<PlayerController>().playerAvatarScript = player;
        MapToolController mapTool = new GameObject("Map Tool").AddComponent<MapToolController>();
        mapTool.displaySpringTransform = new GameObject("Display Spring").transform;
        mapTool.displaySpringTransform.SetParent(mapTool.transform, false);
        GameObject led = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        led.name = "LED - L";
        led.transform.SetParent(mapTool.displaySpringTransform, false);
        led.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        return new Level(player, mapTool, new[]
        {
            Cosmetic("Cosmetic - Blue", new Color(0f, 0.5f, 1f), 3f),
            Cosmetic("Cosmetic - Green", new Color(0f, 1f, 0f), 15f),
            Cosmetic("Cosmetic - Yellow", new Color(1f, 1f, 0f), 40f),
        });
    }

    public static CosmeticWorldObject Cosmetic(string name, Color color, float distance)
    {
        GameObject go = new GameObject(name);
        go.transform.position = new Vector3(distance, 0f, 0f);
        go.AddComponent<PhysGrabObject>();
        CosmeticWorldObject cosmetic = go.AddComponent<CosmeticWorldObject>();
        cosmetic.blinkMaterialDefault = color;
        return cosmetic;
    }

    public static void RunFrames(int count, float deltaTime)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(deltaTime);
    }
}
