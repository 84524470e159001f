/*
 * Harmony patches that change game behaviour around a set of staff items and their effects, with
 * the item checks, tuning numbers and shared lists all coming from MagicStavesModule. Meadows
 * treasure chests can gain one extra staff part. The Mountain Railgun gets its own draw time, Eitr
 * drain, tooltip lines, an Eitr gate while drawing and a fizzle rule for shots released early.
 * Miasma-afflicted characters lose their resistances, and dominated characters show a countdown on
 * their hover name and keep their enemy HUD shown. Dominion state reaches remote clients through
 * the ZDO float "cwp_dom_until", while Plains field effects slow enemies and scale down Eitr and
 * health costs.
 */
namespace NewDualAxesMod
{
    // -------------------------------------------------------------------------
    // Meadows treasure chests can roll one extra staff part.
    // -------------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(global::Container), "AddDefaultItems")]
    public static class Container_AddDefaultItems_MeadowsParts_Patch
    {
        /// <summary>
        /// Runs after the game has filled the container with its default items. It adds at most one
        /// part, and returns early if any of the three parts is already inside, so repeated calls
        /// never stack parts.
        /// </summary>
        private static void Postfix(global::Container __instance)
        {
            try
            {
                if (__instance == null || __instance.GetInventory() == null) { return; }
                // Lowercasing makes the match case-insensitive, and Contains also matches instance
                // names that carry a suffix. A null name becomes an empty string and never
                // matches.
                string containerName = __instance.name != null ? __instance.name.ToLowerInvariant() : "";
                if (!containerName.Contains("treasurechest_meadows")) { return; }

                global::Inventory inventory = __instance.GetInventory();
                System.Collections.Generic.List<global::ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    // The check compares the shared item token names, not the prefab names used
                    // for spawning further down.
                    string itemName = items[i].m_shared != null ? items[i].m_shared.m_name : "";
                    if (itemName == "$item_part_windcrystal" || itemName == "$item_part_carvedhandle" || itemName == "$item_part_runicbinding")
                    {
                        return;
                    }
                }

                // Falls back to 0.55 when the config entry is not bound. Random.value lies in
                // [0,1], so with 0.55 about 55% of qualifying chests get a part.
                float dropChance = MagicStavesModule.MeadowsChestDropChance != null ? MagicStavesModule.MeadowsChestDropChance.Value : 0.55f;
                if (UnityEngine.Random.value <= dropChance && global::ObjectDB.instance != null)
                {
                    string[] candidates = new string[] { "PartWindCrystal", "PartCarvedHandle", "PartRunicBinding" };
                    // The int overload of Random.Range excludes the upper bound, so the index is
                    // 0, 1 or 2, each equally likely.
                    string selectedPrefabName = candidates[UnityEngine.Random.Range(0, candidates.Length)];
                    // If the prefab is not registered in ObjectDB, nothing is added and the chest
                    // keeps its default loot.
                    UnityEngine.GameObject prefab = global::ObjectDB.instance.GetItemPrefab(selectedPrefabName);
                    if (prefab != null)
                    {
                        inventory.AddItem(prefab, 1);
                    }
                }
            }
            catch
            {
                // Ignore container cases where inventory/prefabs are not available yet.
            }
        }
    }

    // -------------------------------------------------------------------------
    // Custom Mountain Railgun draw time + Eitr gating.
    // -------------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(global::Humanoid), "GetAttackDrawPercentage")]
    public static class Humanoid_GetAttackDrawPercentage_Mountain_Patch
    {
        /// <summary>
        /// Replaces the draw percentage for the Railgun only and returns false so the original
        /// result is skipped. The value is elapsed draw time divided by the required charge
        /// seconds, clamped to [0,1]. For example, with 3 s required, 1.5 s gives 0.5 and 4 s gives
        /// 1.
        /// </summary>
        private static bool Prefix(global::Humanoid __instance, float ___m_attackDrawTime, ref float __result)
        {
            if (__instance == null) { return true; }
            global::ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (!MagicStavesModule.IsMountainRailgun(weapon)) { return true; }

            // Covers both no charge and the -1 reset value that the bow draw patch writes, and it
            // avoids dividing a negative time.
            if (___m_attackDrawTime <= 0f)
            {
                __result = 0f;
                return false;
            }

            float requiredChargeSeconds = MagicStavesModule.GetMountainRequiredChargeSeconds(weapon);
            __result = UnityEngine.Mathf.Clamp01(___m_attackDrawTime / requiredChargeSeconds);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::ItemDrop.ItemData), "GetDrawEitrDrain")]
    public static class ItemData_GetDrawEitrDrain_Mountain_Patch
    {
        /// <summary>
        /// The module's per-second drain replaces the weapon's own value, and the bow draw Prefix
        /// below reads it back through GetDrawEitrDrain.
        /// </summary>
        private static bool Prefix(global::ItemDrop.ItemData __instance, ref float __result)
        {
            if (!MagicStavesModule.IsMountainRailgun(__instance)) { return true; }
            __result = MagicStavesModule.GetMountainDrawEitrPerSec(__instance);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(global::ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class ItemData_GetTooltip_MountainStats_Patch
    {
        // The values come from the qualityLevel argument, not from the item's current quality, so
        // a tooltip for another quality level shows that level's drain and charge time.
        private static void Postfix(global::ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            if (item == null || __result == null) { return; }
            if (!MagicStavesModule.IsMountainRailgun(item)) { return; }

            float drain = MagicStavesModule.GetMountainDrawEitrPerSecForQuality(qualityLevel);
            float chargeSeconds = MagicStavesModule.GetMountainRequiredChargeSecondsForQuality(qualityLevel);
            bool ru = MagicStavesModule.IsRussianLanguageSelected();
            // {0:0.#} prints at most one decimal, so 2.5 shows as "2.5" and 3 shows as "3".
            // {1:0.0} always prints one decimal, so 2 shows as "2.0". The Russian branch differs
            // only in the unit letter.
            string lineToInsert = ru
                ? string.Format("\n$item_staff_mountain_eitrhold: <color=orange>{0:0.#}</color>/с\n$item_staff_mountain_chargetime: <color=orange>{1:0.0}</color> с", drain, chargeSeconds)
                : string.Format("\n$item_staff_mountain_eitrhold: <color=orange>{0:0.#}</color>/s\n$item_staff_mountain_chargetime: <color=orange>{1:0.0}</color> s", drain, chargeSeconds);

            // The lines go just before the first anchor found, tried in this order: block power,
            // block armor, knockback, Eitr regen. Each anchor begins with a newline, so the
            // inserted text ends up between existing lines.
            int anchorIndex = __result.IndexOf("\n$item_blockpower:", System.StringComparison.Ordinal);
            if (anchorIndex < 0) { anchorIndex = __result.IndexOf("\n$item_blockarmor:", System.StringComparison.Ordinal); }
            if (anchorIndex < 0) { anchorIndex = __result.IndexOf("\n$item_knockback:", System.StringComparison.Ordinal); }
            if (anchorIndex < 0) { anchorIndex = __result.IndexOf("\n$item_eitrregen_modifier:", System.StringComparison.Ordinal); }

            if (anchorIndex >= 0)
            {
                __result = __result.Insert(anchorIndex, lineToInsert);
            }
            else
            {
                // With no anchor present, the stats are appended at the end of the tooltip.
                __result = __result + lineToInsert;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Player), "InMinorAction")]
    public static class Player_InMinorAction_MountainRailgun_Patch
    {
        /// <summary>
        /// Only turns a true result into false, and only when the player holds the Railgun and has
        /// no queued actions. With queued actions the original answer stands.
        /// </summary>
        private static void Postfix(global::Player __instance, ref bool __result)
        {
            if (!__result || __instance == null) { return; }
            if (__instance.GetActionQueueCount() > 0) { return; }

            global::ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (MagicStavesModule.IsMountainRailgun(weapon))
            {
                __result = false;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Player), "UpdateAttackBowDraw")]
    public static class Player_UpdateAttackBowDraw_MountainEitrGate_Patch
    {
        /// <summary>
        /// One static flag is shared by every Player instance. It makes sure the "_done" trigger
        /// fires once per charge, and it is cleared whenever the draw time is zero or below.
        /// </summary>
        private static bool s_firedReadyAnim = false;

        // Prefix: interrupt if there is no Eitr before start
        private static bool Prefix(global::Player __instance, global::ItemDrop.ItemData weapon, ref float ___m_attackDrawTime, bool ___m_attackHold, global::ZSyncAnimation ___m_zanim)
        {
            // For any other weapon, or a null player, the original draw update runs untouched.
            if (__instance == null || !MagicStavesModule.IsMountainRailgun(weapon)) { return true; }

            // It should reset when the charge resets
            if (___m_attackDrawTime <= 0f) { s_firedReadyAnim = false; }

            // This is null when the shared data or attack is missing, so every SetBool below is
            // guarded by the IsNullOrEmpty check.
            string animState = weapon.m_shared != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_drawAnimationState : null;

            // A released button with charge still present means the shot is being let go. The draw
            // bool is cleared here, and the original is then left to handle the release.
            if (!___m_attackHold && ___m_attackDrawTime > 0f)
            {
                // If released the mouse button due to discharge, HoldAttack must be forcibly turned off to maintain Attack=1 from ZSyncAnimation
                if (___m_zanim != null && !string.IsNullOrEmpty(animState)) { ___m_zanim.SetBool(animState, false); }
                return true;
            }

            // The drain comes from the patched GetDrawEitrDrain, so it is the module's Railgun
            // value. The gate applies only when the drain is positive and HaveEitr(0) reports
            // false.
            float eitrDrain = weapon.GetDrawEitrDrain();
            if (eitrDrain > 0f && !__instance.HaveEitr(0.0f))
            {
                // While the charge is maintained, the Eitr is interrupted when it runs out.
                if (___m_attackDrawTime > 0f)
                {
                    // Only the local player's HUD flashes, so a remote player running dry does not
                    // flash this client's Eitr bar.
                    if (__instance == global::Player.m_localPlayer && global::Hud.instance != null) { global::Hud.instance.EitrBarEmptyFlash(); }
                    
                    // Cancel ZSyncAnimation too to prevent the character from swinging weirdly
                    if (___m_zanim != null && !string.IsNullOrEmpty(animState)) { ___m_zanim.SetBool(animState, false); }

                    __instance.StartAttack(null, false); // immediately abort the attack
                    ___m_attackDrawTime = -1f;                              // reset the charge
                    s_firedReadyAnim = false;
                    return false;                                           // Abort original method execution
                }
                else if (___m_attackDrawTime == 0f && !__instance.InAttack())
                {
                    // On the first press with no Eitr, the cast is not allowed to start at all
                    if (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"))
                    {
                        if (__instance == global::Player.m_localPlayer && global::Hud.instance != null) { global::Hud.instance.EitrBarEmptyFlash(); }
                        // Once the draw time is -1, later Prefix calls clear s_firedReadyAnim and
                        // the draw percentage patch returns 0 until the charge starts over.
                        ___m_attackDrawTime = -1f; // Convert the virtual FSM freeze state into a reset state so that when the mouse is released, the cycle ends normally.
                        return false;              // Interrupt the character's forward progress to prevent him from starting shooting with Anim and a 0% failed shot damage result.
                    }
                }
            }

            return true;
        }

        // Postfix: set the animation to readyfire when 100%
        private static void Postfix(global::Player __instance, global::ItemDrop.ItemData weapon, float ___m_attackDrawTime, global::ZSyncAnimation ___m_zanim)
        {
            // Runs after the original has advanced m_attackDrawTime for this frame.
            if (__instance == null || ___m_zanim == null || !MagicStavesModule.IsMountainRailgun(weapon)) { return; }
            if (weapon.m_shared == null || weapon.m_shared.m_attack == null) { return; }

            string animState = weapon.m_shared.m_attack.m_drawAnimationState;
            if (string.IsNullOrEmpty(animState)) { return; }

            // Catch only those who are holding at the moment (Charging)
            if (___m_attackDrawTime > 0f)
            {
                // Once fully charged, release the draw loop and fire the ready trigger once.
                float pct = __instance.GetAttackDrawPercentage();
                // 0.999 rather than 1 still catches values that fall just short of 1, such as
                // 2.997 s over 3 s, which gives 0.999.
                if (pct >= 0.999f)
                {
                    ___m_zanim.SetBool(animState, false); // Forcibly close the draw loop to prevent holding state

                    if (!s_firedReadyAnim)
                    {
                        s_firedReadyAnim = true;
                        // The trigger name is the draw animation state with "_done" appended. The
                        // flag set on the line above keeps it from firing again on each later
                        // frame at full charge.
                        ___m_zanim.SetTrigger(animState + "_done");
                    }
                }
            }
            else
            {
                s_firedReadyAnim = false; // refresh state
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Attack), "Start")]
    public static class Attack_Start_MountainRailgun_Patch
    {
        /// <summary>
        /// Any Railgun shot released below 0.995 fizzles. For example, 0.99 fizzles and 1.0 fires.
        /// The ready animation uses 0.999, a slightly higher threshold, so a shot that showed as
        /// ready always passes this check.
        /// </summary>
        private static bool Prefix(global::Humanoid character, global::ItemDrop.ItemData weapon, float attackDrawPercentage, ref bool __result)
        {
            if (!MagicStavesModule.IsMountainRailgun(weapon)) { return true; }

            // Fizzle rule: a Railgun shot released before full charge fails
            if (attackDrawPercentage < 0.995f)
            {
                global::Player player = character as global::Player;
                if (player != null && player == global::Player.m_localPlayer) // Show cast failure to local player only
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_mtn_fizzle");
                    // The burst is placed 1.5 above the player's origin and 0.6 along the look
                    // direction, in a light blue colour. The remaining numbers are passed to
                    // SpawnImpactBurstLight as they are.
                    MagicStavesModule.SpawnImpactBurstLight(player.transform.position + UnityEngine.Vector3.up * 1.5f + player.GetLookDir() * 0.6f, new UnityEngine.Color(0.4f, 0.8f, 1f, 1f), 3f, 1.4f, 0.25f);
                }
                // The attack is blocked for every character. The message and light above only
                // appear for the local player.
                __result = false; // Block projectile launch
                return false;     // Skip the original attack start
            }

            return true;
        }
    }

    // -------------------------------------------------------------------------
    // Miasma-afflicted targets lose their resistances.
    // -------------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(global::Character), "GetDamageModifiers")]
    public static class Character_GetDamageModifiers_SwampMiasma_Patch
    {
        /// <summary>
        /// Each of the eight damage types is passed through StripResistModifier. __result is taken
        /// by ref, so the changed modifiers reach the caller.
        /// </summary>
        private static void Postfix(global::Character __instance, ref global::HitData.DamageModifiers __result)
        {
            if (__instance == null || !MagicStavesModule.IsCharacterMiasmaAfflicted(__instance)) { return; }

            __result.m_blunt = MagicStavesModule.StripResistModifier(__result.m_blunt);
            __result.m_slash = MagicStavesModule.StripResistModifier(__result.m_slash);
            __result.m_pierce = MagicStavesModule.StripResistModifier(__result.m_pierce);
            __result.m_fire = MagicStavesModule.StripResistModifier(__result.m_fire);
            __result.m_frost = MagicStavesModule.StripResistModifier(__result.m_frost);
            __result.m_lightning = MagicStavesModule.StripResistModifier(__result.m_lightning);
            __result.m_poison = MagicStavesModule.StripResistModifier(__result.m_poison);
            __result.m_spirit = MagicStavesModule.StripResistModifier(__result.m_spirit);
        }
    }

    // Some server/client damage pipelines bypass Character.GetDamageModifiers().
    // Temporarily clear immunities for the duration of RPC_Damage for afflicted targets only.
    [HarmonyLib.HarmonyPatch(typeof(global::Character), "RPC_Damage")]
    public static class Character_RPCDamage_SwampMiasmaImmunityBypass_Patch
    {
        /// <summary>
        /// The character's current modifiers are saved in __state, which Harmony hands to the
        /// Postfix. The stripped values therefore only apply while RPC_Damage itself runs.
        /// </summary>
        private static void Prefix(global::Character __instance, out global::HitData.DamageModifiers __state)
        {
            __state = __instance.m_damageModifiers;
            if (__instance != null && MagicStavesModule.IsCharacterMiasmaAfflicted(__instance))
            {
                __instance.m_damageModifiers.m_blunt = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_blunt);
                __instance.m_damageModifiers.m_slash = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_slash);
                __instance.m_damageModifiers.m_pierce = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_pierce);
                __instance.m_damageModifiers.m_fire = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_fire);
                __instance.m_damageModifiers.m_frost = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_frost);
                __instance.m_damageModifiers.m_lightning = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_lightning);
                __instance.m_damageModifiers.m_poison = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_poison);
                __instance.m_damageModifiers.m_spirit = MagicStavesModule.StripResistModifier(__instance.m_damageModifiers.m_spirit);
            }
        }

        /// <summary>
        /// Writes the saved modifiers back, whether or not they were stripped in the Prefix.
        /// </summary>
        private static void Postfix(global::Character __instance, global::HitData.DamageModifiers __state)
        {
            if (__instance != null)
            {
                __instance.m_damageModifiers = __state;
            }
        }
    }

    // -------------------------------------------------------------------------
