/*
 * Adds an aiming mode to the game: a BepInEx plugin that hooks game methods with Harmony and
 * reaches its optional companion plugins by reflection. A persistent driver object calls Tick,
 * LateTick, Draw and Focus each frame. Tick decides from the aim key, the hold setting and the
 * block checks whether aiming is applied, and it hides both the system cursor and the game's
 * virtual cursor. While aiming is applied, the camera prefix turns mouse deltas into a yaw, which
 * it writes into the camera-turn plugin, and into a vertical lift of the reticle; the
 * mouse-location postfix then returns the world point under the reticle, and OnGUI draws the
 * crosshair and ring. The static field active is the one link every static patch and callback uses
 * to reach the live instance, and every path out of aiming runs through Stop or ReleaseForUi,
 * which restore the cursor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using Cleverous.VaultInventory;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace GarreRel.FateAiming;

// FATE Aiming mode: the aim key hides the cursor and shows a reticle. Horizontal mouse
// movement turns the camera through FATE Camera Turn, vertical movement lifts the reticle;
// WASD still drives the player.
[BepInPlugin(Guid, "FATE Aiming", "0.5.6")]
[BepInDependency("partghost.fate.wasd")]
[BepInDependency("partghost.fate.cameraturn")]
[BepInDependency("zombieghost.rebind", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zombieghost.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class AimingPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Identifies the plugin to BepInEx, names the Harmony instance, and is the id passed when
    /// registering with the rebind and menu plugins.
    /// </summary>
    public const string Guid = "garrerel.fate.aiming";
    /// <summary>
    /// World units along the aim ray: the raycast length in Location.
    /// </summary>
    const float MaxRange = 100f;

    /// <summary>
    /// The one live instance. Awake sets it only when the plugin is enabled, and Shutdown clears
    /// it. Every static patch and callback copies it into a local once and returns early on null,
    /// so none of them touch a half torn-down plugin.
    /// </summary>
    static AimingPlugin active;

    /// <summary>
    /// Per-frame callbacks live on their own persistent GameObject rather than on the plugin. Each
    /// call reads active once, so a Shutdown between frames only turns that call into a no-op.
    /// </summary>
    sealed class Driver : MonoBehaviour
    {
        void Update()
        {
            active?.Tick();
        }

        void LateUpdate()
        {
            active?.LateTick();
        }

        void OnGUI()
        {
            active?.Draw();
        }

        void OnApplicationFocus(bool focused)
        {
            active?.Focus(focused);
        }
    }

    /// <summary>
    /// Caches only successful lookups, keyed by full type name. A miss is never stored, so a later
    /// call for the same name scans all loaded assemblies again, which lets a plugin that loads
    /// later still be found.
    /// </summary>
    static readonly Dictionary<string, Type> foundTypes = new Dictionary<string, Type>(StringComparer.Ordinal);

    Harmony harmony;
    /// <summary>
    /// attack and interact are created only when SeparateActionButtons is on at startup; otherwise
    /// they stay null, and every reader checks for that.
    /// </summary>
    InputAction toggle, attack, interact;
    /// <summary>
    /// The handle the rebind plugin returns; once it is non-null, EnsureRebind stops retrying.
    /// </summary>
    object provider;
    ConfigEntry<bool> modEnabled, hold, separate, clickToWalk, invertVertical, bindingMigrated, debug;
    ConfigEntry<string> binding, attackBinding, interactBinding;
    ConfigEntry<float> yawSpeed, verticalSpeed, reticleSize, reticleRotation, reticleOpacity;
    ConfigEntry<float> ringOpacity, ringThickness, ringScale;
    ConfigEntry<float> crosshairRed, crosshairGreen, crosshairBlue;
    ConfigEntry<float> ringRed, ringGreen, ringBlue;
    // Marks that RingThickness was converted from pixels to a share of the ring radius.
    ConfigEntry<bool> ringThicknessMigrated;
    Driver driver;
    /// <summary>
    /// Toggle-mode state: each unblocked press flips it, and a connected controller, a scene load
    /// or losing focus clears it. Hold mode ignores it.
    /// </summary>
    bool armed;
    /// <summary>
    /// True from StartAiming until Stop or ReleaseForUi. Every patch acts only while it is set.
    /// </summary>
    bool applied;
    /// <summary>
    /// Set only while RestoreGameCursor is calling into the cursor manager, so that CursorRequest
    /// ignores requests made during the restore.
    /// </summary>
    bool restoring;
    /// <summary>
    /// yaw is the camera heading in degrees, kept within [-180, 180). reticleY holds NaN until the
    /// first StartAiming. aimUp is the reticle's lift in pixels above screen centre, never
    /// negative.
    /// </summary>
    float yaw, reticleY = float.NaN, aimUp;
    /// <summary>
    /// lastX and lastY are the point the pointer was last warped to, and deltas are measured from
    /// it; lastDx and lastDy only feed the diagnostics log.
    /// </summary>
    float lastX, lastY, lastDx, lastDy;
    /// <summary>
    /// Frames left in which Track re-centres the pointer and throws the movement away. It is set to
    /// 3 on start and again on every change of lock mode.
    /// </summary>
    int settle;
    CursorLockMode lastLock;
    float nextReport;
    /// <summary>
    /// Counters for the diagnostics log: calls of the camera prefix, the click-move prefix and the
    /// location postfix, and moves dropped by GateMoveDestination.
    /// </summary>
    int camHits, clickHits, locHits, moveGates;
    float reticleX;
    /// <summary>
    /// The interactable under the reticle, captured by Targets and read by the separate Interact
    /// button.
    /// </summary>
    InteractableSceneObject hover;
    /// <summary>
    /// True only during AttackTarget's own attack calls, so GateAttack lets those through and stops
    /// click-driven attacks.
    /// </summary>
    bool selfAttack;
    /// <summary>
    /// True between the prefix and the postfix around ParseClickToMove, so GateMoveDestination can
    /// tell a click-driven move from every other caller.
    /// </summary>
    bool clickMove;
    /// <summary>
    /// Seconds left in which LateTick keeps the virtual cursor on the pointer after aiming ends.
    /// </summary>
    float releasePin;
    /// <summary>
    /// The controller state last logged, so the connect and disconnect messages appear once per
    /// change, not once per frame.
    /// </summary>
    static bool controllerSeen;
    static Texture2D pixel;
    // The outer ring is one texture, rebuilt only when its thickness changes.
    static Texture2D ringTexture;
    /// <summary>
    /// The steps value the cached ring texture was built for; DrawRing compares it to decide
    /// whether to rebuild.
    /// </summary>
    static int ringTextureThickness;

    /// <summary>
    /// Binds every setting, runs two one-time config migrations, creates the input actions,
    /// installs the patches and registers with the optional plugins. When Enabled is off it returns
    /// before active is set, so no driver is created, nothing is patched and every later callback
    /// has nothing to act on.
    /// </summary>
    void Awake()
    {
        modEnabled = Config.Bind("Aiming", "Enabled", true,
            "Enable target aiming mode. Requires FATE WASD and FATE Camera Turn.");
        if (!modEnabled.Value) return;
        active = this;
        hold = Config.Bind("Aiming", "HoldToAim", false,
            "Checked: hold the key to aim. Unchecked: the key toggles aiming on and off.");
        binding = Config.Bind("Aiming", "Binding", "<Mouse>/middleButton",
            "Aim key when FATE Rebind is not installed. FATE Rebind exposes it as 'Toggle aiming mode'.");
        bindingMigrated = Config.Bind("Internal", "BindingMigrated", false,
            "Internal marker. Leave checked: it records that the default aim key was moved to the middle mouse button.");
        // Runs once per config file. The marker is set whether or not the key was moved, so a user
        // who picks the old default key again later keeps it.
        if (!bindingMigrated.Value)
        {
            // Anyone on the old default gets the new default; a changed key is theirs to keep.
            if (binding.Value == "<Keyboard>/leftAlt") binding.Value = "<Mouse>/middleButton";
            bindingMigrated.Value = true;
        }

        yawSpeed = Config.Bind("Aiming", "MouseSensitivity", 0.25f,
            new ConfigDescription("Camera degrees per pixel of horizontal mouse movement.",
                new AcceptableValueRange<float>(0.02f, 3f)));
        verticalSpeed = Config.Bind("Aiming", "VerticalSensitivity", 0.6f,
            new ConfigDescription("Reticle pixels per pixel of vertical mouse movement.",
                new AcceptableValueRange<float>(0.1f, 3f)));
        reticleSize = Config.Bind("Aiming", "ReticleSize", 1f,
            new ConfigDescription("Reticle scale.", new AcceptableValueRange<float>(0.5f, 3f)));
        reticleRotation = Config.Bind("Reticle", "Rotation", 0f,
            new ConfigDescription("Crosshair rotation in degrees.", new AcceptableValueRange<float>(-180f, 180f)));
        reticleOpacity = Config.Bind("Reticle", "Opacity", 1f,
            new ConfigDescription("Crosshair opacity.", new AcceptableValueRange<float>(0.05f, 1f)));
        ringOpacity = Config.Bind("Reticle", "RingOpacity", 0.6f,
            new ConfigDescription("Outer ring opacity. Set to 0 to hide the ring.", new AcceptableValueRange<float>(0f, 1f)));
        ringThickness = Config.Bind("Reticle", "RingThickness", 0.1f,
            "Outer ring thickness as a share of the ring radius, 0.01 to 1. 1 fills the circle completely.");
        ringThicknessMigrated = Config.Bind("Internal", "RingThicknessMigrated", false,
            "Internal marker. Leave checked: it records that RingThickness was converted from pixels to a share of the radius.");
        // Example: a stored 3 (pixels) becomes 3 / 20 = 0.15 of the radius, and a stored 40
        // becomes 2, which clamps to 1. A stored 0.1 is already a share and is left alone.
        if (!ringThicknessMigrated.Value)
        {
            // A value above 1 is a leftover pixel count. Dividing by the default
            // ring radius of about 20px keeps roughly the thickness the user had.
            if (ringThickness.Value > 1f) ringThickness.Value = Mathf.Clamp(ringThickness.Value / 20f, 0.01f, 1f);
            ringThicknessMigrated.Value = true;
        }
        crosshairRed = Config.Bind("Reticle", "CrosshairRed", 1f, Amount("Red amount of the crosshair, 0 to 1."));
        crosshairGreen = Config.Bind("Reticle", "CrosshairGreen", 0.86f, Amount("Green amount of the crosshair, 0 to 1."));
        crosshairBlue = Config.Bind("Reticle", "CrosshairBlue", 0.55f, Amount("Blue amount of the crosshair, 0 to 1."));
        ringRed = Config.Bind("Reticle", "RingRed", 1f, Amount("Red amount of the circle, 0 to 1."));
        ringGreen = Config.Bind("Reticle", "RingGreen", 0.86f, Amount("Green amount of the circle, 0 to 1."));
        ringBlue = Config.Bind("Reticle", "RingBlue", 0.55f, Amount("Blue amount of the circle, 0 to 1."));
        ringScale = Config.Bind("Reticle", "RingScale", 1.6f,
            new ConfigDescription("Outer ring size relative to the crosshair.", new AcceptableValueRange<float>(1f, 4f)));
        invertVertical = Config.Bind("Aiming", "InvertVertical", false,
            "Checked: moving the mouse up lowers the reticle (inverted aim). Unchecked: moving the mouse up raises it.");
        separate = Config.Bind("Aiming", "SeparateActionButtons", false,
            "Checked: Attack and Interact use their own buttons. Unchecked: the game's single context-sensitive click does both.");
        attackBinding = Config.Bind("Aiming", "AttackBinding", "<Mouse>/leftButton",
            "Attack button used when actions are separated. FATE Rebind overrides it when installed.");
        interactBinding = Config.Bind("Aiming", "InteractBinding", "<Keyboard>/e",
            "Interact button used when actions are separated. FATE Rebind overrides it when installed.");
        clickToWalk = Config.Bind("Controls", "ClickToWalk", false,
            "Checked: the mouse may walk the player, as in the unmodded game. Unchecked: clicks still select, attack and interact, but never move the player. The walk a click asks for is dropped before it reaches the player, so clicking the hotbar, the spell wheel or any menu leaves movement alone.");
        debug = Config.Bind("Aiming", "Diagnostics", true,
            "Log aiming state to the BepInEx log every couple of seconds and on every aim-key press. Turn off once aiming works.");

        // The binding path is read from the config only here; a later change to Binding in the
        // file is not picked up while the game runs.
        toggle = new InputAction("aim.toggle", InputActionType.Button, binding.Value);
        toggle.Enable();
        // The separate buttons, and the two patches for them further down, are decided once at
        // startup. Changing the setting later neither creates nor removes them, although the
        // patches still check it on every call.
        if (separate.Value)
        {
            attack = new InputAction("aim.attack", InputActionType.Button, attackBinding.Value);
            interact = new InputAction("aim.interact", InputActionType.Button, interactBinding.Value);
            attack.Enable();
            interact.Enable();
        }

        // Each Patch call below only warns when its target method is missing or patching fails, so
        // the plugin still loads, with that one feature off.
        harmony = new Harmony(Guid);
        EnsureDriver();
        // Harmony runs higher-priority prefixes first; at 600 (High) this prefix runs ahead of
        // Normal (400) prefixes on the same method.
        Patch(AccessTools.Method(typeof(ProdigyCamera), "UpdateCameraRotation"), nameof(Camera), null, 600);
        Patch(AccessTools.Method(typeof(MiniMapIconUI), "LateUpdate"), null, nameof(Minimap), 200);
        // Postfix that overwrites the method's result while aiming; postfixes of lower priority on
        // the same method run after it and see the reticle point.
        Patch(AccessTools.Method(typeof(InputBroker), "GetMouseLocation"), null, nameof(Location), 400);
        // The prefix and the postfix bracket the click handler, so clickMove is true only while it
        // runs.
        Patch(AccessTools.Method(typeof(InputBroker), "ParseClickToMove"),
            nameof(BeforeClickMove), nameof(AfterClickMove), 200);
        // MoveDestination is null when no SetMoveDestination(Vector3) exists; Patch then logs a
        // warning and skips it.
        Patch(MoveDestination, nameof(GateMoveDestination), null, 600);
        // Watches the game's requests to show or hide the cursor while aiming.
        Patch(AccessTools.Method(typeof(CursorManager), "SetCursorVisible"), nameof(CursorRequest),
            null, 400);
        // Skips the per-frame cursor tick while aiming.
        Patch(AccessTools.Method(typeof(CursorManager), "InputTick"), nameof(SkipCursorTick),
            null, 400);
        if (separate.Value)
        {
            Patch(AccessTools.Method(typeof(InputBroker), "UpdateClickToMoveTargets"),
                null, nameof(Targets), 400);
            // Type.EmptyTypes selects the parameterless StartAttack overload, the same one
            // AttackTarget calls.
            Patch(AccessTools.Method(typeof(Player), "StartAttack", Type.EmptyTypes), nameof(GateAttack), null, 400);
        }

        // Both registrations are tried once here; Tick then retries them every two seconds until
        // each succeeds.
        EnsureRebind();
        EnsureModMenu();
        SceneManager.sceneLoaded += OnSceneLoaded;
        Logger.LogInfo("FATE Aiming 0.5.6 ready; WASD and Camera Turn required and present." +
            (ControllerConnected() ? " A controller is connected, so aiming stays off until it is unplugged." : ""));
    }

    /// <summary>
    /// Wraps Harmony.Patch so that a missing target or a patching exception only logs a warning.
    /// prefix and postfix are names of static methods on this class, and both get the same
    /// priority.
    /// </summary>
    void Patch(MethodInfo target, string prefix = null, string postfix = null, int priority = Priority.Normal)
    {
        if (target == null)
        {
            Logger.LogWarning("A game method FATE Aiming uses is missing; one feature is off.");
            return;
        }

        try
        {
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(AimingPlugin), prefix) { priority = priority },
                postfix == null ? null : new HarmonyMethod(typeof(AimingPlugin), postfix) { priority = priority });
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not patch {target.DeclaringType.Name}.{target.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the driver at most once while it lives. Unity's null comparison treats a destroyed
    /// object as null, so a driver destroyed with its scene fails the check and is created again on
    /// the next scene load.
    /// </summary>
    void EnsureDriver()
    {
        if (driver != null) return;
        var host = new GameObject("FATE.AimDriver");
        DontDestroyOnLoad(host);
        driver = host.AddComponent<Driver>();
        Logger.LogInfo("Aiming driver attached; per-frame update running.");
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // applied, not armed, is checked here, because only an applied aim has a hidden cursor to
        // restore.
        if (applied)
        {
            // The scene changed under us; put the cursor back as it was.
            Stop();
        }
        armed = false;                      // no aiming carried into the new scene
        EnsureDriver();
    }

    // Registered lazily because the provider mod may load after us, and NOT cached
    // when absent: a negative result must be re-checkable or Rebind stays invisible
    // for the whole session after one early miss.
    void EnsureRebind()
    {
        // Once registered, no more lookups are made.
        if (provider != null) return;
        if (Time.unscaledTime < nextRebindRegister) return;
        // Throttle: at most one attempt every two seconds while unregistered. A failed attempt
        // that throws pushes the next try out to 30 seconds.
        nextRebindRegister = Time.unscaledTime + 2f;
        RegisterRebind();
    }

    void RegisterRebind()
    {
        // Returns without setting provider when the rebind plugin is not loaded yet, so
        // EnsureRebind keeps retrying.
        var api = FindType("ZombieGhost.Rebind.RebindApi");
        if (api == null) return;
        try
        {
            // Looked up by its exact (string, string) signature; an overload with any other
            // signature counts as absent.
            var register = api.GetMethod("RegisterProvider", new[] { typeof(string), typeof(string) });
            if (register == null) return;
            provider = register.Invoke(null, new object[] { Guid, "FATE Aiming" });
            var method = provider.GetType().GetMethod("RegisterAction");
            // The InputAction objects themselves are handed over, not their binding paths. The
            // fifth argument is always null here.
            method?.Invoke(provider, new object[] { "aim.toggle", toggle, "Toggle aiming mode", "Aiming", null });
            if (separate.Value)
            {
                method?.Invoke(provider, new object[] { "aim.attack", attack, "Attack (aiming)", "Combat", null });
                method?.Invoke(provider, new object[] { "aim.interact", interact, "Interact (aiming)", "Combat", null });
            }
            Logger.LogInfo("FATE Aiming registered its aim key with FATE Rebind.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("FATE Rebind registration skipped: " + ex.Message);
            // provider is cleared even when RegisterProvider succeeded and a later call threw, so
            // the whole registration is repeated after 30 seconds.
            provider = null;
            nextRebindRegister = Time.unscaledTime + 30f;
        }
    }

    // --- Mod Menu registration ------------------------------------------------------------

    object menuModule;
    /// <summary>
    /// Earliest unscaled time for the next menu registration attempt, on the same two-second and
    /// thirty-second schedule as the rebind retry.
    /// </summary>
    float nextMenuRegister;

    void EnsureModMenu()
    {
        if (menuModule != null) return;
        if (Time.unscaledTime < nextMenuRegister) return;
        nextMenuRegister = Time.unscaledTime + 2f;
        RegisterModMenu();
    }

    void RegisterModMenu()
    {
        // No type means the menu plugin is not loaded yet; menuModule stays null, so the next Tick
        // retries.
        var api = FindType("ZombieGhost.ModMenu.ModMenuApi");
        if (api == null) return;
        try
        {
            var register = api.GetMethod("RegisterModule", new[] { typeof(string), typeof(string) });
            if (register == null) return;
            menuModule = register.Invoke(null, new object[] { Guid, "FATE Aiming" });
            var module = menuModule.GetType();

            // Older copies of the API have no RegisterToggle; the toggles are then skipped.
            var addToggle = module.GetMethod("RegisterToggle");
            if (addToggle != null)
            {
                // The getter and setter close over the config entries, so a change in the menu is
                // written straight into the config value, and the code reads it on its next use.
                addToggle.Invoke(menuModule, new object[]
                {
                    "aim.invert-vertical", "Invert up/down aim",
                    (Func<bool>)(() => invertVertical.Value), (Action<bool>)(value => invertVertical.Value = value), "Aim"
                });
                addToggle.Invoke(menuModule, new object[]
                {
                    "aim.hold", "Hold the key to aim",
                    (Func<bool>)(() => hold.Value), (Action<bool>)(value => hold.Value = value), "Aim"
                });
            }

            // Every reticle setting as a slider; a slider that fails is skipped on its own.
            var addSlider = module.GetMethod("RegisterSlider");
            if (addSlider == null)
            {
                Logger.LogWarning("Installed FATE Mod Menu has no RegisterSlider: update it to show the reticle sliders.");
            }
            else
            {
                // Each slider is added in its own try block, so one rejected slider does not stop
                // the rest or trigger the outer retry. The trailing null fills the registration
                // method's last parameter.
                void Slider(string id, string label, Func<float> get, Action<float> set,
                    float min, float max, float step, string category)
                {
                    try
                    {
                        addSlider.Invoke(menuModule, new object[]
                        {
                            id, label, get, set, min, max, step, category, null
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"FATE Mod Menu could not add the {id} slider: {ex.Message}");
                    }
                }

                // The min and max passed here match the AcceptableValueRange given in Awake for
                // each setting.
                Slider("reticle.rotation", "Rotation", () => reticleRotation.Value, value => reticleRotation.Value = value, -180f, 180f, 1f, "Crosshair");
                Slider("reticle.scale", "Crosshair scale", () => reticleSize.Value, value => reticleSize.Value = value, 0.5f, 3f, 0.05f, "Crosshair");
                Slider("reticle.opacity", "Crosshair opacity", () => reticleOpacity.Value, value => reticleOpacity.Value = value, 0.05f, 1f, 0.01f, "Crosshair");
                Slider("ring.opacity", "Circle opacity", () => ringOpacity.Value, value => ringOpacity.Value = value, 0f, 1f, 0.01f, "Circle");
                // Apart from the clamp in DrawRing, this 0.01 to 1 range is the only bound
                // RingThickness gets.
                Slider("ring.thickness", "Circle thickness", () => ringThickness.Value, value => ringThickness.Value = value, 0.01f, 1f, 0.01f, "Circle");
                Slider("ring.scale", "Circle size", () => ringScale.Value, value => ringScale.Value = value, 1f, 4f, 0.05f, "Circle");
            }

            var addColour = module.GetMethod("RegisterColor");
            if (addColour == null)
            {
                Logger.LogWarning("Installed FATE Mod Menu has no RegisterColor: update it to show the reticle colours.");
            }
            else
            {
                // Passes static method groups that read active on each call and fall back to white
                // after shutdown. An exception here, unlike one in a slider, reaches the outer
                // catch.
                addColour.Invoke(menuModule, new object[]
                {
                    "reticle.crosshair-colour", "Crosshair colour", (Func<Color>)CrosshairColour,
                    (Action<Color>)SetCrosshairColour, "Crosshair"
                });
                addColour.Invoke(menuModule, new object[]
                {
                    "ring.colour", "Circle colour", (Func<Color>)RingColour,
                    (Action<Color>)SetRingColour, "Circle"
                });
            }

            // An exception from AddPreview also reaches the outer catch, which clears menuModule
            // and repeats the whole registration after 30 seconds.
            AddPreview(module);
            Logger.LogInfo("FATE Aiming registered its reticle settings with FATE Mod Menu.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("FATE Mod Menu registration skipped: " + ex.Message);
            menuModule = null;
            nextMenuRegister = Time.unscaledTime + 30f;
        }
    }

    // Adds a preview of the reticle when the installed menu supports it.
    void AddPreview(Type module)
    {
        // Menus without RegisterPreview are not an error; the preview is simply left out.
        var register = module.GetMethod("RegisterPreview");
        if (register == null) return;
        register.Invoke(menuModule, new object[]
        {
            "reticle.preview", "What it looks like",
            (Func<Texture2D>)PreviewTexture, "Crosshair", 170f
        });
    }

    static ConfigDescription Amount(string description) =>
        new ConfigDescription(description, new AcceptableValueRange<float>(0f, 1f));

    /// <summary>
    /// Each channel is clamped again when read, so a hand-edited value outside 0 to 1 still gives a
    /// valid colour. Alpha is fixed at 1, and callers apply opacity themselves.
    /// </summary>
    static Color Colour(ConfigEntry<float> red, ConfigEntry<float> green, ConfigEntry<float> blue) =>
        new Color(Mathf.Clamp01(red.Value), Mathf.Clamp01(green.Value), Mathf.Clamp01(blue.Value), 1f);

    static Color CrosshairColour()
    {
        var plugin = active;
        return plugin == null ? Color.white : Colour(plugin.crosshairRed, plugin.crosshairGreen, plugin.crosshairBlue);
    }

    static Color RingColour()
    {
        var plugin = active;
        return plugin == null ? Color.white : Colour(plugin.ringRed, plugin.ringGreen, plugin.ringBlue);
    }

    /// <summary>
    /// The menu colour's alpha is dropped; only r, g and b are stored.
    /// </summary>
    static void SetCrosshairColour(Color value)
    {
        var plugin = active;
        if (plugin == null) return;
        plugin.crosshairRed.Value = value.r;
        plugin.crosshairGreen.Value = value.g;
        plugin.crosshairBlue.Value = value.b;
    }

    static void SetRingColour(Color value)
    {
        var plugin = active;
        if (plugin == null) return;
        plugin.ringRed.Value = value.r;
        plugin.ringGreen.Value = value.g;
        plugin.ringBlue.Value = value.b;
    }

    // The Mod Menu preview image, rendered by ReticlePreview from the current settings.
    // The key lists every setting, so a changed setting yields a new image.
    static Texture2D PreviewTexture()
    {
        var plugin = active;
        if (plugin == null) return null;
        // Colour channels are joined with '/' and settings with '|'. With the defaults the key
        // contains "|1|1|0|" for opacity, size and rotation, so moving Rotation to 45 gives
        // "|1|1|45|", a different key.
        var key = plugin.crosshairRed.Value + "/" + plugin.crosshairGreen.Value + "/" + plugin.crosshairBlue.Value + "|" +
                  plugin.reticleOpacity.Value + "|" + plugin.reticleSize.Value + "|" + plugin.reticleRotation.Value + "|" +
                  plugin.ringRed.Value + "/" + plugin.ringGreen.Value + "/" + plugin.ringBlue.Value + "|" +
                  plugin.ringOpacity.Value + "|" + plugin.ringThickness.Value + "|" + plugin.ringScale.Value;
        return ReticlePreview.Render(key, plugin.reticleRotation.Value, plugin.reticleSize.Value,
            CrosshairColour(), plugin.reticleOpacity.Value, plugin.ringScale.Value, RingColour(),
            plugin.ringOpacity.Value, plugin.ringThickness.Value);
    }

    /// <summary>
    /// Runs every frame from the driver's Update. The order matters: retries and the controller
    /// check come first, then the block test, then the key press is read once and used for both the
    /// log and the toggle, and only after that is aiming started or stopped.
    /// </summary>
    void Tick()
    {
        // Enabled is read again every frame, so switching it off ends any active aim and skips all
        // further work here.
        if (!modEnabled.Value)
        {
            if (applied) Stop();
            return;
        }
        EnsureRebind();
        EnsureModMenu();

        bool controller = ControllerConnected();
        NoticeController(controller);
        // A connected controller disarms toggle mode on every frame, and BlockReason reports it as
        // well, so aiming cannot start while one is plugged in.
        if (controller) armed = false;

        // The aim key is not read while something blocks it, such as a Rebind
        // capture prompt or an open menu.
        bool blocked = Blocked();
        if (!blocked && !toggle.enabled) toggle.Enable();   // a menu may have left it disabled
        // press is false while blocked, so a press made over a menu neither flips armed nor shows
        // in the log as a press.
        bool press = !blocked && toggle.WasPressedThisFrame();
        if (debug.Value) Report(press, blocked);
        if (!hold.Value && press) armed = !armed;

        // Example: in hold mode with the key down, the window focused and nothing blocking, aiming
        // is true. If the inventory then opens, blocked makes aiming false and Stop runs that
        // frame. In toggle mode armed survives the block, so aiming starts again once the menu
        // closes.
        bool aiming = Application.isFocused && !blocked && (hold.Value ? toggle.IsPressed() : armed);
        if (aiming && !applied) { StartAiming(); Logger.LogInfo("Aiming on."); }
        else if (!aiming && applied) { Stop(); Logger.LogInfo("Aiming off."); }

        if (applied)
        {
            if (separate.Value) ActionPresses();
            // Hidden again every frame while applied, since the game may show its cursor between
            // frames.
            HideGameCursor();
        }
    }

    /// <summary>
    /// Any reason other than "none" blocks.
    /// </summary>
    static bool Blocked() => BlockReason() != "none";

    /// <summary>
    /// A device counts only while it is added to the input system.
    /// </summary>
    static bool ControllerConnected()
    {
        var gamepad = Gamepad.current;
        if (gamepad != null && gamepad.added) return true;
        var joystick = Joystick.current;
        return joystick != null && joystick.added;
    }

    void NoticeController(bool connected)
    {
        if (connected == controllerSeen) return;
        controllerSeen = connected;
        Logger.LogInfo(connected
            ? "A controller is connected: FATE Aiming is off until it is disconnected."
            : "Controller disconnected: FATE Aiming is available again.");
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins; the returned string is also what the
    /// diagnostics log prints.
    /// </summary>
    static string BlockReason()
    {
        if (RebindBlocking()) return "rebind";
        if (ModMenuBlocking()) return "modmenu";
        if (InputBlocker.AnyBlockingUiMenuIsOpen) return "menu";   // inventory, Tab, save/load, pause
        if (ControllerConnected()) return "controller";
        if (InventoryUI.IsDraggingItem) return "dragging";
        var player = Player.PlayerChar;
        if (player != null && player.MyVitals != null && player.MyVitals.IsDead) return "dead";
        var broker = SingletonBehaviour<InputBroker>.Instance;
        if (broker != null && broker.HoldingSpellWheel) return "spellwheel";
        return "none";
    }

    /// <summary>
    /// Scans the loaded assemblies in the order the AppDomain lists them and returns the first
    /// match. An assembly whose GetType throws is skipped.
    /// </summary>
    static Type FindType(string name)
    {
        if (foundTypes.TryGetValue(name, out var cached)) return cached;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try { cached = assembly.GetType(name, false); }
            catch { cached = null; }
            if (cached != null)
            {
                foundTypes[name] = cached;
                return cached;
            }
        }
        return null;
    }

    /// <summary>
    /// Cached reflection for the menu plugin's static IsInputBlocked property; modMenuBlockedNow
    /// keeps the last value read, for the log.
    /// </summary>
    static PropertyInfo modMenuBlocked;
    static Type modMenuType;
    static float nextModMenuProbe;
    static bool modMenuBlockedNow;

    // NOT memoised on a failed lookup: the menu may load after this plugin, so the
    // property is looked up again every two seconds until it is found.
    static bool ModMenuBlocking()
    {
        if (modMenuBlocked == null)
        {
            if (Time.unscaledTime < nextModMenuProbe) return false;
            nextModMenuProbe = Time.unscaledTime + 2f;
            modMenuType = modMenuType ?? FindType("ZombieGhost.ModMenu.ModMenuApi");
            modMenuBlocked = modMenuType?.GetProperty("IsInputBlocked",
                BindingFlags.Public | BindingFlags.Static);
            if (modMenuBlocked == null) return false;
        }
        // Once the property is found it is read on every call. A getter that throws, or a value
        // that is not a bool, counts as not blocked.
        try { modMenuBlockedNow = (bool)modMenuBlocked.GetValue(null); }
        catch { modMenuBlockedNow = false; }
        return modMenuBlockedNow;
    }

    /// <summary>
    /// The same cache for the rebind plugin's blocking property; rebindBlockedNow keeps the last
    /// value read.
    /// </summary>
    static PropertyInfo rebindBlocked;
    static Type rebindType;
    static float nextRebindProbe;
    static bool rebindBlockedNow;

    // Same retry as ModMenuBlocking: only the lookup is throttled.
    static bool RebindBlocking()
    {
        if (rebindBlocked == null)
        {
            if (Time.unscaledTime < nextRebindProbe) return false;
            nextRebindProbe = Time.unscaledTime + 2f;
            rebindType = rebindType ?? FindType("ZombieGhost.Rebind.RebindApi");
            rebindBlocked = rebindType?.GetProperty("IsInputBlocked", BindingFlags.Public | BindingFlags.Static);
            if (rebindBlocked == null) return false;
        }
        try { rebindBlockedNow = (bool)rebindBlocked.GetValue(null); }
        catch { rebindBlockedNow = false; }
        return rebindBlockedNow;
    }
    /// <summary>
    /// Earliest unscaled time for the next rebind registration attempt; EnsureRebind and
    /// RegisterRebind set it.
    /// </summary>
    float nextRebindRegister;

    /// <summary>
    /// Called only while Diagnostics is on. It logs a short line on every unblocked press, plus a
    /// full state line at most every two seconds of unscaled time.
    /// </summary>
    void Report(bool press, bool blocked)
    {
        if (press)
        {
            Logger.LogInfo($"aim key pressed: blocked={blocked} reason={BlockReason()} armed={armed} applied={applied}");
        }
        if (Time.unscaledTime < nextReport) return;
        nextReport = Time.unscaledTime + 2f;
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        var broker = SingletonBehaviour<InputBroker>.Instance;
        // effectivePath shows an override path when one is applied to the binding, and the
        // authored path otherwise.
        var bound = toggle.bindings.Count > 0 ? toggle.bindings[0].effectivePath : "none";
        var control = toggle.activeControl == null ? "none" : toggle.activeControl.displayName;
        var managerType = cursorType ?? FindType("Tableflip.CursorManager");
        // May also fill or refresh the cached cursor manager, as any ManagerInstance call does.
        var manager = managerType == null ? null : ManagerInstance(managerType);
        var current = manager == null ? null : CurrentCursor(manager);
        Logger.LogInfo($"aim state: applied={applied} armed={armed} hold={hold.Value} toggleEnabled={toggle.enabled} " +
            $"bound={bound} active={control} focus={Application.isFocused} blocked={blocked} " +
            $"reason={BlockReason()} rebindBlocked={rebindBlockedNow} modMenuBlocked={modMenuBlockedNow} clickToWalk={clickToWalk.Value} invertVertical={invertVertical.Value} moveGates={moveGates} controller={ControllerConnected()} " +
            $"mode={(broker == null ? "no-broker" : $"{broker.ActiveInputMode}/{broker.LocalInputBehavior}")} " +
            $"cursorMode={(current==null?"none":current.ToString())} " +
            $"cam={camHits} click={clickHits} loc={locHits} " +
            $"cursor={(mouse == null ? "no-mouse" : mouse.position.ReadValue().ToString())} " +
            $"lock={Cursor.lockState} yaw={yaw:0.0} aimUp={aimUp:0.0} dx={lastDx:0.0} dy={lastDy:0.0} " +
            $"screen={Screen.width}x{Screen.height} turnYaw={ReadTurnYaw():0.0}");
    }

    /// <summary>
    /// Puts the reticle at screen centre with no lift, and starts from the camera-turn plugin's
    /// current yaw, so the first written yaw equals the one already there. Example: on 1920x1080
    /// the reticle starts at (960, 540).
    /// </summary>
    void StartAiming()
    {
        applied = true;
        aimUp = 0f;
        reticleX = Screen.width * 0.5f;
        reticleY = Screen.height * 0.5f;
        yaw = ReadTurnYaw();
        // Centre the hardware cursor so the first tracked delta is zero rather
        // than the distance from wherever the pointer happened to be.
        var mouse = Mouse.current;
        if (mouse != null)
        {
            var centre = MouseWarpPoint();
            mouse.WarpCursorPosition(centre);
            lastX = centre.x;
            lastY = centre.y;
        }
        // The game's cursor state is set first, then the cursor is hidden; settle = 3 makes the
        // first three camera updates only re-centre.
        EnterHiddenCursorState();
        HideGameCursor();
        settle = 3;
        // Read after both calls above have set Confined, so Track does not take that change for a
        // new lock mode.
        lastLock = Cursor.lockState;
    }

    void Stop()
    {
        // A second call does nothing.
        if (!applied) return;
        applied = false;
        RestoreGameCursor();
    }

    // The game asked to show the cursor while we were aiming: aiming ends and the cursor goes back.
    void ReleaseForUi()
    {
        // Like Stop, but logged and leaving armed as it is.
        if (!applied) return;
        applied = false;
        RestoreGameCursor();
        Logger.LogInfo("Aiming suspended for a menu; cursor returned.");
    }

    void Focus(bool focused)
    {
        if (!focused)
        {
            // Losing the window (alt-tab, a lock screen) ends aiming so the pointer
            // is not left hidden over another application.
            if (applied) { Stop(); Logger.LogInfo("Aiming cancelled: window lost focus."); }
            armed = false;
            // The system cursor is shown even when aiming was not applied.
            Cursor.visible = true;
            return;
        }
        // Regaining focus restores nothing; the aim key starts aiming again.
    }

    /// <summary>
    /// Called from the camera prefix while aiming is applied. In confined or free mode the delta is
    /// the pointer's move from the last warp point, and the pointer is warped back to the reticle
    /// each frame; in locked mode the input system's delta is used and no warp is made.
    /// </summary>
    void Track(Mouse mouse)
    {
        var position = mouse.position.ReadValue();
        // Any change of lock mode starts three more settle frames, so the jump it causes is not
        // read as movement.
        if (Cursor.lockState != lastLock)
        {
            lastLock = Cursor.lockState;
            settle = 3;
        }

        // During settle frames the pointer is pinned to the reticle and the deltas are reported as
        // zero.
        if (settle > 0)
        {
            settle--;
            var centre = MouseWarpPoint();
            mouse.WarpCursorPosition(centre);
            lastX = centre.x;
            lastY = centre.y;
            lastDx = 0f;
            lastDy = 0f;
            return;
        }

        float dx = position.x - lastX;
        float dy = position.y - lastY;
        // A locked pointer stays put, so its position difference is meaningless; the raw delta is
        // used instead.
        if (Cursor.lockState == CursorLockMode.Locked)
        {
            var lockedDelta = mouse.delta.ReadValue();
            dx = lockedDelta.x;
            dy = lockedDelta.y;
        }

        // A single frame that large is a teleport, not a flick (a warp, a window
        // changing): apply it and the camera spins.
        if (Mathf.Abs(dx) > Screen.width * 0.5f || Mathf.Abs(dy) > Screen.height * 0.5f)
        {
            // Example on 1920x1080: a horizontal step over 960 px or a vertical step over 540 px
            // zeroes both axes for this frame.
            dx = 0f;
            dy = 0f;
        }

        lastDx = dx;
        lastDy = dy;
        // Example at sensitivity 0.25: yaw 170 and dx 60 give 185; Repeat(185 + 180, 360) - 180 =
        // 5 - 180 = -175, so the heading wraps into [-180, 180).
        yaw = Mathf.Repeat(yaw + dx * yawSpeed.Value + 180f, 360f) - 180f;

        // Lifts the reticle above centre, never below it, and stops a touch short
        // of the screen edge so the reticle is never lost there.
        float liftMax = Screen.height * 0.46f;
        float vertical = dy * (invertVertical.Value ? -1f : 1f);
        // Screen y grows upward here, so moving the mouse up gives a positive dy. Example on a
        // 1080 px screen: liftMax is 496.8, and with sensitivity 0.6 a dy of 50 lifts the reticle
        // by 30 px. Moving back down can only bring aimUp to 0.
        aimUp = Mathf.Clamp(aimUp + vertical * verticalSpeed.Value, 0f, liftMax);
        // The reticle never moves sideways; horizontal motion only turns the camera.
        reticleX = Screen.width * 0.5f;
        // Bottom-up screen pixels, the same as the input system and ScreenPointToRay; Draw flips
        // the value for GUI space.
        reticleY = Screen.height * 0.5f + aimUp;

        if (Cursor.lockState != CursorLockMode.Locked)
        {
            // Free mode: recenter after every move so there is always headroom in
            // both directions and the next delta is measured from a known point.
            var centre = MouseWarpPoint();
            mouse.WarpCursorPosition(centre);
            lastX = centre.x;
            lastY = centre.y;
        }
    }

    // The reticle position rounded to whole pixels and kept inside the screen.
    Vector2 MouseWarpPoint()
    {
        // Example: reticleY 540.6 on a 1080 px screen gives 541, and 1100 clamps to 1079. Max(0,
        // ...) keeps the range valid on a zero-sized screen.
        float x = Mathf.Clamp(Mathf.Round(reticleX), 0f, Mathf.Max(0, Screen.width - 1));
        float y = Mathf.Clamp(Mathf.Round(reticleY), 0f, Mathf.Max(0, Screen.height - 1));
        return new Vector2(x, y);
    }

    // The separate Attack and Interact buttons, read every frame while aiming.
    void ActionPresses()
    {
        var broker = SingletonBehaviour<InputBroker>.Instance;
        if (broker == null) return;
        // Interact is checked before attack, so pressing both in one frame does both, interact
        // first.
        if (interact != null && interact.WasPressedThisFrame()) InteractWith(broker);
        if (attack != null && attack.WasPressedThisFrame()) AttackTarget(broker);
    }

    void InteractWith(InputBroker broker)
    {
        // Uses the hover captured by Targets, because Targets may have cleared the broker's own
        // field on a left press.
        var target = hover;
        var player = Player.PlayerChar;
        if (target == null || player == null || !target.CanInteract) return;
        // The range check is strict: a distance exactly equal to InteractRange is refused.
        if (Vector3.Distance(player.transform.position, target.GetCenterPosition()) >= target.InteractRange) return;
        target.Interact(player);
    }

    /// <summary>
    /// Attacks the broker's current damageable target only when the player is in range. It sets the
    /// character target and the look destination first, then runs both attack calls with selfAttack
    /// set so GateAttack lets them through; finally clears the flag even if an attack call throws.
    /// </summary>
    void AttackTarget(InputBroker broker)
    {
        // A null FieldInfo makes the null-conditional return null, which means no target.
        var target = DamageableField?.GetValue(broker) as Component;
        var player = Player.PlayerChar;
        if (target == null || player == null) return;
        if (!player.InAttackRange(target.gameObject)) return;

        var character = CharacterTargetField?.GetValue(broker) as Character;
        if (character != null) player.SetTarget(character, true, true);
        LookDestination?.Invoke(broker, new object[] { target.transform.position });
        selfAttack = true;
        try
        {
            player.SelectAttack();
            player.StartAttack();
        }
        finally { selfAttack = false; }
    }

    /// <summary>
    /// Postfix on the broker's target update; it acts only while aiming with separate buttons.
    /// </summary>
    static void Targets(InputBroker __instance)
    {
        var plugin = active;
        if (plugin == null || !plugin.applied || !plugin.separate.Value) return;
        plugin.hover = HoveredField?.GetValue(__instance) as InteractableSceneObject;
        // Keep the hover reference for Interact but stop the click from acting on it.
        var mouse = Mouse.current;
        // Only on the frame the left button goes down; on every other frame the broker keeps its
        // hovered object.
        if (plugin.hover != null && mouse != null && mouse.leftButton.wasPressedThisFrame)
            HoveredField.SetValue(__instance, null);
    }

    /// <summary>
    /// Returning false skips the game's StartAttack. While aiming with separate buttons, only
    /// attacks started by AttackTarget pass; at any other time every attack passes.
    /// </summary>
    static bool GateAttack()
    {
        var plugin = active;
        if (plugin == null || !plugin.applied || !plugin.separate.Value) return true;
        return plugin.selfAttack;
    }

    // Tracks the mouse while aiming and hands the resulting yaw to FATE Camera Turn.
    // The game's own camera update always runs.
    static bool Camera(ProdigyCamera __instance)
    {
        var plugin = active;
        if (plugin == null) return true;
        // Counted on every call, aiming or not, so the log shows whether the hook fires at all.
        plugin.camHits++;
        // An unfocused window leaves the pointer untracked, so moving the mouse over another
        // application does not turn the camera.
        if (!plugin.applied || !Application.isFocused) return true;

        var mouse = Mouse.current;
        if (mouse == null) return true;

        plugin.Track(mouse);
        // Uses the field handles that ReadTurnYaw resolved in StartAiming; if they were never
        // found, the write does nothing.
        WriteTurnYaw(plugin.yaw);
        return true;
    }

    // Turns the minimap with the aim yaw while aiming.
    static void Minimap(MiniMapIconUI __instance)
    {
        var plugin = active;
        if (plugin == null || !plugin.applied) return;
        var gameCamera = ProdigyCamera.GameCamera;
        if (gameCamera == null) return;

        // The icon's stored rotation is read through a field ref on every call and never written,
        // so the turn is computed fresh each frame and does not build up.
        var saved = SavedRotation(__instance);
        // Camera icons turn by the aim yaw, applied on top of their saved rotation.
        if (__instance.isCamera)
        {
            __instance.transform.rotation = Quaternion.AngleAxis(plugin.yaw, Vector3.up) * saved;
            return;
        }

        // For other icons, heading is the saved rotation's up vector, measured in degrees from +z
        // on the ground plane, and the icon turns by the camera's yaw minus that heading. Example:
        // heading 90 and camera yaw 30 rotate the icon by -60 degrees about the up axis.
        var forward = saved * Vector3.up;
        float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        __instance.transform.rotation = Quaternion.AngleAxis(
            gameCamera.transform.eulerAngles.y - heading, Vector3.up) * saved;
    }

    // While aiming, the game's mouse location is the point under the reticle
    // rather than under the hidden cursor.
    static void Location(InputBroker __instance, ref Vector3 __result)
    {
        var plugin = active;
        if (plugin == null) return;
        // Counted on every call, for the log.
        plugin.locHits++;
        if (!plugin.applied) return;
        var gameCamera = ProdigyCamera.GameCamera;
        if (gameCamera == null) return;

        var ray = gameCamera.ScreenPointToRay(new Vector3(plugin.reticleX, plugin.reticleY, 0f));
        // The ray can hit only the broker's navigation layers. A miss returns the point MaxRange
        // along the ray instead of leaving the game's original result.
        __result = Physics.Raycast(ray, out var hit, MaxRange, NavigationLayers(__instance))
            ? hit.point
            : ray.GetPoint(MaxRange);
    }

    // Marks the span of ParseClickToMove, so only a move a click asks for is gated.
    static void BeforeClickMove()
    {
        var plugin = active;
        if (plugin == null) return;
        // clickHits counts calls of the click handler, for the log.
        plugin.clickHits++;
        plugin.clickMove = true;
    }

    static void AfterClickMove()
    {
        var plugin = active;
        if (plugin != null) plugin.clickMove = false;
    }

    // Drops the move destination a held left click sets unless ClickToWalk is on.
    static bool GateMoveDestination()
    {
        var plugin = active;
        // With ClickToWalk on, every move passes.
        if (plugin == null || plugin.clickToWalk.Value) return true;
        // Only a move from the click handler is held back; key and controller movement is left alone.
        if (!plugin.clickMove) return true;
        var mouse = Mouse.current;
        // This gate does not check applied, so it also holds outside aiming mode. Only a move made
        // while the left button is held is dropped, and returning false skips SetMoveDestination
        // entirely.
        if (mouse == null || !mouse.leftButton.isPressed) return true;
        plugin.moveGates++;
        return false;
    }

    /// <summary>
    /// Resolves the camera-turn plugin's static instance field and its private instance yaw field
    /// by reflection, caching each handle once it is found. An absent plugin, a missing instance or
    /// a value that is not a float all give 0.
    /// </summary>
    static float ReadTurnYaw()
    {
        try
        {
            turnType = turnType ?? FindType("PartGhost.FateControls.CameraTurnPlugin");
            turnActive = turnActive ?? turnType?.GetField("active", BindingFlags.NonPublic | BindingFlags.Static);
            turnYaw = turnYaw ?? turnType?.GetField("yaw", BindingFlags.NonPublic | BindingFlags.Instance);
            var instance = turnActive?.GetValue(null);
            if (instance != null && turnYaw != null) return (float)turnYaw.GetValue(instance);
        }
        catch { /* reflection miss: fall back to 0 */ }
        return 0f;
    }

    static void WriteTurnYaw(float value)
    {
        try
        {
            // Writes only through handles that an earlier ReadTurnYaw call found.
            var instance = turnActive?.GetValue(null);
            if (instance != null && turnYaw != null) turnYaw.SetValue(instance, value);
        }
        catch { /* reflection miss: aim without turn sync */ }
    }

    static Type turnType;
    static FieldInfo turnActive;
    static FieldInfo turnYaw;

    /// <summary>
    /// AccessTools.Field and Method return null for a missing member, and every user of these
    /// handles checks for null or calls them through a null-conditional.
    /// </summary>
    static readonly FieldInfo DamageableField = AccessTools.Field(typeof(InputBroker), "damageableTarget");
    static readonly FieldInfo CharacterTargetField = AccessTools.Field(typeof(InputBroker), "characterTarget");
    static readonly FieldInfo HoveredField = AccessTools.Field(typeof(InputBroker), "hoveredInteractable");
    static readonly MethodInfo LookDestination = AccessTools.Method(typeof(InputBroker), "SetLookDestination");
    static readonly AccessTools.FieldRef<InputBroker, LayerMask> NavigationLayers = AccessTools.FieldRefAccess<InputBroker, LayerMask>("NavigationLayers");
    static readonly AccessTools.FieldRef<ProdigyCamera, Quaternion> OriginalRotation = AccessTools.FieldRefAccess<ProdigyCamera, Quaternion>("originalRotation");
    static readonly AccessTools.FieldRef<ProdigyCamera, float> OriginalYaw = AccessTools.FieldRefAccess<ProdigyCamera, float>("originalYRotation");
    static readonly AccessTools.FieldRef<MiniMapIconUI, Quaternion> SavedRotation = AccessTools.FieldRefAccess<MiniMapIconUI, Quaternion>("savedRotation");
    static readonly MethodInfo MoveDestination = AccessTools.Method(typeof(InputBroker), "SetMoveDestination", new[] { typeof(Vector3) });

    /// <summary>
    /// The cursor manager's type, cached on the first successful lookup and shared by all the
    /// cursor helpers.
    /// </summary>
    static Type cursorType;

    static PropertyInfo cursorVirtual;

    static PropertyInfo cursorInstance;

    // The cursor manager found last; checked for life before each reuse.
    static object cursorManagerInstance;

    static object ManagerInstance(Type type)
    {
        // A cached manager is reused only while it still lives in a valid scene;
        // otherwise the Instance property and then a scene scan find it again.
        var cached = cursorManagerInstance as Component;
        try
        {
            // Declared as Component, so the comparison uses Unity's overload, which treats a
            // destroyed object as null; reading gameObject on a destroyed object can still throw,
            // hence the try.
            if (cached != null && cached.gameObject != null && cached.gameObject.scene.IsValid())
                return cached;
        }
        catch { /* destroyed Unity object */ }
        cursorManagerInstance = null;
        try
        {
            // Public and non-public static Instance properties both count.
            cursorInstance = cursorInstance ?? type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var fresh = cursorInstance?.GetValue(null);
            if (fresh != null)
            {
                cursorManagerInstance = fresh;
                return fresh;
            }
        }
        catch { /* fall through to the scan */ }
        // Reached when there is no Instance property, it returns null, or it throws.
        return FindInstance(type);
    }

    // Last resort: an active scene object of this type, else an inactive one. Caches the result.
    static object FindInstance(Type type)
    {
        try
        {
            Component inactive = null;
            foreach (var any in Resources.FindObjectsOfTypeAll(type))
            {
                // Objects that are not components, or have no GameObject, are skipped.
                if (!(any is Component component) || component.gameObject == null) continue;
                if (!component.gameObject.scene.IsValid()) continue;        // not a scene-placed object
                if (component.gameObject.activeInHierarchy)
                {
                    cursorManagerInstance = component;
                    return component;
                }
                // The first inactive match is kept; a later active one still wins.
                inactive = inactive ?? component;                           // take it if nothing else shows up
            }
            if (inactive != null)
            {
                cursorManagerInstance = inactive;
                return inactive;
            }
        }
        catch { /* engine walk failed */ }
        return null;
    }

    static PropertyInfo cursorCurrent;

    // The manager's current cursor mode, for the diagnostics log.
    static object CurrentCursor(object manager)
    {
        try
        {
            // The property is resolved from the first manager's runtime type and then reused for
            // every later manager.
            cursorCurrent = cursorCurrent ?? manager.GetType().GetProperty("CurrentCursor", BindingFlags.Instance | BindingFlags.Public);
            return cursorCurrent?.GetValue(manager);
        }
        catch { return null; }
    }

    // Puts the game's cursor manager into its hidden state (state 2), then hides
    // and confines the system cursor.
    static void EnterHiddenCursorState()
    {
        try
        {
            // The type is cached only when it is found, so a miss is looked up again on the next
            // call.
            var type = cursorType ?? FindType("Tableflip.CursorManager");
            if (type != null)
            {
                cursorType = type;
                var manager = ManagerInstance(type);
                cursorUpdateState = cursorUpdateState ?? type.GetMethod("UpdateCursorState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (manager != null && cursorUpdateState != null)
                {
                    // The first parameter's type decides how 2 is boxed: as an enum value when it
                    // is an enum, otherwise converted to that type.
                    var parameter = cursorUpdateState.GetParameters()[0];
                    object cursor = parameter.ParameterType.IsEnum ? Enum.ToObject(parameter.ParameterType, 2) : Convert.ChangeType(2, parameter.ParameterType);
                    cursorUpdateState.Invoke(manager, new[] { cursor });
                }
                if (active != null)
                    active.Logger.LogInfo($"Hidden cursor state: manager={manager != null} updateState={cursorUpdateState != null} " +
                        $"lock={Cursor.lockState}");
            }
        }
        catch (Exception ex) { if (active != null) active.Logger.LogWarning("Could not enter the game's hidden cursor state: " + ex.Message); }
        // Applied even when the reflection path failed or found nothing.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Confined;
    }

    /// <summary>
    /// Called on every frame of aiming from Tick and LateTick, and from CursorRequest. The virtual
    /// cursor is deactivated only while active, so repeated calls do little work.
    /// </summary>
    static void HideGameCursor()
    {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Confined;
        // The game's virtual cursor is hidden too.
        var type = cursorType ?? FindType("Tableflip.CursorManager");
        if (type == null) return;
        cursorType = type;
        var manager = ManagerInstance(type);
        if (manager == null) return;
        try
        {
            cursorVirtual = cursorVirtual ?? type.GetProperty("VirtualCursor", BindingFlags.Instance | BindingFlags.Public);
            var virtualCursor = cursorVirtual?.GetValue(manager) as RectTransform;
            if (virtualCursor != null && virtualCursor.gameObject.activeSelf) virtualCursor.gameObject.SetActive(false);
        }
        catch { /* keep the aim grab true */ }
    }

    /// <summary>
    /// Warps the pointer to the reticle, clamped one pixel inside the screen, then returns the
    /// game's cursor manager to normal and places its virtual cursor there. Example: reticle (960,
    /// 1100) on a 1920x1080 screen gives (960, 1078).
    /// </summary>
    void RestoreGameCursor()
    {
        // For a short while after release, LateTick keeps the virtual cursor on the pointer.
        releasePin = 0.25f;
        var point = new Vector2(
            Mathf.Clamp(reticleX, 1f, Mathf.Max(1, Screen.width - 2)),
            Mathf.Clamp(reticleY, 1f, Mathf.Max(1, Screen.height - 2)));

        // A locked pointer is released to confined.
        if (Cursor.lockState == CursorLockMode.Locked)
        {
            Cursor.lockState = CursorLockMode.Confined;
            Cursor.visible = false;
        }

        var mouse = Mouse.current;
        if (mouse != null)
        {
            mouse.WarpCursorPosition(point);
            lastX = point.x;
            lastY = point.y;
        }

        var type = cursorType ?? FindType("Tableflip.CursorManager");
        if (type == null)
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Confined;
            return;
        }
        cursorType = type;
        var manager = ManagerInstance(type);
        // Without a manager the cursor state is left as set above; releasePin still lets LateTick
        // try to pin.
        if (manager == null) return;

        restoring = true;
        try
        {
            // State 1 hands the cursor back to the game's manager.
            cursorUpdateState = cursorUpdateState ?? type.GetMethod("UpdateCursorState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (cursorUpdateState != null)
            {
                var parameter = cursorUpdateState.GetParameters()[0];
                // The same boxing rule as in EnterHiddenCursorState, with the value 1.
                object cursor = parameter.ParameterType.IsEnum ? Enum.ToObject(parameter.ParameterType, 1) : Convert.ChangeType(1, parameter.ParameterType);
                cursorUpdateState.Invoke(manager, new[] { cursor });
                PlaceCursorRect(manager, point);
            }
            else
            {
                // Manual fallback if the shipped method disappears.
                cursorCurrent = cursorCurrent ?? type.GetProperty("CurrentCursor", BindingFlags.Instance | BindingFlags.Public);
                cursorCurrent?.SetValue(manager, Enum.ToObject(cursorCurrent.PropertyType, 1));
                cursorVisible = cursorVisible ?? type.GetMethod("SetCursorVisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                cursorVisible?.Invoke(manager, new object[] { true });
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Confined;
                PlaceCursorRect(manager, point);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning($"Cursor state restore failed, applying direct fallback: {ex.Message}");
            // Reached when any manager call above throws; it shows the virtual cursor directly.
            ForceCursorVisible(type, manager);
        }
        finally
        {
            // Cleared on every path, including an exception, so CursorRequest resumes its normal
            // handling.
            restoring = false;
        }
    }

    // Shows the game's virtual cursor at the given point, in mouse mode only.
    static void PlaceCursorRect(object instance, Vector2 point)
    {
        try
        {
            var inputBroker = SingletonBehaviour<InputBroker>.Instance;
            // Other input behaviours leave the virtual cursor untouched; a missing broker does not
            // stop the placement.
            if (inputBroker != null && inputBroker.LocalInputBehavior != InputBroker.InputBehavior.MouseLocation)
                return;
            if (cursorType == null) return;
            cursorVirtual = cursorVirtual ?? cursorType.GetProperty("VirtualCursor", BindingFlags.Instance | BindingFlags.Public);
            var virtualCursor = cursorVirtual?.GetValue(instance) as RectTransform;
            if (virtualCursor == null) return;
            virtualCursor.gameObject.SetActive(true);
            // The rect's world position is set straight from the screen pixel point.
            virtualCursor.position = new Vector3(point.x, point.y, 0f);
        }
        catch { /* rect nudge is cosmetic; never let it throw into the plugin */ }
    }

    /// <summary>
    /// Two separate try blocks, so the virtual cursor is still shown when the manager call throws.
    /// </summary>
    static void ForceCursorVisible(Type type, object instance)
    {
        try
        {
            cursorVisible = cursorVisible ?? type.GetMethod("SetCursorVisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            cursorVisible?.Invoke(instance, new object[] { true });
        }
        catch { /* manager call is optional; the virtual cursor follows below */ }
        try
        {
            cursorVirtual = cursorVirtual ?? type.GetProperty("VirtualCursor", BindingFlags.Instance | BindingFlags.Public);
            var virtualCursor = cursorVirtual?.GetValue(instance) as RectTransform;
            if (virtualCursor != null) virtualCursor.gameObject.SetActive(true);
        }
        catch { /* the system cursor state is still set below */ }
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Confined;
    }

    /// <summary>
    /// Cached SetCursorVisible handle, shared by the restore fallback and ForceCursorVisible.
    /// </summary>
    static MethodInfo cursorVisible;

    /// <summary>
    /// The game asking the cursor manager to show or hide the cursor while aiming.
    /// A request to show it ends aiming; any other request re-hides the cursor.
    /// </summary>
    static void CursorRequest(ref bool __0)
    {
        var plugin = active;
        // __0 is Harmony's name for the first argument of SetCursorVisible; true asks for the
        // cursor to be shown.
        if (plugin == null || !plugin.applied || plugin.restoring) return;
        if (__0) { plugin.ReleaseForUi(); return; }
        HideGameCursor();
    }

    static MethodInfo cursorUpdateState;

    /// <summary>
    /// Skips the manager's per-frame cursor tick while aiming.
    /// </summary>
    static bool SkipCursorTick()
    {
        // Returning false skips the original InputTick; outside aiming or after shutdown it runs.
        var plugin = active;
        return plugin == null || !plugin.applied;
    }

    // Keeps the cursor hidden while aiming, and for a short while after release
    // keeps the virtual cursor on the pointer.
    void LateTick()
    {
        // While aiming, the cursor is hidden again after the game's Update calls.
        if (applied) { HideGameCursor(); return; }
        if (releasePin <= 0f) return;
        // Example: 0.25 at 60 fps gives about 15 frames of pinning. The check comes before the
        // subtraction, so the frame that drives the value to zero or below still pins once.
        releasePin -= Time.unscaledDeltaTime;
        PinCursorRect();
    }

    static void PinCursorRect()
    {
        var mouse = Mouse.current;
        var type = cursorType ?? FindType("Tableflip.CursorManager");
        if (mouse == null || type == null) return;
        cursorType = type;
        var manager = ManagerInstance(type);
        if (manager == null) return;
        // The pointer's current position is used, not the reticle point, so the virtual cursor
        // follows any mouse movement during the pin window.
        PlaceCursorRect(manager, mouse.position.ReadValue());
    }

    /// <summary>
    /// OnGUI may run several times per frame; the cursor state is enforced on every event, but
    /// drawing happens only on Repaint.
    /// </summary>
    void Draw()
    {
        if (!applied) return;

        if (Cursor.visible || Cursor.lockState != CursorLockMode.Confined)
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Confined;
        }

        var e = Event.current;
        if (e == null || e.type != EventType.Repaint) return;

        // The crosshair is five bars (four arms and a centre square) drawn from one
        // white pixel, first as a dark outline and then in the crosshair colour.
        if (pixel == null)
        {
            // A single white texel, shared by every bar and tinted by GUI.color.
            pixel = new Texture2D(1, 1);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply();
        }

        float scale = reticleSize.Value;
        float arm = 12f * scale;
        float gap = arm * 0.4f;
        // Example at scale 1: arm 12, gap 4.8, thick max(3, round(3)) = 3. At scale 2: arm 24, gap
        // 9.6, thick 6.
        float thick = Mathf.Max(3f, Mathf.Round(arm / 4f));
        float cx = reticleX;
        // GUI y grows downward, so the bottom-up reticleY is flipped.
        float cy = Screen.height - reticleY;

        var old = GUI.color;
        var oldMatrix = GUI.matrix;
        float degrees = reticleRotation.Value;
        // Rotates about the reticle centre; angles of 0.01 degrees or less skip the matrix change.
        if (Mathf.Abs(degrees) > 0.01f) GUIUtility.RotateAroundPivot(degrees, new Vector2(cx, cy));

        float opacity = Mathf.Clamp01(reticleOpacity.Value);
        GUI.color = new Color(0f, 0f, 0f, 0.6f * opacity);
        // The outline pass draws each bar 2 px longer and 2 px thicker, in black at 60% of the
        // opacity, under the coloured bars.
        Arms(cx, cy, arm + 2f, gap, thick + 2f);

        var colour = CrosshairColour();
        GUI.color = new Color(colour.r, colour.g, colour.b, 0.95f * opacity);
        Arms(cx, cy, arm, gap, thick);
        // Restored before the ring, so the ring is drawn unrotated.
        GUI.matrix = oldMatrix;
        DrawRing(cx, cy, scale);
        GUI.color = old;
    }

    // The outer circle around the crosshair arms.
    void DrawRing(float cx, float cy, float scale)
    {
        float opacity = Mathf.Clamp01(ringOpacity.Value);
        // At zero opacity no texture is built or drawn.
        if (opacity <= 0.001f) return;
        // ringThickness is a share of the radius: 1 fills the circle.
        int steps = Mathf.Clamp(
            Mathf.RoundToInt(Mathf.Clamp(ringThickness.Value, 0.01f, 1f) * RingSteps),
            1, RingSteps);
        // Example: thickness 0.1 gives steps 10, and 0.104 still rounds to 10, so the texture is
        // kept; 0.3 gives 30, and the old texture is destroyed and a new one built.
        if (ringTexture == null || ringTextureThickness != steps)
        {
            if (ringTexture != null) Destroy(ringTexture);
            ringTexture = MakeRing(steps);
            ringTextureThickness = steps;
        }
        // Example: scale 1 and RingScale 1.6 give a radius of 12 x 1 x 1.6 + 1 = 20.2 px, drawn as
        // a 40.4 px square centred on the reticle.
        float size = 12f * scale * ringScale.Value + 1f;
        var colour = RingColour();
        GUI.color = new Color(colour.r, colour.g, colour.b, opacity);
        GUI.DrawTexture(new Rect(cx - size, cy - size, size * 2f, size * 2f), ringTexture);
    }

    /// <summary>
    /// The number of thickness steps in a full ring; steps of RingSteps means a solid disc.
    /// </summary>
    const int RingSteps = 100;

    // A 128px white ring with a half-pixel soft edge; steps is its thickness in
    // hundredths of the radius.
    static Texture2D MakeRing(int steps)
    {
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        float centre = 63.5f;
        float outer = centre - 1f;
        // Example: steps 10 gives outer 62.5 and inner 56.25 texels. Steps 100 gives inner 0, and
        // the inner edge is then ignored, so the disc is solid.
        float inner = outer * (1f - steps / (float)RingSteps);
        var pixels = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            float dx = x - centre, dy = y - centre;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // Alpha is 1 between inner and outer and ramps over one texel across each edge; at d
            // equal to outer, for example, the outer factor is 0.5.
            float band = Mathf.Clamp01(outer - d + 0.5f) * (inner <= 0f ? 1f : Mathf.Clamp01(d - inner + 0.5f));
            pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(band * 255f));
        }
        t.SetPixels32(pixels);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Draws the left, right, upper and lower arms and then the centre square. At scale 1 the arms
    /// start 4.8 px from centre and the square reaches 1.5 px, leaving a 3.3 px gap.
    /// </summary>
    static void Arms(float cx, float cy, float arm, float gap, float thick)
    {
        Bar(cx - gap - arm, cy - thick * 0.5f, arm, thick);
        Bar(cx + gap, cy - thick * 0.5f, arm, thick);
        Bar(cx - thick * 0.5f, cy - gap - arm, thick, arm);
        Bar(cx - thick * 0.5f, cy + gap, thick, arm);
        Bar(cx - thick * 0.5f, cy - thick * 0.5f, thick, thick);
    }

    static void Bar(float x, float y, float width, float height)
    {
        // Uses the shared white texel, tinted by whatever GUI.color the caller set.
        GUI.DrawTexture(new Rect(x, y, width, height), pixel);
    }

    /// <summary>
    /// Tears down in order: unsubscribe, destroy the driver so no more frame callbacks run, restore
    /// the cursor if aiming, dispose the registrations that implement IDisposable and the input
    /// actions, then clear active so any later patch call returns at once.
    /// </summary>
    void Shutdown()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (driver != null)
        {
            Destroy(driver.gameObject);
            driver = null;
        }
        if (applied) Stop();
        (provider as IDisposable)?.Dispose();
        provider = null;
        (menuModule as IDisposable)?.Dispose();
        menuModule = null;
        toggle?.Dispose();
        toggle = null;
        attack?.Dispose();
        attack = null;
        interact?.Dispose();
        interact = null;
        active = null;
    }

    void OnApplicationQuit()
    {
        // Unpatches before Shutdown, so no patch runs against the state being torn down.
        harmony?.UnpatchSelf();
        Shutdown();
    }
}
