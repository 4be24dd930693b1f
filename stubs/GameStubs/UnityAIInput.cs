// Stand-in for the engine's navigation (UnityEngine.AI) and input (UnityEngine.InputSystem). The level is flat
// ground at y = 0 with no walls: SamplePosition lands on it, Raycast never hits. Keys are pressed by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest ground point within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Math.Abs(sourcePosition.y) > maxDistance) return false;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = Math.Abs(sourcePosition.y), hit = true };
            return true;
        }

        /// <summary>True when a wall stands between the points; the ground here has none.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8f, radius = 0.5f, stoppingDistance;
        public bool isStopped, updatePosition = true;
        public bool isOnNavMesh => gameObject.activeInHierarchy && Math.Abs(transform.position.y) < 0.5f;
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public KeyControl mKey { get; } = new();
        public KeyControl leftCtrlKey { get; } = new();
        public KeyControl rightCtrlKey { get; } = new();
        public KeyControl leftShiftKey { get; } = new();
        public KeyControl rightShiftKey { get; } = new();

        private KeyControl Key(string name) => name.ToLowerInvariant() switch
        {
            "m" => mKey, "ctrl" or "leftctrl" => leftCtrlKey, "rightctrl" => rightCtrlKey,
            "shift" or "leftshift" => leftShiftKey, "rightshift" => rightShiftKey,
            _ => throw new ArgumentException("no key " + name),
        };

        /// <summary>Presses the keys for this frame (stand-in only: the host's player input).</summary>
        public void Press(IEnumerable<string> keys)
        {
            foreach (var k in keys) { var c = Key(k); c.isPressed = true; c.wasPressedThisFrame = true; }
        }

        internal void EndFrame()
        {
            foreach (var c in new[] { mKey, leftCtrlKey, rightCtrlKey, leftShiftKey, rightShiftKey }) c.isPressed = c.wasPressedThisFrame = false;
        }
    }
}
