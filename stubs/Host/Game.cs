// Stand-in for the game: its camera, minimap icons, input broker, player, usable objects, menu
// flags and cursor manager, doing their small part of a frame. Methods the plug-in patches are
// kept out of line, or the JIT could inline them past their patch.
using System.Linq;
using System.Runtime.CompilerServices;
using Cleverous.Prodigy.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cleverous.Prodigy
{
    public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        public static T Instance { get; private set; }

        void Awake() => Instance = (T)this;
    }

    public class ProdigyCamera : MonoBehaviour
    {
        public static Camera GameCamera;
        Quaternion originalRotation;
        float originalYRotation;

        void Awake()
        {
            GameCamera = GetComponent<Camera>();
            originalRotation = transform.rotation;
            originalYRotation = originalRotation.eulerAngles.y;
        }

        void LateUpdate() => UpdateCameraRotation();

        // Keeps the camera's own tilt under whatever heading it has been turned to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCameraRotation() => transform.rotation =
            Quaternion.AngleAxis(transform.eulerAngles.y - originalYRotation, Vector3.up) * originalRotation;
    }

    public class MiniMapIconUI : MonoBehaviour
    {
        public bool isCamera;
        Quaternion savedRotation;

        void Awake() => savedRotation = transform.rotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() => transform.rotation = savedRotation;
    }

    public class Character : MonoBehaviour { }

    public class Vitals
    {
        public bool IsDead;
    }

    public class Player : Character
    {
        public static Player PlayerChar;
        public Vitals MyVitals = new Vitals();
        public float AttackRange = 3f;
        public Character Target;
        public bool AttackSelected;
        public int Attacks;
        public Vector3 MoveDestination, LookDestination;

        void Awake() => PlayerChar = this;

        public void SetTarget(Character target, bool force, bool notify) => Target = target;

        public void SelectAttack() => AttackSelected = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartAttack() => Attacks++;

        public bool InAttackRange(GameObject target) =>
            Vector3.Distance(transform.position, target.transform.position) <= AttackRange;
    }

    public class InteractableSceneObject : MonoBehaviour
    {
        public bool CanInteract = true;
        public float InteractRange = 2f;
        public int Uses;

        public Vector3 GetCenterPosition() => transform.position;

        public void Interact(Player player) => Uses++;
    }
}

namespace Cleverous.Prodigy.Input
{
    public static class InputBlocker
    {
        public static bool AnyBlockingUiMenuIsOpen;
    }

    public class InputBroker : SingletonBehaviour<InputBroker>
    {
        public enum InputBehavior { MouseLocation, Keys }

        public enum InputMode { KeyboardMouse, Controller }

        public LayerMask NavigationLayers = 1;
        public Character damageableTarget, characterTarget;
        public InteractableSceneObject hoveredInteractable;
        public bool HoldingSpellWheel;
        public InputMode ActiveInputMode;
        public InputBehavior LocalInputBehavior;

        void Update()
        {
            UpdateClickToMoveTargets();
            ParseClickToMove();
        }

        // The character other than the player, and the usable object, nearest the mouse location.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateClickToMoveTargets()
        {
            var point = GetMouseLocation();
            damageableTarget = characterTarget = Nearest<Character>(point);
            hoveredInteractable = Nearest<InteractableSceneObject>(point);
        }

        static T Nearest<T>(Vector3 point) where T : Component => Resources.FindObjectsOfTypeAll(typeof(T)).Cast<T>()
            .Where(c => c is not Player && c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, point) <= 1f)
            .OrderBy(c => Vector3.Distance(c.transform.position, point)).FirstOrDefault();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ParseClickToMove()
        {
            var button = Mouse.current.leftButton;
            var player = Player.PlayerChar;
            if (player == null || !button.isPressed) return;
            if (damageableTarget != null) player.StartAttack();
            else if (hoveredInteractable != null) { if (button.wasPressedThisFrame) hoveredInteractable.Interact(player); }
            else SetMoveDestination(GetMouseLocation());
        }

        // The ground point under the mouse.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetMouseLocation()
        {
            var camera = ProdigyCamera.GameCamera;
            if (camera == null) return Vector3.zero;
            var mouse = Mouse.current.position.ReadValue();
            var ray = camera.ScreenPointToRay(new Vector3(mouse.x, mouse.y, 0f));
            return Physics.Raycast(ray, out var hit, 1000f, NavigationLayers) ? hit.point : Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMoveDestination(Vector3 destination)
        {
            if (Player.PlayerChar != null) Player.PlayerChar.MoveDestination = destination;
        }

        public void SetLookDestination(Vector3 destination)
        {
            if (Player.PlayerChar != null) Player.PlayerChar.LookDestination = destination;
        }
    }
}

namespace Cleverous.VaultInventory
{
    public static class InventoryUI
    {
        public static bool IsDraggingItem;
    }
}

namespace Tableflip
{
    // The game draws its own cursor, VirtualCursor, which follows the mouse.
    public class CursorManager : MonoBehaviour
    {
        public enum CursorState { None, Normal, Hidden }

        public static CursorManager Instance { get; private set; }
        public RectTransform VirtualCursor { get; set; }
        public CursorState CurrentCursor { get; set; }

        void Awake() => Instance = this;

        void Update() => InputTick();

        public void UpdateCursorState(CursorState state)
        {
            CurrentCursor = state;
            SetCursorVisible(state == CursorState.Normal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCursorVisible(bool visible)
        {
            if (VirtualCursor != null) VirtualCursor.gameObject.SetActive(visible);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputTick()
        {
            var mouse = Mouse.current.position.ReadValue();
            if (VirtualCursor != null) VirtualCursor.position = new Vector3(mouse.x, mouse.y, 0f);
        }
    }
}
