/*
 * Chooses Chinese or English for interface text and attaches a FateBoundController to every
 * Character when it wakes. Loc.Refresh sets the shared EN flag, which T and Difficulty read. The
 * Language value in the config file on disk wins over the in-memory entry, and Auto falls back to
 * the operating system language. The Harmony postfix on Character.Awake adds the controller only
 * if one is missing.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace FateBound
{
    // 界面文字的语言：中文或英文。
    // 优先取配置文件里的 Language，其次取内存中的配置项，Auto 时按系统语言判断。
    internal static class Loc
    {
        internal static ConfigEntry<FateLanguage> Language;

        internal static bool EN;

        /// <summary>
        /// Callers must run Refresh before relying on T. Until then EN is false, so text comes out
        /// in Chinese.
        /// </summary>
        internal static void Refresh()
        {
            WatchFile();
            // With the file saying Auto and the entry saying Chinese, lang becomes Auto and the
            // system language decides. With no readable file and a null entry, lang is English.
            FateLanguage lang = fileLangKnown ? fileLang : (Language != null ? Language.Value : FateLanguage.English);
            if      (lang == FateLanguage.Chinese) EN = false;
            else if (lang == FateLanguage.English) EN = true;
            else                                   EN = SystemEnglish();
        }

        // 每秒最多读一次配置文件，文件里的 Language 值优先于内存中的值。
        // 文件不可读时沿用内存里的值。
        private static bool sysProbed;
        private static bool sysEnglish = true;
        private static string cfgPath;
        private static float pollAt;
        private static bool fileLangKnown;
        private static FateLanguage fileLang = FateLanguage.English;

        private static void WatchFile()
        {
            float now = Time.unscaledTime;
            // pollAt starts at 0, so the first call reads the file at once. A read at 3.2 s blocks
            // further reads until 4.2 s.
            if (now < pollAt) return; pollAt = now + 1f;
            try
            {
                if (string.IsNullOrEmpty(cfgPath))
                {
                    // 配置文件路径取自 BepInEx 插件自己的配置
                    ConfigFile bx = Plugin.Instance != null ? Plugin.Instance.Config : null;
                    if (bx == null || string.IsNullOrEmpty(bx.ConfigFilePath)) return;
                    // The path is cached after it is first found. While Plugin.Instance is null,
                    // the method returns and tries again on the next poll.
                    cfgPath = bx.ConfigFilePath;
                }
                if (!File.Exists(cfgPath)) return;
                foreach (string raw in File.ReadAllLines(cfgPath))
                {
                    string t = raw.Trim();
                    // Nine characters is the length of "Language=", so shorter lines cannot hold
                    // the setting.
                    if (t.Length < 9 || t[0] == '#') continue;
                    if (!t.StartsWith("Language", StringComparison.OrdinalIgnoreCase)) continue;
                    int e = t.IndexOf('=');
                    if (e < 0) continue;
                    string v = t.Substring(e + 1).Trim();
                    if      (v.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase)) { fileLang = FateLanguage.Chinese; fileLangKnown = true; }
                    else if (v.StartsWith("English", StringComparison.OrdinalIgnoreCase)) { fileLang = FateLanguage.English; fileLangKnown = true; }
                    else if (v.StartsWith("Auto",    StringComparison.OrdinalIgnoreCase)) { fileLang = FateLanguage.Auto;    fileLangKnown = true; }
                    // Scanning stops at the first Language line containing '=', even if its value
                    // is unrecognised. In that case the last known file value stays in effect,
                    // because fileLangKnown is never reset to false.
                    return;
                }
            }
            catch { }
        }

        private static bool SystemEnglish()
        {
            // The system language is read only once. If reading it fails, English is assumed.
            if (sysProbed) return sysEnglish;
            sysProbed = true;
            try
            {
                SystemLanguage s = Application.systemLanguage;
                sysEnglish = !(s == SystemLanguage.Chinese || s == SystemLanguage.ChineseSimplified || s == SystemLanguage.ChineseTraditional);
            }
            catch { sysEnglish = true; }
            return sysEnglish;
        }

        internal static string T(string zh, string en) => EN ? en : zh;

        internal static string Difficulty(FateDifficulty d)
        {
            switch (d)
            {
                case FateDifficulty.Easy:   return T("简单", "Easy");
                case FateDifficulty.Hell:   return T("地狱", "Hell");
                case FateDifficulty.Custom: return T("自定义", "Custom");
                // Normal and any other unlisted value fall through to this label.
                default:                    return T("普通", "Normal");
            }
        }
    }

    // Character.Awake
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FateBoundPatch
    {
        [HarmonyPostfix]
        public static void AwakePatch(Character __instance)
        {
            // A Character that already has a controller does not get a second one.
            if (__instance.GetComponent<FateBoundController>() == null)
            {
                __instance.gameObject.AddComponent<FateBoundController>();
            }
        }
    }
}