// Blood Dominion Seconds timer display over target unit health bar.
// Dual injection path: local host cache scan + HoverName suffix.
// -------------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(global::Character), "GetHoverName")]
    public static class Character_GetHoverName_BloodDominionTimer_Patch
    {
        /// <summary>
        /// When the character has no dominion component but its ZDO holds an end time more than
        /// 0.05 s in the future, a component is added and synced, so a remote client can show the
        /// timer as well. The suffix rounds the remaining time up with a minimum of 1. For example,
        /// 4.2 s shows " (5s)" and 0.3 s shows " (1s)".
        /// </summary>
        private static void Postfix(global::Character __instance, ref string __result)
        {
            if (__instance == null) { return; }

            BloodDominionMinion modCtrl = __instance.GetComponent<BloodDominionMinion>();
            if (modCtrl == null)
            {
                ZNetView zn = __instance.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO() != null)
                {
                    float targetUntil = zn.GetZDO().GetFloat("cwp_dom_until", 0f);
                    if (targetUntil > (float)MagicStavesModule.GetWorldTimeSeconds() + 0.05f)
                    {
                        modCtrl = __instance.gameObject.AddComponent<BloodDominionMinion>();
                        modCtrl.SyncFromRemoteZDO(targetUntil);
                    }
                }
            }

            if (modCtrl == null || !modCtrl.IsActiveDominion) { return; }

            int seconds = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(modCtrl.RemainingSeconds));
            string suffix = MagicStavesModule.IsRussianLanguageSelected() ? "с" : "s";

            // The name is localized first so the EndsWith check sees the final text. If the name
            // already ends with the same timer suffix, it is left as it is, so the suffix is not
            // added twice.
            string processedName = __result != null ? __result : "";
            if (Localization.instance != null && processedName.IndexOf('$') >= 0)
            {
                processedName = Localization.instance.Localize(processedName);
            }

            string timerSuffix = string.Format(" ({0}{1})", seconds, suffix);
            if (!processedName.EndsWith(timerSuffix, System.StringComparison.Ordinal))
            {
                __result = processedName + timerSuffix;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::EnemyHud), "UpdateHuds")]
    public static class EnemyHud_UpdateHuds_DominionKeepVisible_Patch
    {
        /// <summary>
        /// The reflection handles below are looked up once by EnsureReflection and then reused on
        /// every HUD update.
        /// </summary>
        private static System.Reflection.FieldInfo s_hudsField;
        private static System.Reflection.FieldInfo s_hoverTimerField;
        private static System.Reflection.MethodInfo s_showHudMethod;
        private static bool s_reflectionInitialized = false;
        private static float s_nextRemoteScanTime = 0f;

        private static void EnsureReflection()
        {
            if (s_reflectionInitialized) { return; }
            // The flag is set before the lookups, so a lookup that fails is not retried each
            // frame. The handle stays null, and the Prefix then returns early.
            s_reflectionInitialized = true;

            s_hudsField = HarmonyLib.AccessTools.Field(typeof(global::EnemyHud), "m_huds");
            s_showHudMethod = HarmonyLib.AccessTools.Method(typeof(global::EnemyHud), "ShowHud");

            // HudData is a nested type, so it is found by name before its m_hoverTimer field can
            // be read.
            System.Type hudDataType = typeof(global::EnemyHud).GetNestedType("HudData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (hudDataType != null)
            {
                s_hoverTimerField = hudDataType.GetField("m_hoverTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
        }

        /// <summary>
        /// Works in two steps. First, a throttled scan registers dominions found in nearby ZDOs.
        /// Second, every active dominion within 32 m has its enemy HUD created if needed and its
        /// hover timer reset.
        /// </summary>
        private static void Prefix(global::EnemyHud __instance, global::Player player)
        {
            if (__instance == null || player == null) { return; }

            // Dedicated lightweight scan: remote clients register remote-server dominions.
            if (UnityEngine.Time.time >= s_nextRemoteScanTime)
            {
                // The scan runs at most once every 0.45 s. The timestamp is static, so the
                // schedule is shared by every EnemyHud instance.
                s_nextRemoteScanTime = UnityEngine.Time.time + 0.45f;
                System.Collections.Generic.List<global::Character> allChars = global::Character.GetAllCharacters();
                if (allChars != null)
                {
                    float gameTimeSec = (float)MagicStavesModule.GetWorldTimeSeconds();
                    for (int i = 0; i < allChars.Count; i++)
                    {
                        global::Character c = allChars[i];
                        if (c == null || c.IsPlayer() || c.IsDead()) { continue; }

                        // Characters farther than 40 m from the player are not scanned.
                        if (UnityEngine.Vector3.Distance(player.transform.position, c.transform.position) > 40f) { continue; }

                        ZNetView zn = c.GetComponent<ZNetView>();
                        if (zn == null || !zn.IsValid() || zn.GetZDO() == null) { continue; }

                        float targetUntil = zn.GetZDO().GetFloat("cwp_dom_until", 0f);
                        // This uses a 0.1 s margin, slightly wider than the 0.05 s in the hover
                        // name patch.
                        if (targetUntil > gameTimeSec + 0.1f)
                        {
                            BloodDominionMinion modCtrl = c.GetComponent<BloodDominionMinion>();
                            if (modCtrl == null)
                            {
                                modCtrl = c.gameObject.AddComponent<BloodDominionMinion>();
                            }
                            // Only inactive controllers are synced, so a controller that is
                            // already running keeps its own timer.
                            if (!modCtrl.IsActiveDominion)
                            {
                                modCtrl.SyncFromRemoteZDO(targetUntil);
                            }
                        }
                    }
                }
            }

            // With no active dominions, the reflection and dictionary work below is skipped.
            if (MagicStavesModule.s_allActiveDominions.Count == 0) { return; }

            EnsureReflection();
            if (s_hudsField == null || s_hoverTimerField == null) { return; }

            System.Collections.IDictionary hudsDict = s_hudsField.GetValue(__instance) as System.Collections.IDictionary;
            if (hudsDict == null) { return; }

            // The list is walked backwards so RemoveAt does not skip the next entry. Entries that
            // are still active but whose target is dead or missing are kept, only skipped for now.
            for (int i = MagicStavesModule.s_allActiveDominions.Count - 1; i >= 0; i--)
            {
                BloodDominionMinion dominion = MagicStavesModule.s_allActiveDominions[i];
                if (dominion == null || !dominion.IsActiveDominion || dominion.TargetCharacter == null || dominion.TargetCharacter.IsDead())
                {
                    if (dominion == null || !dominion.IsActiveDominion)
                    {
                        MagicStavesModule.s_allActiveDominions.RemoveAt(i);
                    }
                    continue;
                }

                // Keep enemies visible if they are within reasonable engagement radius (32 meters).
                if (UnityEngine.Vector3.Distance(player.transform.position, dominion.TargetCharacter.transform.position) > 32f) { continue; }

                if (!hudsDict.Contains(dominion.TargetCharacter) && s_showHudMethod != null)
                {
                    // ShowHud is called with the target and false. The dictionary is checked again
                    // afterwards because this call may add the entry.
                    s_showHudMethod.Invoke(__instance, new object[] { dominion.TargetCharacter, false });
                }

                if (hudsDict.Contains(dominion.TargetCharacter))
                {
                    object hudData = hudsDict[dominion.TargetCharacter];
                    if (hudData != null)
                    {
                        // Setting m_hoverTimer back to 0 on every update keeps it from growing
                        // while the dominion lasts.
                        s_hoverTimerField.SetValue(hudData, 0f);
                    }
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // Plains field effects.
    // - Slowed enemies move 40% slower.
    // - Buffed players pay 30% less eitr and 30% less health.
    // -------------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(global::SEMan), "ApplyStatusEffectSpeedMods")]
    public static class SEMan_ApplyStatusEffectSpeedMods_PlainsFieldSlow_Patch
    {
        /// <summary>
        /// The speed is scaled after the other status effect modifiers have been applied. For
        /// example, 5 becomes 3.
        /// </summary>
        private static void Postfix(global::Character ___m_character, ref float speed)
        {
            if (___m_character != null && MagicStavesModule.IsEnemyPlainsSlowed(___m_character))
            {
                speed *= 0.6f;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Character), "UseEitr")]
    public static class Character_UseEitr_PlainsFieldDiscount_Patch
    {
        /// <summary>
        /// The requested amount is scaled before the original uses it, and only positive amounts
        /// are changed. For example, 20 Eitr becomes 14.
        /// </summary>
        private static void Prefix(global::Character __instance, ref float eitr)
        {
            if (eitr > 0f && __instance != null && MagicStavesModule.IsPlayerPlainsBuffed(__instance))
            {
                eitr *= 0.7f; // 30% eitr discount
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Character), "TryUseEitr")]
    public static class Character_TryUseEitr_PlainsFieldDiscount_Patch
    {
        /// <summary>
        /// TryUseEitr's original method receives 70% of the requested amount. For example, 10
        /// becomes 7.
        /// </summary>
        private static void Prefix(global::Character __instance, ref float eitrUse)
        {
            if (eitrUse > 0f && __instance != null && MagicStavesModule.IsPlayerPlainsBuffed(__instance))
            {
                eitrUse *= 0.7f; // 30% eitr discount
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(global::Character), "UseHealth")]
    public static class Character_UseHealth_PlainsFieldDiscount_Patch
    {
        /// <summary>
        /// Health costs get the same 0.7 factor. For example, a 10 hp cost becomes 7.
        /// </summary>
        private static void Prefix(global::Character __instance, ref float hp)
        {
            if (hp > 0f && __instance != null && MagicStavesModule.IsPlayerPlainsBuffed(__instance))
            {
                hp *= 0.7f; // 30% health discount
            }
        }
    }
}
