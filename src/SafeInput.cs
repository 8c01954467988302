/*
 * Wraps the two legacy key reads so callers always get a plain bool, false on any failure, with
 * the failure's type and message kept in Status.
 */
using System;
using UnityEngine;

namespace FateBound
{
    // 读按键的唯一通道：读 UnityEngine.Input，任何异常都不往外抛。
    // 读失败时一律当作没按，并在 Status 里写明按键不可用的原因（自检面板会显示它）。
    internal static class SafeInput
    {
        internal static string Status { get; private set; } = "UnityEngine.Input";

        internal static bool GetKey(KeyCode key)
        {
            try { return Input.GetKey(key); }
            catch (Exception e) { Fail(e); return false; }
        }

        internal static bool GetKeyDown(KeyCode key)
        {
            try { return Input.GetKeyDown(key); }
            catch (Exception e) { Fail(e); return false; }
        }

        private static void Fail(Exception e)
        {
            // Each failure overwrites Status; nothing resets it, so it keeps the last error even
            // after reads work again.
            Status = Loc.T("按键不可用（UnityEngine.Input：", "keys unavailable (UnityEngine.Input: ") + e.GetType().Name + " " + e.Message + ")";
        }
    }
}
