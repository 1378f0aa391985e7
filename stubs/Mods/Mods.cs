// Stand-ins for the three other plug-ins that FATE Aiming reaches by name through reflection:
// Camera Turn (the camera's heading), Rebind (key rebinding) and Mod Menu (a settings menu).
// Members marked "host side" are what a user does in those plug-ins; the lists are what they show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Cleverous.Prodigy;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PartGhost.FateControls
{
    [BepInPlugin("partghost.fate.cameraturn", "FATE Camera Turn", "1.0.0")]
    public sealed class CameraTurnPlugin : BaseUnityPlugin
    {
        static CameraTurnPlugin active;
        float yaw = 0f;

        void Awake() => active = this;

        // Turns the game camera about the vertical axis through the player to the heading yaw.
        void LateUpdate()
        {
            var camera = ProdigyCamera.GameCamera;
            var player = Player.PlayerChar;
            if (camera == null || player == null) return;
            var turn = Quaternion.AngleAxis(yaw - camera.transform.eulerAngles.y, Vector3.up);
            var pivot = player.transform.position;
            camera.transform.position = pivot + turn * (camera.transform.position - pivot);
            camera.transform.rotation = turn * camera.transform.rotation;
        }
    }
}

namespace ZombieGhost.Rebind
{
    public static class RebindApi
    {
        static readonly List<Provider> providers = new List<Provider>();

        // Host side: the capture prompt is open.
        public static bool IsInputBlocked { get; set; }

        public static Provider RegisterProvider(string id, string name)
        {
            var provider = new Provider();
            providers.Add(provider);
            return provider;
        }

        // Host side: the user binds a registered action to another control.
        public static void Rebind(string actionId, string path) =>
            providers.SelectMany(p => p.actions).First(a => a.Key == actionId).Value.ApplyBindingOverride(path);

        public sealed class Provider : IDisposable
        {
            internal readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();
            public readonly List<string> Labels = new List<string>();

            public void RegisterAction(string id, InputAction action, string label, string category, object options)
            {
                actions[id] = action;
                Labels.Add($"{id}: {label} ({category})");
            }

            public void Dispose() => providers.Remove(this);
        }

        public static IEnumerable<string> Registered => providers.SelectMany(p => p.Labels);
    }
}

namespace ZombieGhost.ModMenu
{
    public static class ModMenuApi
    {
        static readonly List<Module> modules = new List<Module>();

        // Host side: the menu is open.
        public static bool IsInputBlocked { get; set; }

        public static Module RegisterModule(string id, string name)
        {
            var module = new Module();
            modules.Add(module);
            return module;
        }

        public static IEnumerable<Module> Modules => modules;

        public sealed class Module : IDisposable
        {
            // What each registered control shows, and how the menu sets it from text.
            public readonly List<string> Controls = new List<string>();
            readonly Dictionary<string, Action<string>> setters = new Dictionary<string, Action<string>>();
            readonly Dictionary<string, Func<Texture2D>> previews = new Dictionary<string, Func<Texture2D>>();

            public void RegisterToggle(string id, string label, Func<bool> get, Action<bool> set, string category)
            {
                Controls.Add($"toggle {id}: {label}");
                setters[id] = text => set(bool.Parse(text));
            }

            public void RegisterSlider(string id, string label, Func<float> get, Action<float> set,
                float min, float max, float step, string category, object options)
            {
                Controls.Add($"slider {id}: {label} {min.ToString(CultureInfo.InvariantCulture)}..{max.ToString(CultureInfo.InvariantCulture)}");
                setters[id] = text => set(Math.Clamp(float.Parse(text, CultureInfo.InvariantCulture), min, max));
            }

            public void RegisterColor(string id, string label, Func<Color> get, Action<Color> set, string category)
            {
                Controls.Add($"colour {id}: {label}");
                setters[id] = text =>
                {
                    var rgb = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    set(new Color(rgb[0], rgb[1], rgb[2]));
                };
            }

            public void RegisterPreview(string id, string label, Func<Texture2D> render, string category, float height)
            {
                Controls.Add($"preview {id}: {label}");
                previews[id] = render;
            }

            // Host side: the user changes a value, or the menu draws a preview.
            public void Set(string id, string value) => setters[id](value);

            public Texture2D Preview(string id) => previews[id]();

            public void Dispose() => modules.Remove(this);
        }
    }
}
