// Stand-in for the game's input buttons (ZInput, mapped to keyboard and mouse; no gamepad here) and
// GameCamera (looks from the player's eye; the wheel zooms it when it doesn't turn the piece).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["Remove"] = KeyCode.Mouse2,
        ["BuildMenu"] = KeyCode.Mouse1,
        ["TabLeft"] = KeyCode.Q,
        ["TabRight"] = KeyCode.E,
        ["AltPlace"] = KeyCode.LeftShift,
    };

    private static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>();

    internal static bool TryGetKey(string name, out KeyCode key) => s_buttons.TryGetValue(name, out key);

    public static bool GetButton(string name) => TryGetKey(name, out KeyCode key) && Input.GetKey(key);

    public static bool GetButtonDown(string name) => !WasReset(name) && TryGetKey(name, out KeyCode key) && Input.GetKeyDown(key);

    public static bool GetButtonUp(string name) => !WasReset(name) && TryGetKey(name, out KeyCode key) && Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static bool IsGamepadActive() => false;

    // The button's press and release don't count for the rest of this frame.
    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;

    private static bool WasReset(string name) => s_resetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 1f;
    private bool m_freeFly;

    private void Awake() => instance = this;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Hud.IsPieceSelectionVisible() || TextInput.IsVisible() || UnifiedPopup.IsVisible() || player.CanRotatePiece())
        {
            return;
        }
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
    }
}
