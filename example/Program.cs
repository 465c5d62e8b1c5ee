// The example: loads the mod through the loader stand-in, plays a level and the chat, and prints what the mod does.
using System;
using CosmeticsRadarMod;
using UnityEngine;
using UnityEngine.SceneManagement;

Host.Load();
Level level = Host.LoadLevel();

void Print(string title)
{
    Console.WriteLine(title + ":");
    foreach (CosmeticsRadarPlugin.CosmeticLEDInfo info in CosmeticsRadarPlugin.ledInfos)
        Console.WriteLine($"  {info.ledObject.name} at {info.ledObject.transform.localPosition}, " +
            $"{(info.ledObject.activeSelf ? "shown" : "hidden")}, emission {info.ledMaterial.GetColor("_EmissionColor")}, " +
            $"cosmetic {info.cosmeticWorldObject?.name ?? "none"}");
}

// The map is closed for these frames, so the LEDs are built on the first one but stay hidden and
// dark.
Host.RunFrames(3, 0.1f);
Print("Map closed");
level.MapTool.Active = true;
Host.RunFrames(3, 0.1f);
Print($"Map open, blink timer {CosmeticsRadarPlugin.blinkTimer:F2} s");
Host.RunFrames(2, 0.1f);
Print($"Map open, blink timer {CosmeticsRadarPlugin.blinkTimer:F2} s");

// An extracted cosmetic's LED shows its own colour steadily and a destroyed one's shows red
// steadily.
level.Cosmetics[0].ExtractRPC();
level.Cosmetics[1].GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
Host.RunFrames(3, 0.1f);
Print($"{level.Cosmetics[0].name} extracted, {level.Cosmetics[1].name} destroyed");

// Only 'Hello!' reaches the chat. '/rr' reloads the level and '/random' loads another one.
foreach (string message in new[] { "Hello!", "/rr", "/random" })
{
    level.Player.ChatMessageSend(message);
    Console.WriteLine($"Sent '{message}': scene {SceneManager.GetActiveScene().name}, " +
        $"chat [{string.Join(", ", PlayerAvatar.chat)}], LEDs held {CosmeticsRadarPlugin.ledInfos.Count}");
}
