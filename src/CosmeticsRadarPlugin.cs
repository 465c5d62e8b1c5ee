/*
 * Adds a column of LED indicators to the locally held map tool, one per tracked cosmetic object.
 * Each LED blinks faster as the player gets closer to its cosmetic, shows the cosmetic's colour
 * steadily once it is extracted, and shows solid red once it is destroyed. Harmony postfixes on
 * the map tool's Start build the LEDs into the shared static ledInfos list. Postfixes on the
 * cosmetic's Start and ExtractRPC and on the grab object's destroy method bind cosmetics to slots
 * and set their flags. The plugin's Update reads that list every frame to show or hide the LEDs
 * and drive their emission. A chat prefix also takes a few slash commands that restart or change
 * the level.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace CosmeticsRadarMod
{
    /// <summary>
    /// The same GUID string is reused as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin("com.garlalix.cosmeticsradar", "Cosmetics Radar", "1.0.5")]
    public class CosmeticsRadarPlugin : BaseUnityPlugin
    {
        public static CosmeticsRadarPlugin Instance;
        
        // Config entries
        public static ConfigEntry<bool> RadarEnabled;
        /// <summary>
        /// World-space distance in Unity units at or beyond which the LED blinks at its slowest
        /// rate. If it equals DetectionDistanceMin, InverseLerp returns 0 and every cosmetic blinks
        /// at the slow rate.
        /// </summary>
        public static ConfigEntry<float> DetectionDistanceMax;
        /// <summary>
        /// Distance at or below which the LED blinks at its fastest rate.
        /// </summary>
        public static ConfigEntry<float> DetectionDistanceMin;
        /// <summary>
        /// Local x position in the parent's space, read only when LEDs are spawned, so a change
        /// shows up at the next map tool Start.
        /// </summary>
        public static ConfigEntry<float> LedXOffset;

        // Runtime tracking of spawned LEDs
        public class CosmeticLEDInfo
        {
            /// <summary>
            /// Spawned indicator; hidden or shown as a whole by Update.
            /// </summary>
            public GameObject ledObject;
            /// <summary>
            /// Per-LED material instance whose _EmissionColor Update rewrites every frame.
            /// </summary>
            public Material ledMaterial;
            /// <summary>
            /// Bound cosmetic, or null while the slot is unbound. Unity's == also treats a
            /// destroyed object as null.
            /// </summary>
            public CosmeticWorldObject cosmeticWorldObject;
            /// <summary>
            /// Stays white unless a cosmetic colour that is neither clear nor black is read during
            /// pairing; the cosmetic Start postfix copies the colour unchecked.
            /// </summary>
            public Color color = Color.white;
            /// <summary>
            /// Checked before isDestroyed in Update, so an extracted cosmetic shows its colour even
            /// if it was later flagged as destroyed.
            /// </summary>
            public bool isExtracted = false;
            public bool isDestroyed = false;
        }

        /// <summary>
        /// Slots shared by the patches and Update. The slot count is fixed when the map tool
        /// starts, and slot i is synced against index i of the round director's cosmetic list.
        /// </summary>
        public static List<CosmeticLEDInfo> ledInfos = new List<CosmeticLEDInfo>();
        /// <summary>
        /// Seconds accumulated while the LEDs are shown. It is reset to 0 when they hide, so each
        /// opening starts the sine at 0, which gives half brightness.
        /// </summary>
        public static float blinkTimer = 0f;

        private void Awake()
        {
            Instance = this;
            
            // Initialize configuration
            RadarEnabled = Config.Bind("General", "RadarEnabled", true, "Enable LED cosmetic tracker on map tool");
            DetectionDistanceMax = Config.Bind("Settings", "DetectionDistanceMax", 30.0f, "Max detection distance for slow blink");
            DetectionDistanceMin = Config.Bind("Settings", "DetectionDistanceMin", 5.0f, "Min detection distance for fast blink");
            LedXOffset = Config.Bind("Positioning", "LedXOffset", -0.0685f, "Horizontal position of the LEDs on the bezel (more negative = further left, away from screen)");

            // Removed again in OnDestroy so a destroyed plugin is not called on scene changes.
            SceneManager.activeSceneChanged += OnSceneChanged;

            Harmony harmony = new Harmony("com.garlalix.cosmeticsradar");
            // Applies every HarmonyPatch class in this assembly.
            harmony.PatchAll();

            Logger.LogInfo("Cosmetics Radar v1.0.5 loaded successfully!");
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
        }

        private void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            // Drops references only; no LED GameObject is destroyed here. The slots are rebuilt by
            // the next map tool Start.
            ledInfos.Clear();
            blinkTimer = 0f;
        }

        /// <summary>
        /// Does nothing unless a level is running, RunManager's private restarting flag is false,
        /// and the game is single-player or this client is the Photon master. Any exception is
        /// logged and not rethrown.
        /// </summary>
        public static void QuickRerollLevel(bool newTheme)
        {
            try
            {
                if (RunManager.instance != null && SemiFunc.RunIsLevel())
                {
                    var traverse = Traverse.Create(RunManager.instance);
                    // Traverse reads the private field by name through reflection.
                    bool isRestarting = traverse.Field<bool>("restarting").Value;
                    
                    if (!isRestarting)
                    {
                        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
                        {
                            if (DebugCommandHandler.instance != null)
                            {
                                var handlerTrav = Traverse.Create(DebugCommandHandler.instance);
                                // Runs the debug handler's private reset before the level change,
                                // then its success effect. Both are skipped when no handler
                                // exists.
                                handlerTrav.Method("ResetLevelProgress").GetValue();
                                handlerTrav.Method("CommandSuccessEffect").GetValue();
                            }

                            if (newTheme)
                            {
                                // true picks a fresh run level.
                                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                            }
                            else
                            {
                                // false reloads the current scene. Outside the tutorial it then
                                // clears gameOver and runs the scene-switch hook.
                                RunManager.instance.RestartScene();
                                if (!SemiFunc.RunIsTutorial())
                                {
                                    traverse.Field("gameOver").SetValue(false);
                                    SemiFunc.OnSceneSwitch(false, false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[Cosmetics Radar] Quick restart error: " + ex);
            }
        }

        /// <summary>
        /// Runs every frame: it hides or shows all LEDs, binds newly spawned cosmetics to empty
        /// slots, then sets each LED's emission from its slot's state.
        /// </summary>
        private void Update()
        {
            // When disabled, the LEDs are only deactivated; their emission and blinkTimer are left
            // as they were.
            if (!RadarEnabled.Value)
            {
                foreach (var info in ledInfos)
                {
                    if (info.ledObject != null && info.ledObject.activeSelf)
                    {
                        info.ledObject.SetActive(false);
                    }
                }
                return;
            }
            PlayerAvatar playerAvatar = null;
            if (PlayerController.instance != null)
            {
                playerAvatar = PlayerController.instance.playerAvatarScript;
            }

            // Without a local avatar the LEDs keep their last visibility and emission.
            if (playerAvatar == null) return;

            bool isLevel = SemiFunc.RunIsLevel();
            
            // Check if map tool is actually being held/opened
            bool mapToolActive = false;
            if (MapToolController.instance != null)
            {
                try {
                    // If reading the private Active field throws, the tool is treated as closed.
                    mapToolActive = Traverse.Create(MapToolController.instance).Field<bool>("Active").Value;
                } catch { }
            }

            // LEDs show only inside a level and while the map tool is open.
            bool showLeds = isLevel && mapToolActive;

            // Toggle visibility of the LEDs
            foreach (var info in ledInfos)
            {
                if (info.ledObject != null && info.ledObject.activeSelf != showLeds)
                {
                    info.ledObject.SetActive(showLeds);
                }
            }

            if (!showLeds)
            {
                // Hidden LEDs are also set to black emission, so nothing glows while they are
                // reactivated.
                blinkTimer = 0f;
                // Turn off emission
                foreach (var info in ledInfos)
                {
                    if (info.ledMaterial != null)
                    {
                        info.ledMaterial.SetColor("_EmissionColor", Color.black);
                    }
                }
                return;
            }

            // Dynamically synchronize new/respawned cosmetic world objects
            if (RoundDirector.instance != null && RoundDirector.instance.cosmeticWorldObjects != null)
            {
                var list = RoundDirector.instance.cosmeticWorldObjects;
                // Only indices below both the director's list length and the slot count are
                // checked; cosmetics past the slot count stay untracked. This step does not reset
                // isExtracted or isDestroyed on the slot it fills.
                for (int i = 0; i < list.Count; i++)
                {
                    var cwo = list[i];
                    // Slots are matched by index to the director's list, and only empty slots are
                    // filled with a cosmetic no other slot tracks, so a bound slot is never
                    // reassigned here and no cosmetic is bound twice.
                    if (cwo != null && i < ledInfos.Count && ledInfos[i].cosmeticWorldObject == null
                        && !ledInfos.Exists(x => x.cosmeticWorldObject == cwo))
                    {
                        // New object spawned (respawn), bind it
                        ledInfos[i].cosmeticWorldObject = cwo;
                        try
                        {
                            // A clear or black default colour leaves the slot's previous colour,
                            // white by default.
                            Color c = Traverse.Create(cwo).Field<Color>("blinkMaterialDefault").Value;
                            if (c != Color.clear && c != Color.black)
                            {
                                ledInfos[i].color = c;
                            }
                        }
                        catch { }
                    }
                }
            }

            // Advances only on frames where the LEDs are shown.
            blinkTimer += Time.deltaTime;

            Vector3 playerPos = playerAvatar.transform.position;
            float distMax = DetectionDistanceMax.Value;
            float distMin = DetectionDistanceMin.Value;

            foreach (var info in ledInfos)
            {
                // Slots without a material are skipped entirely.
                if (info.ledMaterial == null) continue;

                Color ledEmissionColor = Color.black;

                // Priority is extracted, then destroyed, then distance blinking. An alive slot
                // with no bound cosmetic stays black.
                if (info.isExtracted)
                {
                    ledEmissionColor = info.color;
                }
                else if (info.isDestroyed)
                {
                    // Static solid red
                    ledEmissionColor = Color.red;
                }
                else
                {
                    // Alive cosmetic, detect physical distance
                    if (info.cosmeticWorldObject != null)
                    {
                        // With the defaults 30 and 5, a distance of 17.5 gives factor 0.5 and
                        // 1.875 blinks per second. A distance of 40 clamps to factor 0 and 1 blink
                        // per second, and 2 clamps to factor 1 and 2.75.
                        float dist = Vector3.Distance(playerPos, info.cosmeticWorldObject.transform.position);
                        
                        // Calculate blink frequency based on distance
                        // Remap distance to interpolation factor:
                        // factor = 0 when dist >= distMax (Slow blink frequency)
                        // factor = 1 when dist <= distMin (Fast blink frequency)
                        float factor = Mathf.InverseLerp(distMax, distMin, dist);

                        // Blink frequencies to create a pulsing alarm-clock rhythm:
                        // Slow: 1.0 cycle / second
                        // Fast: 2.75 cycles / second
                        float freq = Mathf.Lerp(1.0f, 2.75f, factor);
                        
                        // Sine wave oscillating between -1 and 1.
                        // We map it to a clean 0-1 factor and use SmoothStep to make it snap and cluster beautifully!
                        float sine = Mathf.Sin(blinkTimer * freq * Mathf.PI * 2.0f);
                        // A sine of -1, 0 or 1 maps to 0, 0.5 or 1. SmoothStep flattens the ends,
                        // so the LED lingers fully off and fully on.
                        float blinkFactor = Mathf.SmoothStep(0f, 1f, (sine + 1f) * 0.5f);
                        
                        // Blink between pure black (LED off) and exact color (LED on).
                        ledEmissionColor = info.color * blinkFactor;
                    }
                }

                // Written every frame for every slot that has a material, which overrides any
                // emission set elsewhere.
                info.ledMaterial.SetColor("_EmissionColor", ledEmissionColor);
            }
        }
    }

    // Patch MapToolController.Start to dynamically spawn an LED indicator for EACH cosmetic object
    [HarmonyPatch(typeof(MapToolController), "Start")]
    public static class Patch_MapToolController_Start
    {
        /// <summary>
        /// Rebuilds the LED slots whenever a map tool starts, then pairs them with cosmetics
        /// already in the scene.
        /// </summary>
        public static void Postfix(MapToolController __instance)
        {
            if (__instance == null) return;

            // In multiplayer, only the locally owned map tool gets LEDs; a tool without a
            // PhotonView still proceeds.
            if (GameManager.Multiplayer())
            {
                PhotonView pv = __instance.GetComponent<PhotonView>();
                if (pv != null && !pv.IsMine)
                {
                    return;
                }
            }

            try
            {
                // Existing slots are dropped without destroying their old LED objects.
                CosmeticsRadarPlugin.ledInfos.Clear();

                // The LEDs are parented to the private display spring transform when it exists,
                // otherwise to the tool itself.
                Transform parentTransform = Traverse.Create(__instance).Field<Transform>("displaySpringTransform").Value;
                if (parentTransform == null)
                {
                    parentTransform = __instance.transform;
                }

                // Get reference LED - L
                Transform originalLedLeft = parentTransform.Find("LED - L");
                GameObject originalLedObj = originalLedLeft != null ? originalLedLeft.gameObject : null;
                Renderer originalRenderer = originalLedObj != null ? originalLedObj.GetComponent<Renderer>() : null;

                // Calculate max trackable cosmetics with a safety buffer (max + 1, clamped to a maximum of 8)
                int count = 5; // default fallback
                // Defaults to 5 slots when no director exists. A loop maximum of 3 gives 4 slots,
                // and 10 is clamped to 8.
                if (ValuableDirector.instance != null)
                {
                    count = ValuableDirector.instance.cosmeticWorldObjectsLevelLoopsMax + 1;
                }
                count = Mathf.Clamp(count, 1, 8);

                // Setup vertical stacking pitch
                float pitch = 0.025f;
                // Centres the column on z = 0.10. For example, 4 slots give baseZ 0.1375 and LEDs
                // at 0.1375, 0.1125, 0.0875 and 0.0625.
                float baseZ = 0.10f + (count - 1) * pitch * 0.5f;

                // Falls back to the config default if Awake has not bound the entry.
                float xOffset = CosmeticsRadarPlugin.LedXOffset != null ? CosmeticsRadarPlugin.LedXOffset.Value : -0.0685f;

                for (int i = 0; i < count; i++)
                {
                    GameObject ledObj;
                    Material ledMat;
                    if (originalLedObj != null && originalRenderer != null)
                    {
                        // Clones the existing left LED, with its components and children, under
                        // the same parent, keeping local coordinates.
                        ledObj = GameObject.Instantiate(originalLedObj, parentTransform, false);
                        ledObj.name = "Left Side LED - Cosmetics Indicator " + (i + 1);

                        // Give it its own material instance to avoid changing emission on ALL LEDs
                        ledMat = GameObject.Instantiate(originalRenderer.material);
                        ledMat.name = "Dirt Finder - LED Cosmetics Indicator " + (i + 1);
                        // A black base colour lets only the emission show as light.
                        ledMat.SetColor("_Color", Color.black);
                        ledMat.SetColor("_EmissionColor", Color.black);

                        Renderer ledRenderer = ledObj.GetComponent<Renderer>();
                        if (ledRenderer != null)
                        {
                            ledRenderer.material = ledMat;
                        }

                        // The clone's local position is overwritten with this slot's place in the
                        // column.
                        ledObj.transform.localScale = originalLedObj.transform.localScale;
                        ledObj.transform.localPosition = new Vector3(xOffset, 0f, baseZ - i * pitch);
                    }
                    else
                    {
                        // Fallback to primitive sphere
                        ledObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        // Used when the reference LED or its renderer is missing.
                        ledObj.name = "CosmeticsRadar_LED_" + i;
                        ledObj.transform.SetParent(parentTransform, false);

                        Collider col = ledObj.GetComponent<Collider>();
                        // Removes the sphere's default collider so the indicator does not collide
                        // with anything.
                        if (col != null) UnityEngine.Object.Destroy(col);

                        ledMat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
                        // Emission must be enabled by keyword for _EmissionColor to light the
                        // sphere.
                        ledMat.EnableKeyword("_EMISSION");
                        ledMat.SetColor("_Color", Color.black);
                        ledMat.SetColor("_EmissionColor", Color.black);

                        Renderer ledRenderer = ledObj.GetComponent<Renderer>();
                        if (ledRenderer != null) ledRenderer.material = ledMat;

                        // The size is chosen by hand, since there is no reference LED scale to
                        // copy.
                        ledObj.transform.localScale = new Vector3(0.012f, 0.012f, 0.012f);
                        ledObj.transform.localPosition = new Vector3(xOffset, 0f, baseZ - i * pitch);
                    }

                    // Register LED info
                    CosmeticsRadarPlugin.CosmeticLEDInfo info = new CosmeticsRadarPlugin.CosmeticLEDInfo();
                    info.ledObject = ledObj;
                    info.ledMaterial = ledMat;
                    // The slot starts unbound, with white colour and both flags false.
                    CosmeticsRadarPlugin.ledInfos.Add(info);
                }

                // Pair active cosmetics in current scene with LED infos
                CosmeticWorldObject[] existingCosmetics = UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>();
                if (existingCosmetics != null)
                {
                    // Counts only non-null cosmetics. Pairing follows the order FindObjectsOfType
                    // returns, and cosmetics beyond the slot count stay unbound.
                    int idx = 0;
                    foreach (var cwo in existingCosmetics)
                    {
                        if (cwo != null && idx < CosmeticsRadarPlugin.ledInfos.Count)
                        {
                            CosmeticsRadarPlugin.ledInfos[idx].cosmeticWorldObject = cwo;
                            // This read is not separately guarded, so a failure stops the
                            // remaining pairing and is logged by the outer catch.
                            Color c = Traverse.Create(cwo).Field<Color>("blinkMaterialDefault").Value;
                            if (c != Color.clear && c != Color.black)
                            {
                                CosmeticsRadarPlugin.ledInfos[idx].color = c;
                            }
                            idx++;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // On any failure the slots built so far are kept.
                Debug.LogError("[Cosmetics Radar] Failed to initialize map LEDs: " + ex);
            }
        }
    }

    // Patch CosmeticWorldObject.Start to pair newly loaded cosmetic world objects with LED infos
    [HarmonyPatch(typeof(CosmeticWorldObject), "Start")]
    public static class Patch_CosmeticWorldObject_Start
    {
        /// <summary>
        /// Harmony injects the private blinkMaterialDefault field through the triple-underscore
        /// parameter.
        /// </summary>
        public static void Postfix(CosmeticWorldObject __instance, Color ___blinkMaterialDefault)
        {
            // Binds the starting cosmetic to the first slot that is empty or already holds it. If
            // there are no slots yet, nothing happens, and the map tool's pairing picks it up
            // later.
            if (__instance == null) return;

            try
            {
                foreach (var info in CosmeticsRadarPlugin.ledInfos)
                {
                    if (info.cosmeticWorldObject == null || info.cosmeticWorldObject == __instance)
                    {
                        info.cosmeticWorldObject = __instance;
                        // The colour is copied as-is, even if it is black or clear, and both state
                        // flags are reset for the rebound slot.
                        info.color = ___blinkMaterialDefault;
                        info.isExtracted = false;
                        info.isDestroyed = false;
                        // Stops after one slot, so a cosmetic is bound at most once here.
                        break;
                    }
                }
            }
            catch (Exception) {}
        }
    }

    // Patch CosmeticWorldObject.ExtractRPC to mark as extracted
    [HarmonyPatch(typeof(CosmeticWorldObject), "ExtractRPC")]
    public static class Patch_CosmeticWorldObject_ExtractRPC
    {
        /// <summary>
        /// Flags the slot bound to this cosmetic so Update shows its colour steadily. An untracked
        /// cosmetic changes nothing.
        /// </summary>
        public static void Postfix(CosmeticWorldObject __instance)
        {
            if (__instance == null) return;

            try
            {
                foreach (var info in CosmeticsRadarPlugin.ledInfos)
                {
                    if (info.cosmeticWorldObject == __instance)
                    {
                        info.isExtracted = true;
                        break;
                    }
                }
            }
            catch (Exception) {}
        }
    }

    // Patch PhysGrabObject.DestroyPhysGrabObject to catch tools shattering the cosmetics physically
    [HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObject")]
    public static class Patch_PhysGrabObject_DestroyPhysGrabObject
    {
        /// <summary>
        /// Flags the slot of a destroyed cosmetic as red. Update's destroyed branch does not need
        /// the object reference, which later reads as null.
        /// </summary>
        public static void Postfix(PhysGrabObject __instance)
        {
            if (__instance == null) return;

            try
            {
                // The cosmetic component is looked up on the grab object first, then on its
                // parents.
                CosmeticWorldObject cwo = __instance.GetComponent<CosmeticWorldObject>();
                if (cwo == null)
                {
                    cwo = __instance.GetComponentInParent<CosmeticWorldObject>();
                }

                if (cwo != null)
                {
                    foreach (var info in CosmeticsRadarPlugin.ledInfos)
                    {
                        if (info.cosmeticWorldObject == cwo)
                        {
                            info.isDestroyed = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception) {}
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSend")]
    public static class Patch_PlayerAvatar_ChatMessageSend
    {
        /// <summary>
        /// Returning false skips the game's ChatMessageSend, so a matched command is never sent as
        /// chat. Returning true lets other messages through.
        /// </summary>
        public static bool Prefix(PlayerAvatar __instance, string _message)
        {
            if (string.IsNullOrEmpty(_message)) return true;
            // Matching is exact after trimming and lower-casing, so "/level refresh" needs exactly
            // one inner space.
            string msg = _message.Trim().ToLowerInvariant();

            // Reroll commands
            if (msg == "/reroll" || msg == "/restart" || msg == "/rr" || msg == "/refresh" || msg == "/level refresh")
            {
                // The message is swallowed even when QuickRerollLevel's own checks make it do
                // nothing, for example on a non-master client.
                CosmeticsRadarPlugin.QuickRerollLevel(false);
                return false;
            }
            if (msg == "/random" || msg == "/level random")
            {
                CosmeticsRadarPlugin.QuickRerollLevel(true);
                return false;
            }
            return true;
        }
    }
}
