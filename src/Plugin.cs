/*
 * Harmony patches let the local player answer when another player's kick knocks them down. Every
 * kick broadcast records the sender's Photon actor number and the time in a shared dictionary.
 * When a fall call aimed at the local character comes from a sender recorded in the last three
 * seconds, the fall is cancelled. The kicker's character then gets a death call sent to all
 * clients, the local character gets a 20-second invincibility affliction, and a two-second shield
 * is armed. While the shield holds, force calls on the local character are dropped and two unfall
 * calls follow. Notices go into a static list that a persistent IMGUI component draws and expires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace KickBecomeBones
{
    [BepInPlugin(Id, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string Id = "com.kickbecomebonesfix.plugin";
        public const string Name = "KickBecomeBonesFix";
        public const string Version = "1.1.1";

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(Name);
        internal static Plugin instance;
        internal static NoticeRenderer renderer;

        /// <summary>
        /// Maps a Photon actor number to the Time.time of that actor's latest kick broadcast.
        /// KickPressedPatch writes it and IsKickFrom reads it, and it is pruned only once it holds
        /// more than 16 entries.
        /// </summary>
        internal static readonly Dictionary<int, float> recentKickSenders = new Dictionary<int, float>();
        /// <summary>
        /// Time.time until which IsShielded holds for the local character; it starts at 0, so
        /// nothing is shielded before the first ArmShield.
        /// </summary>
        internal static float shieldUntil = 0f;
        /// <summary>
        /// Lets only the first force blocked in a shield window be answered with an opposite force;
        /// ArmShield clears it.
        /// </summary>
        internal static bool forceNegationSent = false;

        // 版本横幅
        void Awake()
        {
            // Static code such as ArmShield needs this instance to start coroutines on a
            // MonoBehaviour.
            instance = this;
            Log.LogInfo(Name + " " + Version + " loading.");
            Harmony harmony = new Harmony(Id);
            // Each patch class goes through TryPatch on its own, so if one fails to patch, the
            // error is logged and the others still apply.
            TryPatch(harmony, typeof(KickPressedPatch));
            TryPatch(harmony, typeof(KickedRagdollPatch));
            TryPatch(harmony, typeof(ShieldForceReceiverPatch));
            // Created at load so the first notice already has a renderer; ShowNotice calls this
            // again in case creation failed here.
            EnsureRenderer();
            Log.LogInfo(Name + " " + Version + " ready. Only the kicked player punishes the kicker.");
        }

        internal static void TryPatch(Harmony harmony, Type type)
        {
            try { harmony.PatchAll(type); Log.LogInfo("Patched " + type.Name + " OK."); }
            catch (Exception ex) { Log.LogError("Failed to patch " + type.Name + ": " + ex); }
        }

        // ---------------- 提示（IMGUI）----------------
        internal static void ShowNotice(string text, Color color)
        {
            // ShownAt is compared with Time.time in OnGUI, which fades a notice after 6.5 s and
            // drops it after 8 s.
            Notice n = new Notice { Text = text, ShownAt = Time.time, TextColor = color };
            notices.Add(n);
            Log.LogInfo("[踢击提示] " + text);
            EnsureRenderer();
        }

        internal static void EnsureRenderer()
        {
            // Unity's overloaded null check is also true for a destroyed component, so a destroyed
            // renderer gets replaced here.
            if (renderer != null) return;
            try {
                GameObject go = new GameObject("KickBecomeBonesNoticeRenderer");
                // Keeps the renderer, and so the notices, alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                renderer = go.AddComponent<NoticeRenderer>();
                Log.LogInfo("Notice renderer created.");
            } catch (Exception ex) { Log.LogError("Notice renderer creation failed: " + ex.Message); }
        }

        // ---------------- 通用 ----------------
        internal static Character GetCharacterFromInfo(PhotonMessageInfo info)
        {
            // Resolves the sender by comparing it with the controller of each character's
            // PhotonView; returns null if the sender is missing or no character matches.
            Player sender = info.Sender;
            if (sender == null) return null;
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                Character c = Character.AllCharacters[i];
                if (c == null || c.refs == null) continue;
                PhotonView v = c.refs.view;
                if (v == null) continue;
                Player owner = v.Controller;
                if (owner != null && owner.Equals(sender)) return c;
            }
            return null;
        }

        internal static string GetCharacterDisplayName(Character c)
        {
            // OnIWasKicked compares against this exact fallback string to decide when to
            // substitute another name.
            if (c == null) return "未知玩家";
            try { string n = c.characterName; if (!string.IsNullOrEmpty(n)) return n; } catch { }
            return "未知玩家";
        }

        internal static bool IsShielded(Character c)
        {
            // Only the local character can be shielded, and only while Time.time is below
            // shieldUntil.
            return c != null && c == Character.localCharacter && Time.time < shieldUntil;
        }

        internal static void PunishKicker(Character kicker)
        {
            // Skips kickers without a view, kickers already dead, and the local character, so the
            // victim never kills themselves.
            if (kicker == null || kicker.refs == null || kicker.refs.view == null) return;
            if (kicker.data == null || kicker.data.dead) return;
            if (kicker == Character.localCharacter) return;
            // RpcTarget.All runs the death on every client, this one included.
            kicker.refs.view.RPC("RPCA_Die", RpcTarget.All);
            Log.LogInfo("[踢击提示] 已处死踢人者 " + GetCharacterDisplayName(kicker));
        }

        internal static void ApplyMilk(Character c)
        {
            if (c == null || c.refs == null || c.refs.afflictions == null) return;
            // 复刻 PEAK 官方原版牛奶：20 秒无敌
            Peak.Afflictions.Affliction_Invincibility m = new Peak.Afflictions.Affliction_Invincibility();
            // Lasts 20 seconds, starts with no time elapsed, and is marked as coming from milk.
            m.totalTime = 20f;
            m.timeElapsed = 0f;
            m.isFromMilk = true;
            c.refs.afflictions.AddAffliction(m, false);
            Log.LogInfo("[踢击提示] 已给 " + GetCharacterDisplayName(c) + " 施加强化牛奶 20 秒。");
        }

        internal static void ArmShield()
        {
            // Example: kicked at Time.time 100 gives a shield until 102, with unfall calls at
            // about 100.25 and 101.05, both inside the window.
            shieldUntil = Time.time + 2f;
            forceNegationSent = false;
            // With no live instance the unfall coroutine is skipped, but the shield still arms.
            if (instance != null) instance.StartCoroutine(UnFallRoutine());
        }

        internal static void SendUnFall()
        {
            Character lc = Character.localCharacter;
            if (lc == null || lc.refs == null || lc.refs.view == null) return;
            lc.refs.view.RPC("RPCA_UnFall", RpcTarget.All);
        }

        internal static bool IsKickFrom(PhotonMessageInfo info)
        {
            if (info.Sender == null) return false;
            float t;
            // Example: a kick broadcast from actor 3 at time 50 makes fall calls from actor 3
            // count as kicks until time 53.
            if (recentKickSenders.TryGetValue(info.Sender.ActorNumber, out t))
            {
                return Time.time - t < 3f;
            }
            return false;
        }

        internal static void OnIWasKicked(Character kicker, PhotonMessageInfo info)
        {
            Character me = Character.localCharacter;
            string kickerName = GetCharacterDisplayName(kicker);
            // If the kicker has no character name, the sender's Photon nickname is used.
            if (kickerName == "未知玩家" && info.Sender != null) kickerName = info.Sender.NickName;
            string victimName = GetCharacterDisplayName(me);
            if (victimName == "未知玩家") victimName = "你";

            // OnGUI draws the first notice lowest and stacks later ones above it, so the "kicked
            // you" line ends up on top.
            ShowNotice("已施加强化牛奶（20 秒无敌），" + kickerName + " 已变成骷髅", new Color(0.72f, 1f, 0.72f));
            ShowNotice("被踢的是：" + victimName, new Color(0.92f, 0.92f, 0.92f));
            ShowNotice(kickerName + " 踢了你！", new Color(1f, 0.82f, 0.35f));

            // Each step has its own try block, so one failing step does not stop the ones after
            // it.
            try { ApplyMilk(me); } catch (Exception ex) { Log.LogError("Milk failed: " + ex); }
            try { PunishKicker(kicker); } catch (Exception ex) { Log.LogError("Punish failed: " + ex); }
            try { ArmShield(); } catch (Exception ex) { Log.LogError("Shield failed: " + ex); }
        }

        // ---------------- HUD（IMGUI 渲染：动态字体 + 自定义 GUIStyle）----------------
        internal class Notice { internal string Text; internal float ShownAt; internal Color TextColor; }
        /// <summary>
        /// ShowNotice adds to this list and OnGUI removes expired entries and draws the rest.
        /// </summary>
        internal static readonly List<Notice> notices = new List<Notice>();

        // 单个 IMGUI 组件：显式设置字体与样式
        internal class NoticeRenderer : MonoBehaviour
        {
            private Font _font;        // 动态生成的字体（带中文回退）
            private GUIStyle _style;
            private GUIStyle _small;
            private Texture2D _white;
            private bool _guiLogged = false;

            private void EnsureStyle()
            {
                // A white texture tinted through GUI.color draws both the backdrop and the border
                // bars.
                if (_white == null) _white = Texture2D.whiteTexture;
                // A non-null _style marks setup as done, so the font and styles are built only
                // once.
                if (_style != null) return; // 已初始化
                // 1) 动态创建带中文回退的字体（从 OS 字体按名称加载）
                if (_font == null)
                {
                    try
                    {
                        // Unity uses the first of these OS font names that is installed and falls
                        // back to the later ones for glyphs it lacks; the size is 24.
                        _font = Font.CreateDynamicFontFromOSFont(
                            new string[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "SimSun", "Noto Sans CJK SC", "Arial" },
                            24);
                    }
                    catch (Exception ex) { Log.LogError("Dynamic font creation failed: " + ex.Message); _font = null; }
                }
                // 2) 构造显式 GUIStyle
                try { _style = new GUIStyle(GUI.skin.label); }
                catch { _style = new GUIStyle(); }
                // Bold, centred text with no wrapping and overflow clipping, so a long notice
                // spills past the bar instead of being cut off.
                _style.fontSize = 24;
                _style.fontStyle = FontStyle.Bold;
                _style.alignment = TextAnchor.MiddleCenter;
                _style.wordWrap = false;
                _style.clipping = TextClipping.Overflow;
                if (_font != null) _style.font = _font;

                _small = new GUIStyle(_style);
                _small.fontSize = 16;
                _small.fontStyle = FontStyle.Normal;
            }

            private void OnGUI()
            {
                // Logged once, on the first OnGUI call.
                if (!_guiLogged) { _guiLogged = true; Log.LogInfo("NoticeRenderer OnGUI is active (IMGUI works)."); }

                if (notices.Count == 0) return;

                float now = Time.time;
                // 移除过期
                for (int i = notices.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so RemoveAt does not shift entries that have not
                    // been checked yet.
                    if (now - notices[i].ShownAt > 8f) notices.RemoveAt(i);
                }
                if (notices.Count == 0) return;

                // EnsureStyle runs here because GUI.skin is only usable inside OnGUI; if it fails,
                // nothing is drawn this frame.
                try { EnsureStyle(); } catch (Exception ex) { Log.LogError("Notice style setup failed: " + ex.Message); return; }

                // Bar width is 92% of the screen, capped at 1000 px; for example, 1920 wide gives
                // min(1766.4, 1000) = 1000, centred at x 460.
                float boxW = Mathf.Min(Screen.width * 0.92f, 1000f);
                float boxH = 40f;
                // The first bar sits at 68% of screen height, and each later bar is drawn 46 px
                // higher (40 high plus a 6 px gap).
                float y = Screen.height * 0.68f;

                Color old = GUI.color;
                foreach (Notice n in notices)
                {
                    float alpha = 1f;
                    float age = now - n.ShownAt;
                    // Alpha stays 1 until 6.5 s, then falls linearly to 0 at 8 s; for example, age
                    // 7.25 gives 1 − 0.75/1.5 = 0.5.
                    if (age > 6.5f) alpha = Mathf.Clamp01(1f - (age - 6.5f) / 1.5f);

                    Rect r = new Rect((Screen.width - boxW) / 2f, y, boxW, boxH);
                    // 背景条
                    GUI.color = new Color(0.03f, 0.03f, 0.06f, 0.78f * alpha);
                    GUI.DrawTexture(r, _white);
                    // 上下描边
                    GUI.color = new Color(n.TextColor.r, n.TextColor.g, n.TextColor.b, 0.95f * alpha);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), _white);
                    GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), _white);
                    // 文本：显式设置字体与颜色
                    GUI.color = new Color(n.TextColor.r, n.TextColor.g, n.TextColor.b, alpha);
                    GUI.Label(r, n.Text, _style);

                    y -= (boxH + 6f);
                }
                // Restores GUI.color so other IMGUI drawing is not tinted.
                GUI.color = old;
            }
        }

        // ======================== PATCHES ========================

        [HarmonyPatch(typeof(CharacterGrabbing), "RPCA_Kick")]
        internal static class KickPressedPatch
        {
            /// <summary>
            /// Runs after the game's kick RPC on each client that receives it, and records who
            /// kicked, not who was kicked.
            /// </summary>
            [HarmonyPostfix]
            internal static void Postfix(PhotonMessageInfo info)
            {
                try
                {
                    if (info.Sender == null) return;
                    // Overwrites any earlier time for the same actor.
                    recentKickSenders[info.Sender.ActorNumber] = Time.time;
                    Log.LogInfo("[踢击检测] 收到踢击广播，actor=" + info.Sender.ActorNumber + " (" + info.Sender.NickName + ")");
                    // Entries older than 5 s are collected first and removed afterwards, because a
                    // Dictionary cannot change while it is being enumerated.
                    if (recentKickSenders.Count > 16)
                    {
                        List<int> rm = new List<int>();
                        foreach (KeyValuePair<int, float> kv in recentKickSenders)
                            if (Time.time - kv.Value > 5f) rm.Add(kv.Key);
                        for (int i = 0; i < rm.Count; i++) recentKickSenders.Remove(rm[i]);
                    }
                }
                catch (Exception ex) { Log.LogError("KickPressedPatch error: " + ex); }
            }
        }

        /// <summary>
        /// The overload is picked by its parameter types; Harmony passes info to the prefix by
        /// matching the parameter name.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPCA_Fall", typeof(float), typeof(float), typeof(PhotonMessageInfo))]
        internal static class KickedRagdollPatch
        {
            [HarmonyPrefix]
            internal static bool Prefix(Character __instance, PhotonMessageInfo info)
            {
                try
                {
                    // Falls on characters other than the local one run unchanged.
                    if (__instance == null || __instance != Character.localCharacter) return true;

                    // A fall from anyone not recently seen kicking goes ahead; it is logged only
                    // when someone other than the local player sent it.
                    if (!IsKickFrom(info))
                    {
                        if (info.Sender != null && Character.localCharacter != null
                            && info.Sender.ActorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                        {
                            Log.LogInfo("[踢击检测] 本地角色被他人弄倒，但发送者不是近期踢击者，忽略。sender=" + info.Sender.ActorNumber + " (" + info.Sender.NickName + ")");
                        }
                        return true;
                    }

                    Character kicker = GetCharacterFromInfo(info);
                    // Without a matching character, or if the sender controls the local character,
                    // the fall goes ahead normally.
                    if (kicker == null || kicker == Character.localCharacter) return true;

                    Log.LogInfo("[踢击检测] 命中：被 " + GetCharacterDisplayName(kicker) + " 踢中。");
                    OnIWasKicked(kicker, info);
                    // Returning false skips the original RPCA_Fall, so the local character does
                    // not ragdoll.
                    return false;
                }
                catch (Exception ex) { Log.LogError("KickedRagdollPatch error: " + ex); return true; }
            }
        }

        [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition", typeof(Vector3), typeof(Vector3), typeof(float), typeof(PhotonMessageInfo))]
        internal static class ShieldForceReceiverPatch
        {
            [HarmonyPrefix]
            internal static bool Prefix(Character __instance, Vector3 force, Vector3 point, float radius)
            {
                try
                {
                    // Non-local or unshielded characters take force as usual.
                    if (!IsShielded(__instance)) return true;
                    if (!forceNegationSent)
                    {
                        forceNegationSent = true;
                        if (__instance.refs != null && __instance.refs.view != null)
                        {
                            // This call also reaches the local client, where the prefix runs again
                            // while still shielded with the flag already set, so it is dropped;
                            // only other clients apply the reversed force.
                            __instance.refs.view.RPC("RPCA_AddForceAtPosition", RpcTarget.All, -force, point, radius);
                        }
                    }
                    // Every force that arrives while shielded is dropped locally.
                    return false;
                }
                catch (Exception ex) { Log.LogError("ShieldForceReceiverPatch error: " + ex); return true; }
            }
        }

        internal static IEnumerator UnFallRoutine()
        {
            // Sends unfall 0.25 s and again 1.05 s after arming, both inside the 2-second shield.
            yield return new WaitForSeconds(0.25f);
            SendUnFall();
            yield return new WaitForSeconds(0.8f);
            SendUnFall();
        }
    }
}
