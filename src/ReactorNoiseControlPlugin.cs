/*
 * Cancels or scales a fixed set of reactor sound events in an IL2CPP Unity game, using Harmony
 * prefixes on the Post overloads of CellSound and CellSoundPlayer. Load binds three config
 * entries, applies the patches, then creates a hidden persistent object that runs
 * ReactorNoiseControlBehaviour. While Enabled and InterceptMute are both on, each prefix returns
 * false for the six listed event IDs, so the post is skipped. The player postfixes record, in a
 * shared list, each player that posts the power loop. The behaviour polls on unscaled time: it
 * reloads the config when its file changes, stops tracked players when mute switches on, finds a
 * listener, and sets each tracked player's output bus volume from TotalVolume.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ReactorNoiseControl
{
    [BepInPlugin("ReactorNoiseControl", "Reactor Noise Control", "0.1")]
    public class ReactorNoiseControlPlugin : BasePlugin
    {
        internal static ManualLogSource LogSource;
        internal const string ModTag = "[ReactorNoiseControl]";
        /// <summary>
        /// The prefixes and the behaviour read these entries on every call, so values changed by a
        /// config reload take effect at once.
        /// </summary>
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<int> CfgTotalVolume;
        internal static ConfigEntry<bool> CfgInterceptMute;
        /// <summary>
        /// Kept so the behaviour can read the config file path and call Reload on it.
        /// </summary>
        internal static BepInEx.Configuration.ConfigFile ConfigFile;

        public override void Load()
        {
            LogSource = Log;
            ConfigFile = Config;
            CfgEnabled = Config.Bind("General", "Enabled", true, "Enable reactor audio control.");
            CfgTotalVolume = Config.Bind("Volume", "TotalVolume", 100, "Reactor emitter output volume, 0-100. Requires InterceptMute = false.");
            CfgInterceptMute = Config.Bind("Mute", "InterceptMute", true, "Cancel reactor power loop and transitions before Wwise.");

            // A failed save is ignored so that patching still goes ahead.
            try { Config.Save(); } catch { }
            try
            {
                // The entries are bound before PatchAll because the prefixes read CfgEnabled and
                // CfgInterceptMute on every post, and those fields stay null until bound.
                new Harmony("ReactorNoiseControl").PatchAll();
                // The behaviour type must be registered with IL2CPP before AddComponent can attach
                // it.
                Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ReactorNoiseControlBehaviour>();
                var go = new GameObject("ReactorNoiseControl");
                // HideAndDontSave together with DontDestroyOnLoad keeps the object, and its Update
                // loop, alive across scene loads and out of the hierarchy.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<ReactorNoiseControlBehaviour>();
                LogSource.LogInfo(ModTag + " loaded v0.1");
            }
            catch (Exception ex) { LogSource.LogError(ModTag + " init failed: " + ex); }
        }
    }

    /// <summary>
    /// The Harmony patches write this shared state, and the behaviour reads and clears it.
    /// </summary>
    internal static class ReactorNoiseControlState
    {
        /// <summary>
        /// Event IDs compared against the uint passed to Post; only PowerLoop is tracked, while the
        /// other five are only cancelled.
        /// </summary>
        internal const uint PowerLoop = 2054029125u;
        internal const uint Transition1To2 = 351743855u;
        internal const uint Transition1To3 = 3643524096u;
        internal const uint Transition2To1 = 2692002185u;
        internal const uint Transition2To3 = 357317039u;
        internal const uint Transition3To2 = 1010911017u;
        /// <summary>
        /// Set when a player is tracked or the listener ID changes, and cleared by Update after an
        /// apply pass, so a pass runs even when the percent is unchanged.
        /// </summary>
        internal static bool VolumeDirty;

        internal static bool IsReactorEvent(uint id)
        {
            return id == PowerLoop || id == Transition1To2 || id == Transition1To3 ||
                   id == Transition2To1 || id == Transition2To3 || id == Transition3To2;
        }

        internal static bool IsPowerLoop(uint id) { return id == PowerLoop; }

        /// <summary>
        /// True only when Enabled and InterceptMute are both on and the ID is one of the six; with
        /// either one off, every event passes through.
        /// </summary>
        internal static bool ShouldIntercept(uint id)
        {
            return ReactorNoiseControlPlugin.CfgEnabled.Value && ReactorNoiseControlPlugin.CfgInterceptMute.Value && IsReactorEvent(id);
        }

        /// <summary>
        /// Filled by Track, has null entries dropped in SetTotalVolume, and is emptied by
        /// StopTrackedPlayers.
        /// </summary>
        internal static readonly List<CellSoundPlayer> Players = new List<CellSoundPlayer>();

        internal static void Track(CellSoundPlayer player, uint eventID)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so a player whose
            // loop post was cancelled is still tracked here.
            if (player == null || !IsPowerLoop(eventID)) return;
            // The same player posts the loop again and again, so it is added only once.
            try { if (!Players.Contains(player)) Players.Add(player); } catch { }
            // A player tracked after the last apply pass gets the volume on the next one.
            VolumeDirty = true;
        }

        internal static void StopTrackedPlayers()
        {
            // Each Stop call is wrapped on its own, so one failing player does not stop the rest;
            // the list is cleared afterwards, and a stopped player is tracked again only when it
            // next posts the loop.
            for (var i = Players.Count - 1; i >= 0; i--)
            {
                var p = Players[i];
                if (p != null) { try { p.Stop(); } catch { } }
            }
            Players.Clear();
        }

        internal static void SetTotalVolume(float volume, ulong listenerId)
        {
            // A zero listener ID means RefreshListener has not found a listener yet; the caller
            // still clears VolumeDirty, but a later listener change or a newly tracked player sets
            // it again.
            if (listenerId == 0 || Players.Count == 0) return;
            // Walking backwards lets RemoveAt drop null entries without skipping the entry after
            // each one.
            for (var i = Players.Count - 1; i >= 0; i--)
            {
                var p = Players[i];
                if (p == null) { Players.RemoveAt(i); continue; }
                // Update passes the volume on a 0 to 1 scale, so TotalVolume 40 arrives as 0.4; it
                // is set per player game object for the given listener.
                try { AkSoundEnginePINVOKE.CSharp_SetGameObjectOutputBusVolume(p.ID, listenerId, volume); } catch { }
            }
        }
    }

    /// <summary>
    /// The two CellSound overloads get a prefix only, so they cancel events but track no player.
    /// </summary>
    [HarmonyPatch(typeof(CellSound), "Post", new Type[] { typeof(uint) })]
    static class CellSoundPostUInt
    {
        // Priority.First runs this prefix ahead of normally prioritised prefixes, and returning
        // false skips the original Post so the event never reaches Wwise.
        [HarmonyPriority(Priority.First), HarmonyPrefix]
        static bool Prefix(uint eventID)
        {
            return !ReactorNoiseControlState.ShouldIntercept(eventID);
        }
    }

    [HarmonyPatch(typeof(CellSound), "Post", new Type[] { typeof(uint), typeof(Vector3) })]
    static class CellSoundPostUIntVector
    {
        [HarmonyPriority(Priority.First), HarmonyPrefix]
        static bool Prefix(uint eventID) { return !ReactorNoiseControlState.ShouldIntercept(eventID); }
    }

    /// <summary>
    /// The player overloads also get a postfix that passes the instance to Track.
    /// </summary>
    [HarmonyPatch(typeof(CellSoundPlayer), "Post", new Type[] { typeof(uint), typeof(Vector3) })]
    static class PlayerPostUIntVector
    {
        [HarmonyPriority(Priority.First), HarmonyPrefix]
        static bool Prefix(uint eventID) { return !ReactorNoiseControlState.ShouldIntercept(eventID); }

        [HarmonyPostfix]
        static void Postfix(CellSoundPlayer __instance, uint eventID) { ReactorNoiseControlState.Track(__instance, eventID); }
    }

    [HarmonyPatch(typeof(CellSoundPlayer), "Post", new Type[] { typeof(uint), typeof(bool) })]
    static class PlayerPostUIntBool
    {
        [HarmonyPriority(Priority.First), HarmonyPrefix]
        static bool Prefix(uint eventID) { return !ReactorNoiseControlState.ShouldIntercept(eventID); }

        [HarmonyPostfix]
        static void Postfix(CellSoundPlayer __instance, uint eventID) { ReactorNoiseControlState.Track(__instance, eventID); }
    }

    public class ReactorNoiseControlBehaviour : MonoBehaviour
    {
        void Update()
        {
            try
            {
                if (ReactorNoiseControlPlugin.CfgEnabled == null) return;
                // The three timers run on unscaled time, so they keep going when the time scale is
                // zero; each starts at 0, so the first Update runs all three steps at once.
                if (Time.unscaledTime >= m_nextConfigCheck)
                {
                    m_nextConfigCheck = Time.unscaledTime + 1f;
                    CheckConfigReload();
                }
                // Disabled, nothing is stopped or set; the reload check above still runs, and the
                // mute edge is seen anew once enabled again.
                if (!ReactorNoiseControlPlugin.CfgEnabled.Value) { m_lastMute = false; return; }
                var mute = ReactorNoiseControlPlugin.CfgInterceptMute.Value;
                // Acts only on the change from off to on; with mute already on at start,
                // m_lastMute is false on the first frame, so the tracked players are stopped once.
                if (mute && !m_lastMute)
                {
                    ReactorNoiseControlState.StopTrackedPlayers();
                    ReactorNoiseControlPlugin.LogSource.LogInfo(ReactorNoiseControlPlugin.ModTag + " intercept mute ON");
                }
                if (!mute && m_lastMute)
                {
                    ReactorNoiseControlPlugin.LogSource.LogInfo(ReactorNoiseControlPlugin.ModTag + " intercept mute OFF");
                }
                m_lastMute = mute;
                if (Time.unscaledTime >= m_nextListener)
                {
                    m_nextListener = Time.unscaledTime + 2f;
                    RefreshListener();
                }
                if (Time.unscaledTime >= m_nextApply)
                {
                    m_nextApply = Time.unscaledTime + 0.2f;
                    // Clamping keeps an out-of-range setting usable: 150 becomes 100, which gives
                    // 1.0, and -5 becomes 0, which silences the players.
                    var percent = Mathf.Clamp(ReactorNoiseControlPlugin.CfgTotalVolume.Value, 0, 100);
                    // Warns once per period of mute; the reset below means that turning mute off
                    // and on again gives the warning anew.
                    if (mute && percent != 100 && !m_warnedIgnoredVolume)
                    {
                        m_warnedIgnoredVolume = true;
                        ReactorNoiseControlPlugin.LogSource.LogWarning(ReactorNoiseControlPlugin.ModTag + " TotalVolume is ignored while InterceptMute=true; set InterceptMute=false first.");
                    }
                    if (!mute) m_warnedIgnoredVolume = false;
                    // Reapplied only on a change of percent, listener or tracked players, not every 0.2 seconds;
                    // m_lastAppliedPercent starts at -1 so the first pass always applies.
                    if (percent != m_lastAppliedPercent || ReactorNoiseControlState.VolumeDirty)
                    {
                        ReactorNoiseControlState.SetTotalVolume(percent / 100f, s_listenerId);
                        m_lastAppliedPercent = percent;
                        ReactorNoiseControlState.VolumeDirty = false;
                    }
                }
            }
            catch (Exception ex) { ReactorNoiseControlPlugin.LogSource.LogError(ReactorNoiseControlPlugin.ModTag + " update failed: " + ex.Message); }
        }

        void CheckConfigReload()
        {
            try
            {
                var path = ReactorNoiseControlPlugin.ConfigFile != null ? ReactorNoiseControlPlugin.ConfigFile.ConfigFilePath : null;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                var writeTime = System.IO.File.GetLastWriteTimeUtc(path);
                // The first check only records the write time as a baseline, so the file that Load
                // just saved is not reloaded; later checks reload only when the time differs.
                if (m_lastConfigWrite == default) { m_lastConfigWrite = writeTime; return; }
                if (writeTime != m_lastConfigWrite)
                {
                    m_lastConfigWrite = writeTime;
                    ReactorNoiseControlPlugin.ConfigFile.Reload();
                    ReactorNoiseControlPlugin.LogSource.LogInfo(ReactorNoiseControlPlugin.ModTag + " config reloaded");
                }
            }
            catch (Exception ex) { ReactorNoiseControlPlugin.LogSource.LogWarning(ReactorNoiseControlPlugin.ModTag + " config reload failed: " + ex.Message); }
        }

        void RefreshListener()
        {
            try
            {
                // The cached listener is kept while it and its m_akListener still exist; otherwise
                // the first CellSoundListener found is taken.
                if (s_listener != null && s_listener.m_akListener != null) return;
                var all = UnityEngine.Object.FindObjectsOfType<CellSoundListener>();
                if (all != null && all.Length > 0 && all[0] != null && all[0].m_akListener != null)
                {
                    s_listener = all[0];
                    var id = AkSoundEngine.GetAkGameObjectID(s_listener.m_akListener.gameObject);
                    // A changed ID sets VolumeDirty, so the next apply pass sets the volumes
                    // against the new listener.
                    if (id != s_listenerId) { s_listenerId = id; ReactorNoiseControlState.VolumeDirty = true; }
                }
            }
            catch { }
        }

        private static ulong s_listenerId;
        private static CellSoundListener s_listener;
        private int m_lastAppliedPercent = -1;
        private float m_nextApply;
        private float m_nextListener;
        private bool m_lastMute;
        private bool m_warnedIgnoredVolume;
        /// <summary>
        /// The default value marks that no baseline write time has been taken yet.
        /// </summary>
        private DateTime m_lastConfigWrite;
        private float m_nextConfigCheck;
    }
}
