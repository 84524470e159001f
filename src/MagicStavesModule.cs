/*
 * Registers five craftable magic staves and three Meadows relic materials with Jotunn, builds the
 * shared particle materials and procedural textures and meshes their spells use, and keeps the
 * runtime tables that spell components consult. RegisterAllStavesAndParts runs setup in a fixed
 * order. Embedded meshes, icons and materials load first. Networked projectile and zone templates
 * and the Plains buff status effect come next. Parts and staves are then cloned from vanilla donor
 * prefabs, re-skinned and given new attack data, and finally the parts are added to Meadows chest
 * drop tables. BindConfigs must run before registration, because staff stats are read from the
 * bound entries at that moment. Static tables keyed by Character or player ID hold time-limited
 * afflictions, dominated minions and deployed totems shared by every cast.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using UnityEngine;

namespace NewDualAxesMod
{
    /// <summary>
    /// Five magic staves plus three Meadows relic parts.
    /// Meshes, materials and icons are loaded from embedded resources.
    /// </summary>
    public static class MagicStavesModule
    {
        // ------------------------------------------------------------------
        // Relic parts + prefab identifiers
        // ------------------------------------------------------------------
        public const string PartCrystalPrefab = "PartWindCrystal";
        /// <summary>
        /// Prefab names under which RegisterRelicPart and RegisterMagicStaff clone their donors.
        /// IsMountainRailgun, ReplaceStaffAttachGroup and InjectMeadowsChestDrops compare against
        /// or look up these same names, so renaming one must keep every comparison in step.
        /// </summary>
        public const string PartHandlePrefab = "PartCarvedHandle";
        public const string PartBindingPrefab = "PartRunicBinding";
        public const string MeadowsStaffPrefab = "StaffMeadows";
        public const string BlackForestStaffPrefab = "StaffBlackForest";
        public const string SwampStaffPrefab = "StaffSwamp";
        public const string MountainStaffPrefab = "StaffMountain";
        public const string PlainsStaffPrefab = "StaffPlains";

        // ------------------------------------------------------------------
        // Cached networked property keys on ZDO
        // ------------------------------------------------------------------
        internal const string ZdoKeyDuration = "cwp_dur";
        /// <summary>
        /// Field names for per-object values stored on a ZDO. Every peer must use identical strings
        /// for a value written by one client to be read by another.
        /// </summary>
        internal const string ZdoKeyQuality = "cwp_qual";
        internal const string ZdoKeyBeamStart = "cwp_bstart";
        internal const string ZdoKeyBeamEnd = "cwp_bend";
        internal const string ZdoKeyDomUntil = "cwp_dom_until";

        // ------------------------------------------------------------------
        // Balance constants
        // ------------------------------------------------------------------
        public const float PlainsTotemZoneRadius = 12.0f;
        /// <summary>
        /// Fixed balance values that are not exposed through config. The wind range matches the 21
        /// m quoted in both language descriptions of the Meadows staff.
        /// </summary>
        public const float MeadowsWindFlightRange = 21.0f;  // Projectile flight distance

        // Meadows Staff (Whispering Wind – Workbench L1, Projectile)
        public static ConfigEntry<float> MeadowsChestDropChance;
        /// <summary>
        /// These entries stay null until BindConfigs runs. GetMountainDrawEitrPerSecForQuality has
        /// fallbacks for that case, but RegisterAllStavesAndParts and RegisterDominatedMinion read
        /// .Value directly.
        /// </summary>
        public static ConfigEntry<float> MeadowsSlashDamage;
        public static ConfigEntry<float> MeadowsSlashPerLevel;
        public static ConfigEntry<float> MeadowsKnockbackForce;
        public static ConfigEntry<float> MeadowsEitrCost;
        public static ConfigEntry<string> MeadowsUpgradeRecipe;

        // Black Forest Staff (Blood Dominion – Blood Magic – Forge L1, Projectile)
        public static ConfigEntry<float> BlackForestEitrCost;
        public static ConfigEntry<float> BlackForestHealthPercent;
        public static ConfigEntry<float> BlackForestBaseCharmSeconds;
        public static ConfigEntry<float> BlackForestExtraCharmPerLevel;
        public static ConfigEntry<string> BlackForestRecipe;

        // Swamp Staff (Restless Spirit Censer – Forge L2, Projectile)
        public static ConfigEntry<float> SwampEitrCost;
        public static ConfigEntry<float> SwampCloudDuration;
        public static ConfigEntry<float> SwampCloudRadius;
        public static ConfigEntry<float> SwampTickDamage;
        public static ConfigEntry<float> SwampTickDamagePerLevel;
        public static ConfigEntry<string> SwampStaffRecipe;

        // Mountain Staff (Thor Tuning Railgun – Lightning – Forge L3, Bow Draw)
        public static ConfigEntry<float> MountainDrawEitrPerSec;
        public static ConfigEntry<float> MountainDrawEitrExtraPerLevel;
        public static ConfigEntry<float> MountainLightningDamage;
        public static ConfigEntry<float> MountainLightningPerLevel;
        public static ConfigEntry<string> MountainStaffRecipe;

        // Plains Staff (Blood Harvest – Blood Magic – Forge L4, Projectile)
        public static ConfigEntry<float> PlainsEitrCost;
        public static ConfigEntry<float> PlainsHealthPercent;
        public static ConfigEntry<float> PlainsTotemDuration;
        public static ConfigEntry<float> PlainsTotemExtraDurationPerLevel;
        public static ConfigEntry<string> PlainsStaffRecipe;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        public static void BindConfigs(ConfigFile config)
        {
            // Each Bind returns the value already stored in the BepInEx config file under this
            // section and key, or writes the given default when none exists. Renaming a section or
            // key therefore drops a player's edited value back to the default.
            MeadowsChestDropChance = config.Bind("4. Meadows Staff (Whispering Wind)",
                "MeadowsChestPartChance", 0.55f,
                "Chance (0.0 - 1.0) for each abandoned Meadows chest to contain 1-2 Whispering Wind Staff relic parts.");
            MeadowsSlashDamage = config.Bind("4. Meadows Staff (Whispering Wind)",
                "SlashDamage", 35f, "Base Wind Blade Slash damage at level 1.");
            MeadowsSlashPerLevel = config.Bind("4. Meadows Staff (Whispering Wind)",
                "SlashDamagePerLevel", 7f, "Extra Slash damage per staff upgrade level.");
            MeadowsKnockbackForce = config.Bind("4. Meadows Staff (Whispering Wind)",
                "KnockbackForce", 100f, "Exact Wind Blade knockback force (100).");
            MeadowsEitrCost = config.Bind("4. Meadows Staff (Whispering Wind)",
                "EitrCost", 18f, "Eitr cost per Wind Blade cast.");
            // Comma-separated Prefab:CraftAmount:UpgradePerLevel triples, passed as one string to
            // ParseAndAddRequirements during RegisterMagicStaff. Here the three relic parts cost 1
            // each to craft and 0 per upgrade, while Flint costs 0 to craft and 6 per upgrade
            // level.
            MeadowsUpgradeRecipe = config.Bind("4. Meadows Staff (Whispering Wind)",
                "Recipe",
                "PartWindCrystal:1:0,PartCarvedHandle:1:0,PartRunicBinding:1:0,Flint:0:6,DeerHide:0:4,Resin:0:8",
                "Workbench recipe (Prefab:CraftAmount:UpgradePerLevel).");

            BlackForestEitrCost = config.Bind("5. Black Forest Staff (Blood Dominion)",
                "EitrCost", 60f, "Eitr cost per Blood Dominion cast.");
            BlackForestHealthPercent = config.Bind("5. Black Forest Staff (Blood Dominion)",
                "HealthPercentageCost", 75f, "Current HP percentage cost per cast.");
            BlackForestBaseCharmSeconds = config.Bind("5. Black Forest Staff (Blood Dominion)",
                "BaseDominionSeconds", 30f, "Mind-control duration in seconds at level 1.");
            // RegisterDominatedMinion computes the duration as base + extra × (quality − 1), so
            // the defaults 30 and 15 give 30, 45, 60 and 75 seconds for qualities 1 to 4.
            BlackForestExtraCharmPerLevel = config.Bind("5. Black Forest Staff (Blood Dominion)",
                "ExtraSecondsPerLevel", 15f, "Additional mind-control seconds per staff upgrade level (+15s/lvl => 30/45/60/75s).");
            BlackForestRecipe = config.Bind("5. Black Forest Staff (Blood Dominion)",
                "Recipe",
                "Bronze:10:5,SurtlingCore:4:2,AncientSeed:5:2,TrophyGreydwarfShaman:1:0",
                "Forge level 1 recipe.");

            SwampEitrCost = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "EitrCost", 80f, "Eitr cost per Spirit Miasma cast.");
            SwampCloudDuration = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "CloudDurationSeconds", 8f, "Duration of the resistance-stripping Spirit Miasma cloud.");
            SwampCloudRadius = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "CloudRadiusMeters", 7.2f, "Radius of the Spirit Miasma cloud in meters.");
            // RegisterAllStavesAndParts splits this scalar into spirit and poison damage with
            // fixed factors 0.275 and 0.45, so it is never applied to the staff unchanged.
            SwampTickDamage = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "DamagePerSecond", 28f, "Base cloud DPS scalar at level 1 (Spirit portion reduced by 50%).");
            SwampTickDamagePerLevel = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "DamagePerSecondPerLevel", 7f, "Additional cloud DPS scalar per staff level.");
            SwampStaffRecipe = config.Bind("6. Swamp Staff (Restless Spirit Censer)",
                "Recipe",
                "Iron:18:8,ElderBark:15:6,Guck:8:4,Chain:2:1,WitheredBone:4:2",
                "Forge level 2 recipe.");

            MountainDrawEitrPerSec = config.Bind("7. Mountain Staff (Thor Tuning Railgun)",
                "DrawEitrDrainPerSecond", 10f, "Base continuous Eitr drain per second while charging the Lightning Railgun at level 1.");
            // GetMountainDrawEitrPerSecForQuality adds this once per level above 1. Registration
            // itself passes only the base drain to the attack's draw drain.
            MountainDrawEitrExtraPerLevel = config.Bind("7. Mountain Staff (Thor Tuning Railgun)",
                "DrawEitrDrainExtraPerLevel", 2f, "Additional Eitr drain per second added for each staff upgrade level (+2/s per level => 10, 12, 14, 16...).");
            MountainLightningDamage = config.Bind("7. Mountain Staff (Thor Tuning Railgun)",
                "LightningDamage", 150f, "Piercing Lightning damage at level 1 (3.0s charge).");
            // Sets the staff's per-level lightning damage. The longer charge time mentioned in the
            // description is computed separately by GetMountainRequiredChargeSecondsForQuality.
            MountainLightningPerLevel = config.Bind("7. Mountain Staff (Thor Tuning Railgun)",
                "LightningDamagePerLevel", 150f, "Extra Lightning damage per upgrade level (+150/lvl => 150/300/450/600; +0.5s charge time per level).");
            MountainStaffRecipe = config.Bind("7. Mountain Staff (Thor Tuning Railgun)",
                "Recipe",
                "Silver:20:10,Crystal:8:4,Obsidian:15:6,TrophyWolf:2:1",
                "Forge level 3 recipe.");

            PlainsEitrCost = config.Bind("8. Plains Staff (Blood Harvest)",
                "EitrCost", 50f, "Eitr cost per Blood Totem deployment.");
            PlainsHealthPercent = config.Bind("8. Plains Staff (Blood Harvest)",
                "HealthPercentageCost", 50f, "Current HP percentage cost per cast.");
            PlainsTotemDuration = config.Bind("8. Plains Staff (Blood Harvest)",
                "TotemDurationSeconds", 15f, "Base lifetime of the deployed Blood Totem field in seconds at level 1.");
            PlainsTotemExtraDurationPerLevel = config.Bind("8. Plains Staff (Blood Harvest)",
                "ExtraSecondsPerLevel", 5f, "Additional Blood Totem duration in seconds per upgrade level (+5s/lvl => 15/20/25/30s).");
            PlainsStaffRecipe = config.Bind("8. Plains Staff (Blood Harvest)",
                "Recipe",
                "BlackMetal:25:10,GoblinTotem:1:1,LinenThread:15:6,LoxPelt:4:2",
                "Forge level 4 recipe.");
        }

        /// <summary>
        /// Set only after every part, staff and chest injection has succeeded. Together with the
        /// Meadows staff still being present in ItemManager, it switches RegisterAllStavesAndParts
        /// to its re-inject-only path.
        /// </summary>
        private static bool s_registered;

        // Loaded assets
        internal static Mesh s_partCrystalMesh;
        /// <summary>
        /// Asset caches filled by LoadAllStaffAssets. Any of them may be null when its embedded
        /// resource failed to load; RegisterRelicPart and ApplyCustomStaffVisuals then skip the
        /// mesh swap, and icons are only assigned when non-null.
        /// </summary>
        internal static Material s_partCrystalMat;
        internal static Sprite s_partCrystalIcon;

        internal static Mesh s_partHandleMesh;
        internal static Material s_partHandleMat;
        internal static Sprite s_partHandleIcon;

        internal static Mesh s_partBindingMesh;
        internal static Material s_partBindingMat;
        internal static Sprite s_partBindingIcon;

        internal static Mesh s_meadowsMesh;
        internal static Material s_meadowsMat;
        internal static Sprite s_meadowsIcon;

        internal static Mesh s_bfMesh;
        internal static Material s_bfMat;
        internal static Sprite s_bfIcon;

        internal static Mesh s_swampMesh;
        internal static Material s_swampMat;
        internal static Sprite s_swampIcon;

        internal static Mesh s_mountainMesh;
        internal static Material s_mountainMat;
        internal static Sprite s_mountainIcon;

        internal static Mesh s_plainsMesh;
        internal static Material s_plainsMat;
        internal static Sprite s_plainsIcon;

        internal static Mesh s_plainsTotemMesh;
        internal static Material s_plainsTotemMat;
        internal static Sprite s_plainsTotemIcon;

        // Shared soft additive-smoke materials/textures
        private static Material s_additiveFxMat;
        /// <summary>
        /// Lazily built shared textures and materials. Each getter creates its object on the first
        /// call and returns the same instance afterwards, so a property change made through one
        /// caller shows on every effect using that instance.
        /// </summary>
        private static Texture2D s_softSmokePuffTex;
        private static Material s_softSmokeParticleMat;
        private static Texture2D s_rainStreakTex;
        private static Material s_bloodRainParticleMat;

        // ------------------------------------------------------------------
        // Language + translations
        // ------------------------------------------------------------------
        internal static bool IsRussianLanguageSelected()
        {
            // Compares against the language name that Localization reports and returns false
            // before Localization exists. RegisterDominatedMinion uses it to choose the seconds
            // suffix in its message.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
        }

        /// <summary>
        /// Caches for the wind blade's procedural arc texture, its additive material and its
        /// crescent mesh, each built on first request by its getter.
        /// </summary>
        private static Texture2D s_windFangTex;
        private static Material s_windFangMat;
        private static Mesh s_crescentBladeMesh;

        /// <summary>
        /// Adds English and Russian strings for the tokens that item data, the Plains status effect
        /// and caster messages use. Elsewhere in this file they appear with a leading $, for
        /// example "$item_staff_meadows" as a staff's shared name.
        /// </summary>
        public static void RegisterLocalizations()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "item_part_windcrystal", "Wind Crystal Shard" },
                { "item_part_windcrystal_desc", "A sky-blue quartz shard humming with restless gusts. Found in abandoned Meadows dwellings; one of three parts of the Staff of Whispering Wind." },
                { "item_part_carvedhandle", "Carved Ashwood Handle" },
                { "item_part_carvedhandle_desc", "An ancient ashwood staff grip wrapped in weathered deer leather. Found in abandoned Meadows chests." },
                { "item_part_runicbinding", "Runic Antler Binding" },
                { "item_part_runicbinding_desc", "A braided leather binding set with Eikthyr-carved bone prongs designed to cradle a wind crystal." },
                { "item_staff_meadows", "Staff of Whispering Wind" },
                { "item_staff_meadows_desc", "Assembled from forgotten Meadows relics. Releases piercing crescent blades of compressed wind with powerful knockback (21m range)." },
                { "item_staff_blackforest", "Staff of Blood Dominion" },
                { "item_staff_blackforest_desc", "A dark shamanic staff crowned with a ruby blood-heart. Releases a blood bolt that bursts into a crimson mist cloud, bending a struck foe into a temporary ally (30/45/60/75s by level, max 4 allies)." },
                { "item_staff_swamp", "Censer of Restless Spirit" },
                { "item_staff_swamp_desc", "A rusted iron censer forged from crypt chains and bog roots. Hurls spirit miasma that detonates into an 8-second cloud dealing damage and stripping ALL enemy damage resistances." },
                { "item_staff_mountain", "Thor's Thunder Tuning Staff" },
                { "item_staff_mountain_desc", "A silver-obsidian tuning fork etched with Thor's knot. Hold to charge and release a piercing hitscan lightning railgun beam through foes, trees, and structures." },
                { "item_staff_mountain_eitrhold", "Eitr drain" },
                { "item_staff_mountain_chargetime", "Charge time" },
                { "item_staff_plains", "Staff of Blood Harvest" },
                { "item_staff_plains_desc", "A Black Metal ritual staff that deploys a Blood Ritual Totem (15/20/25/30s by level, max 1 active totem) summoning a crimson rainstorm. Inside the blood rain, enemies move 40% slower while players gain +10% move speed, +50% HP & Eitr regen, and -30% to all stamina/eitr/health action costs." },
                { "se_plains_bloodfield_name", "Blood Totem Aura" },
                { "se_plains_bloodfield_tooltip", "Movement speed +10%\nHealth regeneration +50%\nEitr regeneration +50%\nAll stamina, eitr & health action costs -30%\nEnemies in field slowed by 40%" },
                { "msg_bf_boss_immune", "Bosses cannot be dominated!" },
                { "msg_bf_dominated", "Enemy dominated" },
                { "msg_mtn_fizzle", "Charge aborted! Hold until 100% charged" }
            });

            // The Russian table uses the same keys as the English one, so every token resolves in
            // either language.
            localization.AddTranslation("Russian", new Dictionary<string, string>
            {
                { "item_part_windcrystal", "Осколок Кристалла Ветра" },
                { "item_part_windcrystal_desc", "Небесно-голубой осколок кварца, в котором поёт ветер Лугов. Находится в сундуках заброшенных построек — одна из трёх частей Посоха Шепчущего Ветра." },
                { "item_part_carvedhandle", "Резная Ясеневая Рукоять" },
                { "item_part_carvedhandle_desc", "Древнее древко из ясеня, обмотанное выделанной оленьей кожей. Часть забытого посоха Лугов." },
                { "item_part_runicbinding", "Руническая Перевязь из Рога" },
                { "item_part_runicbinding_desc", "Плетёное крепление с роговыми зубцами и рунами ветра, удерживающее магический кристалл." },
                { "item_staff_meadows", "Посох Шепчущего Ветра" },
                { "item_staff_meadows_desc", "Собранный из древних реликвий Лугов посох магии стихий. Выпускает мощно отбрасывающие пронзающие серпы сжатого ветра на дальность 21 м." },
                { "item_staff_blackforest", "Посох Кровавого Подчинения" },
                { "item_staff_blackforest_desc", "Шаманский посох Чёрного Леса на магии крови. Снаряд оставляет кровавое облако захвата, подчиняя разум врага на 30/45/60/75 сек. по уровню (макс. союзников: 4)." },
                { "item_staff_swamp", "Кадило Беспокойного Духа" },
                { "item_staff_swamp_desc", "Болотное кадило магии стихий на ржавых цепях. Взрывает духовную миазму, оставляя на 8 секунд широкое облако дыма, наносящее урон и полностью снимающее все сопротивления и иммунитеты к урону у врагов." },
                { "item_staff_mountain", "Громовой Камертон Тора" },
                { "item_staff_mountain_desc", "Серебряно-обсидиановый рейлган магии стихий со знаком Тора. При полной зарядке выпускает мощный луч молнии навылет сквозь врагов, деревья и постройки." },
                { "item_staff_mountain_eitrhold", "Расход эйтра" },
                { "item_staff_mountain_chargetime", "Время зарядки" },
                { "item_staff_plains", "Посох Кровавой Жатвы" },
                { "item_staff_plains_desc", "Ритуальный посох Равнин на магии крови (15/20/25/30 сек. по уровню, лимит: 1 тотем). Призывает кровавый дождь в области тотема: замедляет врагов на 40%, ускоряет игроков на 10%, снижает все затраты бега/атак/блока и др. на 30% и повышает регенерацию здоровья и эйтра на 50%." },
                { "se_plains_bloodfield_name", "Поле Кровавого Тотема" },
                { "se_plains_bloodfield_tooltip", "Скорость передвижения: +10%\nВосстановление здоровья: +50%\nВосстановление эйтра: +50%\nВсе затраты выносливости, эйтра и здоровья: -30%\nВраги в поле замедлены на 40%" },
                { "msg_bf_boss_immune", "Босса нельзя подчинить!" },
                { "msg_bf_dominated", "Разум врага подчинён" },
                { "msg_mtn_fizzle", "Заряд сорвался! Удерживайте до полной зарядки" }
            });
        }

        // ------------------------------------------------------------------
        // Item registration
        // ------------------------------------------------------------------
        public static void RegisterAllStavesAndParts()
        {
            // Any exception stops the remaining steps and is logged, leaving s_registered false.
            // The next call then repeats the full setup, and the asset loader and template builder
            // skip whatever they already created.
            try
            {
                // Both conditions are required. If the Meadows staff has vanished from
                // ItemManager, s_registered alone would wrongly skip setup, so the whole
                // registration runs again.
                if (s_registered && ItemManager.Instance.GetItem(MeadowsStaffPrefab) != null)
                {
                    // On the already-registered path only the chest drop tables are refreshed.
                    // AddDropIfMissing makes this harmless when the chests already hold the parts.
                    InjectMeadowsChestDrops();
                    return;
                }

                Shader shader = NewDualAxesPlugin.FindValheimStandardShader();
                // Assets must load before templates, because EnsureSpellProjectileTemplates uses
                // the totem or Plains icon for its status effect. Templates must exist before the
                // staves, because each RegisterMagicStaff call reads a projectile template field
                // at call time; a null field would leave that staff with no attack projectile.
                LoadAllStaffAssets(shader);
                EnsureSpellProjectileTemplates();

                // Relic parts are registered before the donor check, so they exist even when no
                // vanilla staff prefab is found. The arguments are the target longest dimension in
                // metres and the item weight: crystal 0.26 m and 0.5, handle 0.58 m and 1.0,
                // binding 0.22 m and 0.5.
                RegisterRelicPart(PartCrystalPrefab, "$item_part_windcrystal", "$item_part_windcrystal_desc",
                    s_partCrystalMesh, s_partCrystalMat, s_partCrystalIcon, 0.26f, 0.50f);
                RegisterRelicPart(PartHandlePrefab, "$item_part_carvedhandle", "$item_part_carvedhandle_desc",
                    s_partHandleMesh, s_partHandleMat, s_partHandleIcon, 0.58f, 1.00f);
                RegisterRelicPart(PartBindingPrefab, "$item_part_runicbinding", "$item_part_runicbinding_desc",
                    s_partBindingMesh, s_partBindingMat, s_partBindingIcon, 0.22f, 0.50f);

                // When none of the four vanilla staves is loaded the method returns here. Staves
                // and chest drops stay unregistered and s_registered stays false, so a later call
                // tries again.
                string staffDonor = FindStaffDonorName();
                if (string.IsNullOrEmpty(staffDonor))
                {
                    NewDualAxesPlugin.ModLogger?.LogError("[MagicStaves] Could not find vanilla StaffFireball/StaffIceShards donor prefab!");
                    return;
                }

                // ------------------------------------------------------------------
                // 1. MEADOWS: Whispering Wind (Workbench L1)
                // ------------------------------------------------------------------
                RegisterMagicStaff(MeadowsStaffPrefab, staffDonor,
                    "$item_staff_meadows", "$item_staff_meadows_desc",
                    s_meadowsIcon, s_meadowsMesh, s_meadowsMat,
                    targetLengthMeters: 2.13f,
                    glowColor: new Color(0.40f, 0.92f, 1.00f, 1.0f),
                    glowYOffset: 1.00f,
                    skillType: Skills.SkillType.ElementalMagic,
                    station: CraftingStations.Workbench,
                    minStationLevel: 1,
                    recipeStr: MeadowsUpgradeRecipe.Value,
                    eitrCost: MeadowsEitrCost.Value,
                    drawEitrPerSec: 0f,
                    healthPctCost: 0f,
                    projectilePrefab: s_windBladeProjPrefab,
                    projectileVel: 25f,                // projectile speed
                    slashDmg: MeadowsSlashDamage.Value,
                    slashPerLvl: MeadowsSlashPerLevel.Value,
                    lightningDmg: 0f, lightningPerLvl: 0f, spiritDmg: 0f, spiritPerLvl: 0f, poisonDmg: 0f, poisonPerLvl: 0f,
                    isBowDrawRailgun: false,
                    maxQuality: 4,
                    attackForce: MeadowsKnockbackForce.Value,
                    toolTier: 0,
                    blockPower: 20f,
                    maxDurability: 160f);

                // ------------------------------------------------------------------
                // 2. BLACK FOREST: Blood Dominion (BLOOD MAGIC – Forge L1)
                // ------------------------------------------------------------------
                RegisterMagicStaff(BlackForestStaffPrefab, staffDonor,
                    "$item_staff_blackforest", "$item_staff_blackforest_desc",
                    s_bfIcon, s_bfMesh, s_bfMat,
                    targetLengthMeters: 2.16f,
                    glowColor: new Color(1.00f, 0.14f, 0.18f, 1.0f),
                    glowYOffset: 1.02f,
                    skillType: Skills.SkillType.BloodMagic,
                    station: CraftingStations.Forge,
                    minStationLevel: 1,
                    recipeStr: BlackForestRecipe.Value,
                    eitrCost: BlackForestEitrCost.Value,
                    drawEitrPerSec: 0f,
                    healthPctCost: BlackForestHealthPercent.Value,
                    projectilePrefab: s_bloodDominionProjPrefab,
                    projectileVel: 28f,                // projectile speed
                    slashDmg: 0f,
                    slashPerLvl: 0f, lightningDmg: 0f, lightningPerLvl: 0f, spiritDmg: 12f, spiritPerLvl: 0f, poisonDmg: 0f, poisonPerLvl: 0f,
                    isBowDrawRailgun: false,
                    maxQuality: 4,
                    attackForce: 25f,
                    toolTier: 1,                      // Forge L1 craftable
                    blockPower: 28f,
                    maxDurability: 180f);

                // ------------------------------------------------------------------
                // 3. SWAMP: Restless Spirit Censer (Spirit / Poison – Forge L2)
                // ------------------------------------------------------------------
                RegisterMagicStaff(SwampStaffPrefab, staffDonor,
                    "$item_staff_swamp", "$item_staff_swamp_desc",
                    s_swampIcon, s_swampMesh, s_swampMat,
                    targetLengthMeters: 2.20f,
                    glowColor: new Color(0.22f, 1.00f, 0.58f, 1.0f),
                    glowYOffset: 0.90f,
                    skillType: Skills.SkillType.ElementalMagic,
                    station: CraftingStations.Forge,
                    minStationLevel: 2,
                    recipeStr: SwampStaffRecipe.Value,
                    eitrCost: SwampEitrCost.Value,
                    drawEitrPerSec: 0f,
                    healthPctCost: 0f,
                    projectilePrefab: s_swampMiasmaProjPrefab,
                    projectileVel: 20f,
                    slashDmg: 0f, slashPerLvl: 0f, lightningDmg: 0f, lightningPerLvl: 0f,
                    spiritDmg: SwampTickDamage.Value * 0.275f,
                    spiritPerLvl: SwampTickDamagePerLevel.Value * 0.275f,
                    poisonDmg: SwampTickDamage.Value * 0.45f,
                    poisonPerLvl: SwampTickDamagePerLevel.Value * 0.45f,
                    isBowDrawRailgun: false,
                    maxQuality: 4,
                    attackForce: 25f,
                    toolTier: 2,
                    blockPower: 34f,
                    maxDurability: 200f);

                // ------------------------------------------------------------------
                // 4. MOUNTAIN: Thor Tuning Railgun (Lightning – Forge L3)
                // ------------------------------------------------------------------
                string mtnDonor = FindDundrDonorName(staffDonor);
                // The railgun clones a lightning staff or a crossbow when one is available, so it
                // starts from that donor's attack and animation data; otherwise it falls back to
                // the ordinary staff donor. Its per-cast Eitr cost is zero because it pays per
                // second while drawing.
                RegisterMagicStaff(MountainStaffPrefab, mtnDonor,
                    "$item_staff_mountain", "$item_staff_mountain_desc",
                    s_mountainIcon, s_mountainMesh, s_mountainMat,
                    targetLengthMeters: 2.28f,
                    glowColor: new Color(0.35f, 0.80f, 1.00f, 1.0f),
                    glowYOffset: 1.08f,
                    skillType: Skills.SkillType.ElementalMagic,
                    station: CraftingStations.Forge,
                    minStationLevel: 3,
                    recipeStr: MountainStaffRecipe.Value,
                    eitrCost: 0f,
                    drawEitrPerSec: MountainDrawEitrPerSec.Value,
                    healthPctCost: 0f,
                    projectilePrefab: s_mountainDummyProjPrefab,
                    projectileVel: 60f,
                    slashDmg: 0f, slashPerLvl: 0f,
                    lightningDmg: MountainLightningDamage.Value, lightningPerLvl: MountainLightningPerLevel.Value,
                    spiritDmg: 0f, spiritPerLvl: 0f, poisonDmg: 0f, poisonPerLvl: 0f,
                    isBowDrawRailgun: true,
                    maxQuality: 4,
                    attackForce: 55f,
                    toolTier: 3,
                    blockPower: 40f,
                    maxDurability: 220f);

                // ------------------------------------------------------------------
                // 5. PLAINS: Blood Harvest (BLOOD MAGIC / FIELD – Forge L4)
                // ------------------------------------------------------------------
                RegisterMagicStaff(PlainsStaffPrefab, staffDonor,
                    "$item_staff_plains", "$item_staff_plains_desc",
                    s_plainsIcon, s_plainsMesh, s_plainsMat,
                    targetLengthMeters: 2.26f,
                    glowColor: new Color(1.00f, 0.12f, 0.16f, 1.0f),
                    glowYOffset: 1.05f,
                    skillType: Skills.SkillType.BloodMagic,
                    station: CraftingStations.Forge,
                    minStationLevel: 4,
                    recipeStr: PlainsStaffRecipe.Value,
                    eitrCost: PlainsEitrCost.Value,
                    drawEitrPerSec: 0f,
                    healthPctCost: PlainsHealthPercent.Value,
                    projectilePrefab: s_plainsTotemProjPrefab,
                    projectileVel: 24f,                // projectile speed
                    slashDmg: 0f, slashPerLvl: 0f, lightningDmg: 0f, lightningPerLvl: 0f, spiritDmg: 0f, spiritPerLvl: 0f, poisonDmg: 0f, poisonPerLvl: 0f,
                    isBowDrawRailgun: false,
                    maxQuality: 4,
                    attackForce: 25f,
                    toolTier: 4,
                    blockPower: 48f,
                    maxDurability: 240f);

                // Injection runs only after all five staves registered without exception. It is
                // also the only work done on the early-return path at the top.
                InjectMeadowsChestDrops();

                s_registered = true;
                NewDualAxesPlugin.ModLogger?.LogInfo("[MagicStaves] Registered 3 Meadows relic parts + 5 Magic Staves (v1.0.0)!");
            }
            catch (Exception ex)
            {
                // Logs the exception with its stack trace. Nothing is rolled back, so items
                // registered before the failure stay registered.
                NewDualAxesPlugin.ModLogger?.LogError($"[MagicStaves] Failed to register staves: {ex}");
            }
        }

        /// <summary>
        /// Returns the first of these vanilla staves present in PrefabManager, in the listed order,
        /// or null when none is loaded. The name rather than the prefab is returned because cloning
        /// is done by name.
        /// </summary>
        private static string FindStaffDonorName()
        {
            string[] candidates = new[]
            {
                "StaffFireball",
                "StaffIceShards",
                "StaffClusterbomb",
                "StaffSkeleton"
            };

            foreach (string candidate in candidates)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the Mountain staff donor: the lightning staff first, then two crossbows, whose
        /// draw-style attacks fit the crossbow animation state RegisterMagicStaff sets for the
        /// railgun. Falls back to the given name, which is the ordinary staff donor.
        /// </summary>
        private static string FindDundrDonorName(string fallbackStaffDonor)
        {
            string[] candidates = new[]
            {
                "StaffLightning",
                "CrossbowArbalest",
                "CrossbowRipper"
            };

            foreach (string candidate in candidates)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    return candidate;
                }
            }

            return fallbackStaffDonor;
        }

        // ==================================================================
        // Embedded mesh / icon loaders + soft-material builders
        // ==================================================================
        private static void LoadAllStaffAssets(Shader shader)
        {
            // The Meadows mesh guards the whole batch. Once it has loaded, every later call
            // returns at once; if it is null, all assets are loaded again, including ones that
            // loaded before.
            if (s_meadowsMesh != null)
            {
                return;
            }

            // Each item follows the same pattern: a gzip-compressed mesh resource with its object
            // name, a PNG icon, and a material built from albedo, roughness, normal and emission
            // textures. The final colour argument is often scaled above 1, for example ×2.2, which
            // gives channel values greater than one.
            s_partCrystalMesh = NewDualAxesPlugin.LoadEmbeddedMesh("Part_WindCrystal.bin.gz", "Part_WindCrystal");
            s_partCrystalIcon = NewDualAxesPlugin.LoadEmbeddedSprite("Part_WindCrystal_Icon.png");
            s_partCrystalMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_Part_WindCrystal",
                "Part_WindCrystal_Albedo.png", "Part_WindCrystal_Roughness.png", "Part_WindCrystal_Normal.png", "Part_WindCrystal_Emission.png",
                0.25f, new Color(0.55f, 0.95f, 1f, 1f) * 2.2f);

            s_partHandleMesh = NewDualAxesPlugin.LoadEmbeddedMesh("Part_CarvedHandle.bin.gz", "Part_CarvedHandle");
            s_partHandleIcon = NewDualAxesPlugin.LoadEmbeddedSprite("Part_CarvedHandle_Icon.png");
            s_partHandleMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_Part_CarvedHandle",
                "Part_CarvedHandle_Albedo.png", "Part_CarvedHandle_Roughness.png", "Part_CarvedHandle_Normal.png", "Part_CarvedHandle_Emission.png",
                0.15f, Color.white);

            s_partBindingMesh = NewDualAxesPlugin.LoadEmbeddedMesh("Part_RunicBinding.bin.gz", "Part_RunicBinding");
            s_partBindingIcon = NewDualAxesPlugin.LoadEmbeddedSprite("Part_RunicBinding_Icon.png");
            s_partBindingMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_Part_RunicBinding",
                "Part_RunicBinding_Albedo.png", "Part_RunicBinding_Roughness.png", "Part_RunicBinding_Normal.png", "Part_RunicBinding_Emission.png",
                0.2f, new Color(0.45f, 0.9f, 1f, 1f) * 1.5f);

            s_meadowsMesh = NewDualAxesPlugin.LoadEmbeddedMesh("MeadowsStaff.bin.gz", "MeadowsStaff");
            s_meadowsIcon = NewDualAxesPlugin.LoadEmbeddedSprite("MeadowsStaff_Icon.png");
            s_meadowsMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_MeadowsStaff",
                "MeadowsStaff_Albedo.png", "MeadowsStaff_Roughness.png", "MeadowsStaff_Normal.png", "MeadowsStaff_Emission.png",
                0.25f, Color.white * 2.0f);

            s_bfMesh = NewDualAxesPlugin.LoadEmbeddedMesh("BlackForestStaff.bin.gz", "BlackForestStaff");
            s_bfIcon = NewDualAxesPlugin.LoadEmbeddedSprite("BlackForestStaff_Icon.png");
            s_bfMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_BlackForestStaff",
                "BlackForestStaff_Albedo.png", "BlackForestStaff_Roughness.png", "BlackForestStaff_Normal.png", "BlackForestStaff_Emission.png",
                0.65f, Color.white * 2.2f);

            s_swampMesh = NewDualAxesPlugin.LoadEmbeddedMesh("SwampStaff.bin.gz", "SwampStaff");
            s_swampIcon = NewDualAxesPlugin.LoadEmbeddedSprite("SwampStaff_Icon.png");
            s_swampMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_SwampStaff",
                "SwampStaff_Albedo.png", "SwampStaff_Roughness.png", "SwampStaff_Normal.png", "SwampStaff_Emission.png",
                0.68f, Color.white * 2.2f);

            s_mountainMesh = NewDualAxesPlugin.LoadEmbeddedMesh("MountainStaff.bin.gz", "MountainStaff");
            s_mountainIcon = NewDualAxesPlugin.LoadEmbeddedSprite("MountainStaff_Icon.png");
            s_mountainMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_MountainStaff",
                "MountainStaff_Albedo.png", "MountainStaff_Roughness.png", "MountainStaff_Normal.png", "MountainStaff_Emission.png",
                0.85f, Color.white * 2.4f);

            s_plainsMesh = NewDualAxesPlugin.LoadEmbeddedMesh("PlainsStaff.bin.gz", "PlainsStaff");
            s_plainsIcon = NewDualAxesPlugin.LoadEmbeddedSprite("PlainsStaff_Icon.png");
            s_plainsMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_PlainsStaff",
                "PlainsStaff_Albedo.png", "PlainsStaff_Roughness.png", "PlainsStaff_Normal.png", "PlainsStaff_Emission.png",
                0.80f, Color.white * 2.3f);

            // The totem icon loaded here is also used for the Plains status effect in
            // EnsureSpellProjectileTemplates, with the Plains staff icon as fallback.
            s_plainsTotemMesh = NewDualAxesPlugin.LoadEmbeddedMesh("PlainsHarvestTotem.bin.gz", "PlainsHarvestTotem");
            s_plainsTotemIcon = NewDualAxesPlugin.LoadEmbeddedSprite("PlainsHarvestTotem_Icon.png");
            s_plainsTotemMat = NewDualAxesPlugin.BuildValheimMaterial(shader, "Mat_PlainsHarvestTotem",
                "PlainsHarvestTotem_Albedo.png", "PlainsHarvestTotem_Roughness.png", "PlainsHarvestTotem_Normal.png", "PlainsHarvestTotem_Emission.png",
                0.75f, Color.white * 2.5f);
        }

        /// <summary>
        /// Returns one shared additive material for spell effects. It takes the first shader found
        /// along a fallback chain that ends at the Valheim standard shader.
        /// </summary>
        internal static Material GetAdditiveFxMaterial()
        {
            if (s_additiveFxMat != null)
            {
                return s_additiveFxMat;
            }

            Shader shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Additive");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = NewDualAxesPlugin.FindValheimStandardShader();
            }

            s_additiveFxMat = new Material(shader);
            s_additiveFxMat.name = "Mat_MagicStaves_FX";
            // Every property write is guarded by HasProperty because the chosen shader varies.
            // Properties the fallback shader lacks are simply left unset.
            if (s_additiveFxMat.HasProperty("_Mode")) s_additiveFxMat.SetFloat("_Mode", 4f);
            // SrcAlpha as source and One as destination blend adds colour onto whatever is behind.
            // Overlapping effects therefore brighten instead of hiding each other.
            if (s_additiveFxMat.HasProperty("_SrcBlend")) s_additiveFxMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (s_additiveFxMat.HasProperty("_DstBlend")) s_additiveFxMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // Depth writes are off so transparent layers do not hide one another. Render queue
            // 3000 is Unity's transparent queue, drawn after opaque geometry.
            if (s_additiveFxMat.HasProperty("_ZWrite")) s_additiveFxMat.SetInt("_ZWrite", 0);
            s_additiveFxMat.renderQueue = 3000;
            return s_additiveFxMat;
        }

        /// <summary>
        /// Builds a 128×128 soft round smoke sprite with noise-warped edges. Pixels outside the
        /// unit disk are fully transparent white.
        /// </summary>
        internal static Texture2D GetSoftSmokePuffTexture()
        {
            if (s_softSmokePuffTex != null)
            {
                return s_softSmokePuffTex;
            }

            s_softSmokePuffTex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            s_softSmokePuffTex.name = "Tex_MagicStaves_SoftSmokePuff";
            s_softSmokePuffTex.wrapMode = TextureWrapMode.Clamp;
            s_softSmokePuffTex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 128];
            // Dividing by 127 and then applying ×2−1 maps pixel 0 to −1 and pixel 127 to +1, so
            // the disk touches all four borders. Pixel 64 maps to about 0.008.
            float invSize = 1f / 127f;
            for (int y = 0; y < 128; y++)
            {
                float py = (y * invSize) * 2f - 1f;
                for (int x = 0; x < 128; x++)
                {
                    float px = (x * invSize) * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    if (r >= 1f)
                    {
                        pixels[y * 128 + x] = new Color(1f, 1f, 1f, 0f);
                        continue;
                    }

                    // Three noise octaves of rising frequency are weighted 0.55, 0.3 and 0.15,
                    // which sum to 1, so n stays in Perlin's roughly 0–1 range. The fixed offsets
                    // make the pattern identical on every run.
                    float n1 = Mathf.PerlinNoise(px * 2.1f + 4.3f, py * 2.1f + 7.9f);
                    float n2 = Mathf.PerlinNoise(px * 4.4f + 13.7f, py * 4.4f + 2.5f);
                    float n3 = Mathf.PerlinNoise(px * 8.5f + 21.1f, py * 8.5f + 16.4f);
                    float n = n1 * 0.55f + n2 * 0.3f + n3 * 0.15f;
                    // The warp moves the effective radius by at most ±0.13 and grows with
                    // distance, reaching full strength at r ≈ 0.74. The centre stays round while
                    // the rim becomes ragged.
                    float edgeWarp = (n - 0.5f) * 0.26f * Mathf.Clamp01(r * 1.35f);
                    float rr = Mathf.Clamp01(r + edgeWarp);
                    // Alpha is the product of two falloffs. core fades smoothly over the unwarped
                    // radius, and rim = edge²(3 − 2·edge) fades over the warped one. At the centre
                    // both are near 1, so with n = 0.5 alpha is 1 × 1 × lerp(0.62, 1.22, 0.5) =
                    // 0.92.
                    float core = 1f - Mathf.SmoothStep(0f, 0.96f, r);
                    float edge = 1f - rr;
                    float rim = edge * edge * (3f - 2f * edge);
                    float alpha = Mathf.Clamp01(rim * core * Mathf.Lerp(0.62f, 1.22f, n));
                    // Red and blue drop to 84% where noise is low while green stays at 1, which
                    // gives thin areas a slight tint.
                    float whiteBoost = Mathf.Lerp(0.84f, 1f, n);
                    pixels[y * 128 + x] = new Color(whiteBoost, 1f, whiteBoost * 0.96f, alpha);
                }
            }

            s_softSmokePuffTex.SetPixels(pixels);
            // Apply(true, false) recomputes the mipmaps this texture was created with and keeps
            // the pixel data readable on the CPU.
            s_softSmokePuffTex.Apply(true, false);
            return s_softSmokePuffTex;
        }

        /// <summary>
        /// Alpha-blended counterpart of the additive FX material, textured with the smoke puff.
        /// SrcAlpha/OneMinusSrcAlpha blending lets smoke cover what is behind it instead of
        /// brightening it.
        /// </summary>
        internal static Material GetSoftSmokeParticleMaterial()
        {
            if (s_softSmokeParticleMat != null)
            {
                return s_softSmokeParticleMat;
            }

            Shader shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = NewDualAxesPlugin.FindValheimStandardShader();
            }

            s_softSmokeParticleMat = new Material(shader);
            s_softSmokeParticleMat.name = "Mat_MagicStaves_SoftSmoke";
            Texture2D puff = GetSoftSmokePuffTexture();
            s_softSmokeParticleMat.mainTexture = puff;
            if (s_softSmokeParticleMat.HasProperty("_MainTex")) s_softSmokeParticleMat.SetTexture("_MainTex", puff);
            if (s_softSmokeParticleMat.HasProperty("_Mode")) s_softSmokeParticleMat.SetFloat("_Mode", 2f);
            if (s_softSmokeParticleMat.HasProperty("_ColorMode")) s_softSmokeParticleMat.SetFloat("_ColorMode", 0f);
            if (s_softSmokeParticleMat.HasProperty("_SrcBlend")) s_softSmokeParticleMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (s_softSmokeParticleMat.HasProperty("_DstBlend")) s_softSmokeParticleMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (s_softSmokeParticleMat.HasProperty("_ZWrite")) s_softSmokeParticleMat.SetInt("_ZWrite", 0);
            if (s_softSmokeParticleMat.HasProperty("_Cull")) s_softSmokeParticleMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // Soft particles are switched on only when the shader exposes that property. The blend
            // keywords below are set on every shader regardless.
            if (s_softSmokeParticleMat.HasProperty("_SoftParticlesEnabled"))
            {
                s_softSmokeParticleMat.SetFloat("_SoftParticlesEnabled", 1f);
                s_softSmokeParticleMat.EnableKeyword("_SOFTPARTICLES_ON");
            }
            // This keyword combination selects plain alpha blending over the premultiplied and
            // alpha-test variants, for shaders that read these keywords.
            s_softSmokeParticleMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            s_softSmokeParticleMat.DisableKeyword("_ALPHATEST_ON");
            s_softSmokeParticleMat.EnableKeyword("_ALPHABLEND_ON");
            s_softSmokeParticleMat.color = Color.white;
            if (s_softSmokeParticleMat.HasProperty("_Color")) s_softSmokeParticleMat.SetColor("_Color", Color.white);
            if (s_softSmokeParticleMat.HasProperty("_TintColor")) s_softSmokeParticleMat.SetColor("_TintColor", Color.white);
            s_softSmokeParticleMat.renderQueue = 3000;
            return s_softSmokeParticleMat;
        }

        /// <summary>
        /// Builds a 64×64 radial falloff used as the blood rain particle sprite, clipped to
        /// transparent beyond radius 0.96.
        /// </summary>
        internal static Texture2D GetRainStreakTexture()
        {
            if (s_rainStreakTex != null)
            {
                return s_rainStreakTex;
            }

            s_rainStreakTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            s_rainStreakTex.name = "Tex_MagicStaves_BloodRainStreak";
            s_rainStreakTex.wrapMode = TextureWrapMode.Clamp;
            s_rainStreakTex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                float py = (y / 63f) * 2f - 1f;
                for (int x = 0; x < 64; x++)
                {
                    float px = (x / 63f) * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    if (r >= 0.96f)
                    {
                        pixels[y * 64 + x] = new Color(1f, 1f, 1f, 0f);
                        continue;
                    }

                    // Opacity is full inside radius 0.08 and eases to zero at 0.94, then is
                    // squared for a sharper edge. At r = 0.51, InverseLerp gives 0.5 and
                    // smoothstep gives 0.5, so edge is 0.5, alpha 0.25 and the grey level 0.91.
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.94f, r));
                    float alpha = Mathf.Clamp01(edge * edge);
                    float whiteBoost = Mathf.Lerp(0.82f, 1f, edge);
                    pixels[y * 64 + x] = new Color(whiteBoost, whiteBoost, whiteBoost, alpha);
                }
            }

            s_rainStreakTex.SetPixels(pixels);
            s_rainStreakTex.Apply(true, false);
            return s_rainStreakTex;
        }

        /// <summary>
        /// Uses the same alpha-blended setup as the smoke material, but with the rain sprite and
        /// without soft particles. Culling is off so the particle quads show from both sides.
        /// </summary>
        internal static Material GetBloodRainParticleMaterial()
        {
            if (s_bloodRainParticleMat != null)
            {
                return s_bloodRainParticleMat;
            }

            Shader shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = NewDualAxesPlugin.FindValheimStandardShader();
            }

            s_bloodRainParticleMat = new Material(shader);
            s_bloodRainParticleMat.name = "Mat_MagicStaves_BloodRain";
            Texture2D tex = GetRainStreakTexture();
            s_bloodRainParticleMat.mainTexture = tex;
            if (s_bloodRainParticleMat.HasProperty("_MainTex")) s_bloodRainParticleMat.SetTexture("_MainTex", tex);
            if (s_bloodRainParticleMat.HasProperty("_Mode")) s_bloodRainParticleMat.SetFloat("_Mode", 2f);
            if (s_bloodRainParticleMat.HasProperty("_ColorMode")) s_bloodRainParticleMat.SetFloat("_ColorMode", 0f);
            if (s_bloodRainParticleMat.HasProperty("_SrcBlend")) s_bloodRainParticleMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (s_bloodRainParticleMat.HasProperty("_DstBlend")) s_bloodRainParticleMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (s_bloodRainParticleMat.HasProperty("_ZWrite")) s_bloodRainParticleMat.SetInt("_ZWrite", 0);
            if (s_bloodRainParticleMat.HasProperty("_Cull")) s_bloodRainParticleMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            s_bloodRainParticleMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            s_bloodRainParticleMat.DisableKeyword("_ALPHATEST_ON");
            s_bloodRainParticleMat.EnableKeyword("_ALPHABLEND_ON");
            s_bloodRainParticleMat.color = Color.white;
            if (s_bloodRainParticleMat.HasProperty("_Color")) s_bloodRainParticleMat.SetColor("_Color", Color.white);
            if (s_bloodRainParticleMat.HasProperty("_TintColor")) s_bloodRainParticleMat.SetColor("_TintColor", Color.white);
            s_bloodRainParticleMat.renderQueue = 3000;
            return s_bloodRainParticleMat;
        }

        // ------------------------------------------------------------------
        // Wind Staff crescent blade (horizontal arc)
        // ------------------------------------------------------------------
        internal static Texture2D GetWindFangGradientTexture()
        {
            // Builds the 128×64 gradient mapped onto the crescent mesh. u runs along the arc from
            // tip to tip, and v runs from the inner edge (0) to the outer edge (1), matching the
            // UVs written in GetCrescentBladeMesh.
            if (s_windFangTex != null)
            {
                return s_windFangTex;
            }

            s_windFangTex = new Texture2D(128, 64, TextureFormat.RGBA32, true);
            s_windFangTex.name = "Tex_MagicStaves_WindFangArc";
            s_windFangTex.wrapMode = TextureWrapMode.Clamp;
            s_windFangTex.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[128 * 64];
            for (int y = 0; y < 64; y++)
            {
                // vEdge fades only the outermost 8% of v, and vLead ramps from 0 at the inner edge
                // to full at v = 0.86. Their product puts the most opaque band between v 0.86 and
                // 0.92.
                float v = y / 63f;
                float vEdge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.92f, 1.0f, v));
                float vLead = Mathf.Pow(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.86f, v)), 1.35f);
                float vEnvelope = vLead * vEdge;
                // tipFade shifts the colour toward near-white across the outer part of the blade,
                // from v 0.6 to 0.9, and it is also cut by vEdge at the very rim.
                float tipFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.9f, v)) * vEdge;

                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;
                    // sin(πu) is 0 at both tips and 1 at mid-arc, and the 0.55 power widens the
                    // opaque middle. At u = 0.25, arc is 0.707 and vFalloff is about 0.83.
                    float arc = Mathf.Sin(u * Mathf.PI);
                    float vFalloff = Mathf.Pow(Mathf.Max(0f, arc), 0.55f);
                    // Adds a ±15% ripple that runs diagonally. With 28 radians across the width it
                    // produces about four and a half cycles along the arc.
                    float streak = 0.85f + 0.15f * Mathf.Sin(u * 28f + v * 6f);

                    // The 1.15 gain lets the densest region reach full opacity before the clamp.
                    float alpha = Mathf.Clamp01(vEnvelope * vFalloff * streak * 1.15f);
                    Color col = Color.Lerp(new Color(0.28f, 0.86f, 1.0f, 1.0f), new Color(0.92f, 0.99f, 1.0f, 1.0f), tipFade * Mathf.Pow(Mathf.Max(0f, arc), 0.35f));
                    col.a = alpha;
                    pixels[y * 128 + x] = col;
                }
            }

            s_windFangTex.SetPixels(pixels);
            s_windFangTex.Apply(true, false);
            return s_windFangTex;
        }

        /// <summary>
        /// Additive, double-sided material for the wind blade, using the arc texture. Its shader
        /// fallback chain is the same as in GetAdditiveFxMaterial.
        /// </summary>
        internal static Material GetWindFangMaterial()
        {
            if (s_windFangMat != null)
            {
                return s_windFangMat;
            }

            Shader shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Additive");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                shader = NewDualAxesPlugin.FindValheimStandardShader();
            }

            s_windFangMat = new Material(shader);
            s_windFangMat.name = "Mat_MagicStaves_WindFang";
            Texture2D tex = GetWindFangGradientTexture();
            s_windFangMat.mainTexture = tex;
            if (s_windFangMat.HasProperty("_MainTex")) s_windFangMat.SetTexture("_MainTex", tex);
            if (s_windFangMat.HasProperty("_Mode")) s_windFangMat.SetFloat("_Mode", 4f);
            if (s_windFangMat.HasProperty("_ColorMode")) s_windFangMat.SetFloat("_ColorMode", 0f);
            if (s_windFangMat.HasProperty("_SrcBlend")) s_windFangMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (s_windFangMat.HasProperty("_DstBlend")) s_windFangMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (s_windFangMat.HasProperty("_ZWrite")) s_windFangMat.SetInt("_ZWrite", 0);
            // Culling is off because the crescent is a thin shell that is seen from above and
            // below.
            if (s_windFangMat.HasProperty("_Cull")) s_windFangMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            s_windFangMat.color = Color.white;
            if (s_windFangMat.HasProperty("_Color")) s_windFangMat.SetColor("_Color", Color.white);
            if (s_windFangMat.HasProperty("_TintColor")) s_windFangMat.SetColor("_TintColor", Color.white);
            s_windFangMat.renderQueue = 3000;
            return s_windFangMat;
        }

        /// <summary>
        /// Builds a crescent lying in the XZ plane. It has 33 cross-sections from −1.08 to +1.08
        /// rad around a circle of radius 1.22, whose centre sits 0.82 behind the origin, so the
        /// outer edge's midpoint lies at z = 0.40.
        /// </summary>
        internal static Mesh GetCrescentBladeMesh()
        {
            if (s_crescentBladeMesh != null)
            {
                return s_crescentBladeMesh;
            }

            // segs sections give segs + 1 rings of four vertices (132 here) and eight triangles
            // per section (256 in total).
            int segs = 32;
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            float R = 1.2200f;
            float thetaMax = 1.08f;

            for (int i = 0; i <= segs; i++)
            {
                float fraction = (float)i / segs;
                float theta = Mathf.Lerp(-thetaMax, thetaMax, fraction);
                // w = sin(π·fraction) tapers both the width A and the thickness h to zero at the
                // tips. At fraction 0.5, A = 0.52 and h = 0.065, so the inner radius is 0.70 and
                // the ridge sits at 1.22 − 0.135 = 1.085.
                float w = Mathf.Sin(fraction * Mathf.PI);
                float A = 0.520f * Mathf.Pow(Mathf.Max(0f, w), 0.78f);
                float h = 0.065f * Mathf.Pow(Mathf.Max(0f, w), 0.70f);

                float sinT = Mathf.Sin(theta);
                float cosT = Mathf.Cos(theta);
                float zOffset = -0.8200f;
                float rOuter = R;
                // The ridge sits 26% of the width in from the outer edge, so the thickest part of
                // the blade is near its leading rim.
                float rMid = R - A * 0.26f;
                float rInner = R - A;

                Vector3 pOuter = new Vector3(sinT * rOuter, 0f, cosT * rOuter + zOffset);
                Vector3 pTopMid = new Vector3(sinT * rMid, h, cosT * rMid + zOffset);
                Vector3 pInner = new Vector3(sinT * rInner, 0f, cosT * rInner + zOffset);
                Vector3 pBotMid = new Vector3(sinT * rMid, -h, cosT * rMid + zOffset);

                // Each ring stores its vertices in the order outer, top ridge, inner, bottom
                // ridge. The triangle loop indexes them by offsets 0 to 3, so reordering these
                // lines scrambles the faces. The v values 1, 0.76 and 0 line up with the arc
                // texture's bands.
                verts.Add(pOuter); norms.Add(Vector3.up); uvs.Add(new Vector2(fraction, 1f));
                verts.Add(pTopMid); norms.Add(Vector3.up); uvs.Add(new Vector2(fraction, 0.76f));
                verts.Add(pInner); norms.Add(Vector3.up); uvs.Add(new Vector2(fraction, 0f));
                verts.Add(pBotMid); norms.Add(Vector3.down); uvs.Add(new Vector2(fraction, 0.76f));
            }

            // Each section joins ring i to ring i + 1 with four quads: outer–top, top–inner,
            // outer–bottom and bottom–inner. The bottom pair is wound opposite to the top pair so
            // both surfaces face outward.
            for (int i = 0; i < segs; i++)
            {
                int i0 = i * 4;
                int i1 = (i + 1) * 4;

                tris.Add(i0); tris.Add(i1); tris.Add(i1 + 1);
                tris.Add(i0); tris.Add(i1 + 1); tris.Add(i0 + 1);

                tris.Add(i0 + 1); tris.Add(i1 + 1); tris.Add(i1 + 2);
                tris.Add(i0 + 1); tris.Add(i1 + 2); tris.Add(i0 + 2);

                tris.Add(i0); tris.Add(i1 + 3); tris.Add(i1);
                tris.Add(i0); tris.Add(i0 + 3); tris.Add(i1 + 3);

                tris.Add(i0 + 3); tris.Add(i0 + 2); tris.Add(i1 + 2);
                tris.Add(i0 + 3); tris.Add(i1 + 2); tris.Add(i1 + 3);
            }

            s_crescentBladeMesh = new Mesh();
            s_crescentBladeMesh.name = "WindFangHorizontalArcMesh";
            s_crescentBladeMesh.vertices = verts.ToArray();
            s_crescentBladeMesh.normals = norms.ToArray();
            s_crescentBladeMesh.uv = uvs.ToArray();
            s_crescentBladeMesh.triangles = tris.ToArray();
            // Normals are set by hand, up for the top and edge vertices and down for the bottom
            // ridge, and are not recalculated; only the bounds are rebuilt.
            s_crescentBladeMesh.RecalculateBounds();
            return s_crescentBladeMesh;
        }

        // ==================================================================
        // Single Magic Staff registration + supporting status/spirit cloud zones
        // ==================================================================
        private static Transform s_templateRoot;
        /// <summary>
        /// Templates created once by EnsureSpellProjectileTemplates. The first five are assigned as
        /// staff attack projectiles, and the internal ones are available to spell components for
        /// spawning clouds, beams and totem zones.
        /// </summary>
        private static GameObject s_windBladeProjPrefab;
        private static GameObject s_bloodDominionProjPrefab;
        private static GameObject s_swampMiasmaProjPrefab;
        private static GameObject s_mountainDummyProjPrefab;
        private static GameObject s_plainsTotemProjPrefab;
        internal static GameObject s_bloodDominionCloudPrefab;
        internal static GameObject s_swampMiasmaCloudPrefab;
        internal static GameObject s_mountainBeamNetPrefab;
        internal static GameObject s_plainsTotemZonePrefab;
        internal static EffectList s_vanillaFireHitEffects;
        internal static EffectList s_vanillaLightningHitEffects;
        internal static EffectList s_vanillaPoisonBombHitEffects;
        internal static EffectList s_vanillaBloodHitEffects;
        /// <summary>
        /// Status effect that MarkPlayerPlainsBuffed applies. The hash is the stable hash of its
        /// object name and is used to find an active instance on a character.
        /// </summary>
        internal static StatusEffect s_plainsBuffStatusEffect;
        internal static int s_plainsBuffStatusHash;
        /// <summary>
        /// Maps each afflicted character to a Time.time expiry. MarkCharacterMiasmaAfflicted only
        /// ever extends an entry, and IsCharacterMiasmaAfflicted removes it once expired.
        /// </summary>
        internal static readonly Dictionary<Character, float> s_miasmaAfflicted = new Dictionary<Character, float>();
        /// <summary>
        /// Dominated minions per caster player ID, oldest first. RegisterDominatedMinion evicts
        /// from index 0 when the caster reaches the cap.
        /// </summary>
        internal static readonly Dictionary<long, List<BloodDominionMinion>> s_dominatedByPlayer = new Dictionary<long, List<BloodDominionMinion>>();
        internal static readonly List<BloodDominionMinion> s_allActiveDominions = new List<BloodDominionMinion>();
        /// <summary>
        /// Deployed totems per owner ID. RegisterDeployedTotem leaves at most one entry under each
        /// key, and non-player owners share key 0.
        /// </summary>
        internal static readonly Dictionary<long, List<PlainsBloodHarvestTotemZone>> s_totemsByPlayer = new Dictionary<long, List<PlainsBloodHarvestTotemZone>>();
        /// <summary>
        /// Expiry tables for the blood field slow and buff, using the same extend-only,
        /// remove-on-query scheme as the miasma table.
        /// </summary>
        internal static readonly Dictionary<Character, float> s_plainsSlowedEnemies = new Dictionary<Character, float>();
        internal static readonly Dictionary<Character, float> s_plainsBuffedPlayers = new Dictionary<Character, float>();

        // ------------------------------------------------------------------
        // Networked projectile/zone helpers
        // ------------------------------------------------------------------
        private static GameObject CreateNetworkedSpellPrefab(string prefabName, bool syncPosition, bool syncRotation)
        {
            GameObject go = new GameObject(prefabName);
            go.transform.SetParent(s_templateRoot, false);
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_persistent = false;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Default;
            // A ZSyncTransform is added only when position or rotation must be synced. Zones and
            // the beam pass false for both and stay where they spawn. Scale, body velocity and
            // character parenting are never synced.
            if (syncPosition || syncRotation)
            {
                ZSyncTransform sync = go.AddComponent<ZSyncTransform>();
                sync.m_syncPosition = syncPosition;
                sync.m_syncRotation = syncRotation;
                sync.m_syncScale = false;
                sync.m_syncBodyVelocity = false;
                sync.m_characterParentSync = false;
            }
            return go;
        }

        /// <summary>
        /// Removes a spawned spell object in the way that fits it. It goes through ZNetScene when
        /// the object has a valid ZNetView this client owns, and through Unity's Destroy when there
        /// is no valid view. A valid view owned by another peer is left untouched here, so that
        /// peer must destroy it.
        /// </summary>
        internal static void DestroyNetworkedOrLocal(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                if (view.IsOwner() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Prefers the shared network clock so peers compare times on one timeline. Without ZNet it
        /// falls back to Unity's Time.time, which counts from application start.
        /// </summary>
        internal static double GetWorldTimeSeconds()
        {
            if (ZNet.instance != null)
            {
                return ZNet.instance.GetTimeSeconds();
            }
            return Time.time;
        }

        /// <summary>
        /// Creates the template root, captures vanilla hit effects for reuse, builds each spell
        /// template once and registers the Plains status effect. Every block checks its own field
        /// first, so repeated calls only fill gaps.
        /// </summary>
        private static void EnsureSpellProjectileTemplates()
        {
            if (s_templateRoot == null)
            {
                GameObject root = new GameObject("MagicStaves_ProjectileTemplates");
                // DontDestroyOnLoad keeps the templates across scene loads. Deactivating the root
                // keeps the spell components on the template children from running Awake or Update
                // while they sit here.
                UnityEngine.Object.DontDestroyOnLoad(root);
                root.SetActive(false);
                s_templateRoot = root.transform;
            }

            // The fire, lightning and poison effect lists are re-read on every call, while the
            // blood effect is looked up only while it is still null. A missing donor leaves its
            // field unchanged, possibly null.
            GameObject fireStaff = PrefabManager.Instance.GetPrefab("StaffFireball");
            if (fireStaff != null)
            {
                ItemDrop id = fireStaff.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null && id.m_itemData.m_shared.m_attack != null && id.m_itemData.m_shared.m_attack.m_attackProjectile != null)
                {
                    Projectile proj = id.m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        s_vanillaFireHitEffects = proj.m_hitEffects;
                    }
                }
            }
            // The lightning effect comes from the atgeir item's own hit effect, unlike fire and
            // poison, which come from the projectile on the donor's attack.
            GameObject lightningAtgeir = PrefabManager.Instance.GetPrefab("AtgeirHimminAfl");
            if (lightningAtgeir != null)
            {
                ItemDrop id = lightningAtgeir.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
                {
                    s_vanillaLightningHitEffects = id.m_itemData.m_shared.m_hitEffect;
                }
            }
            GameObject poisonBomb = PrefabManager.Instance.GetPrefab("BombOoze");
            if (poisonBomb != null)
            {
                ItemDrop bombId = poisonBomb.GetComponent<ItemDrop>();
                if (bombId != null && bombId.m_itemData != null && bombId.m_itemData.m_shared != null && bombId.m_itemData.m_shared.m_attack != null && bombId.m_itemData.m_shared.m_attack.m_attackProjectile != null)
                {
                    Projectile bombProj = bombId.m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>();
                    if (bombProj != null)
                    {
                        s_vanillaPoisonBombHitEffects = bombProj.m_hitEffects;
                    }
                }
            }
            if (s_vanillaBloodHitEffects == null)
            {
                // Takes the first of these staves whose start effect, or else trigger effect, has
                // entries. The Deer's hit effects are the last fallback, and the field stays null
                // if every source is missing.
                string[] bloodDonors = new[] { "StaffShield", "StaffSkeleton", "StaffRedTroll" };
                foreach (string donor in bloodDonors)
                {
                    GameObject donorObj = PrefabManager.Instance.GetPrefab(donor);
                    if (donorObj == null) continue;
                    ItemDrop id = donorObj.GetComponent<ItemDrop>();
                    if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
                    {
                        if (id.m_itemData.m_shared.m_startEffect != null && id.m_itemData.m_shared.m_startEffect.HasEffects())
                        {
                            s_vanillaBloodHitEffects = id.m_itemData.m_shared.m_startEffect;
                            break;
                        }
                        if (id.m_itemData.m_shared.m_triggerEffect != null && id.m_itemData.m_shared.m_triggerEffect.HasEffects())
                        {
                            s_vanillaBloodHitEffects = id.m_itemData.m_shared.m_triggerEffect;
                            break;
                        }
                    }
                }
                if (s_vanillaBloodHitEffects == null)
                {
                    GameObject deer = PrefabManager.Instance.GetPrefab("Deer");
                    if (deer != null)
                    {
                        Character chr = deer.GetComponent<Character>();
                        if (chr != null && chr.m_hitEffects != null && chr.m_hitEffects.HasEffects())
                        {
                            s_vanillaBloodHitEffects = chr.m_hitEffects;
                        }
                    }
                }
            }

            // 1. Meadows Projectile Template (wind blade)
            if (s_windBladeProjPrefab == null)
            {
                // The wind blade, blood bolt and miasma orb sync position and rotation so that
                // other peers see them move. Each is registered with PrefabManager like the other
                // networked templates.
                s_windBladeProjPrefab = CreateNetworkedSpellPrefab("CWP_Proj_MeadowsWindBlade", syncPosition: true, syncRotation: true);
                s_windBladeProjPrefab.AddComponent<WindBladeProjectile>();
                PrefabManager.Instance.AddPrefab(s_windBladeProjPrefab);
            }

            // 2. Black Forest Projectile Template (blood bolt)
            if (s_bloodDominionProjPrefab == null)
            {
                s_bloodDominionProjPrefab = CreateNetworkedSpellPrefab("CWP_Proj_BlackForestDominion", syncPosition: true, syncRotation: true);
                s_bloodDominionProjPrefab.AddComponent<BloodDominionProjectile>();
                PrefabManager.Instance.AddPrefab(s_bloodDominionProjPrefab);
            }

            // 3. Swamp Projectile Template (Spirit Miasma Orb)
            if (s_swampMiasmaProjPrefab == null)
            {
                s_swampMiasmaProjPrefab = CreateNetworkedSpellPrefab("CWP_Proj_SwampMiasma", syncPosition: true, syncRotation: true);
                s_swampMiasmaProjPrefab.AddComponent<SwampMiasmaProjectile>();
                PrefabManager.Instance.AddPrefab(s_swampMiasmaProjPrefab);
            }

            // 4. Mountain Lightning Railgun Template (Charge Hold Weapon Trigger)
            if (s_mountainDummyProjPrefab == null)
            {
                // The railgun trigger and the totem thrower have no ZNetView and are not added to
                // PrefabManager, unlike the networked templates.
                s_mountainDummyProjPrefab = new GameObject("Proj_MountainRailgunTrigger");
                s_mountainDummyProjPrefab.transform.SetParent(s_templateRoot, false);
                s_mountainDummyProjPrefab.AddComponent<MountainRailgunTriggerProjectile>();
            }

            // 5. Plains Projectile Template (Thrown totem prop)
            if (s_plainsTotemProjPrefab == null)
            {
                s_plainsTotemProjPrefab = new GameObject("Proj_PlainsHarvestTotem");
                s_plainsTotemProjPrefab.transform.SetParent(s_templateRoot, false);
                s_plainsTotemProjPrefab.AddComponent<PlainsTotemDeployProjectile>();
            }

            // 6. Black Forest Area Capture Cloud Zone
            if (s_bloodDominionCloudPrefab == null)
            {
                // The cloud, beam and totem-zone templates carry no transform sync; they keep the
                // placement they were spawned with.
                s_bloodDominionCloudPrefab = CreateNetworkedSpellPrefab("CWP_Zone_BloodDominionCloud", syncPosition: false, syncRotation: false);
                s_bloodDominionCloudPrefab.AddComponent<BloodDominionCaptureCloudZone>();
                PrefabManager.Instance.AddPrefab(s_bloodDominionCloudPrefab);
            }

            // 7. Swamp Area Resistance-Stripping Miasma Cloud Zone
            if (s_swampMiasmaCloudPrefab == null)
            {
                s_swampMiasmaCloudPrefab = CreateNetworkedSpellPrefab("CWP_Zone_SwampMiasmaCloud", syncPosition: false, syncRotation: false);
                s_swampMiasmaCloudPrefab.AddComponent<SwampMiasmaCloudZone>();
                PrefabManager.Instance.AddPrefab(s_swampMiasmaCloudPrefab);
            }

            // 8. Mountain Charge hitscan synced bolt visual
            if (s_mountainBeamNetPrefab == null)
            {
                s_mountainBeamNetPrefab = CreateNetworkedSpellPrefab("CWP_FX_MountainRailgunBeam", syncPosition: false, syncRotation: false);
                s_mountainBeamNetPrefab.AddComponent<LightningRailgunBeamVisual>();
                PrefabManager.Instance.AddPrefab(s_mountainBeamNetPrefab);
            }

            // 9. Plains Area Rain buff zone
            if (s_plainsTotemZonePrefab == null)
            {
                s_plainsTotemZonePrefab = CreateNetworkedSpellPrefab("CWP_Zone_PlainsHarvestTotem", syncPosition: false, syncRotation: false);
                s_plainsTotemZonePrefab.AddComponent<PlainsBloodHarvestTotemZone>();
                PrefabManager.Instance.AddPrefab(s_plainsTotemZonePrefab);
            }

            // The buff lasts only 0.65 s, so it lapses soon after a player stops being re-marked.
            // Regen multipliers of 1.5 match the +50% in the tooltip, and each −0.30 modifier
            // matches its −30% cost line.
            if (s_plainsBuffStatusEffect == null)
            {
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "SE_PlainsBloodFieldBuff";
                se.m_name = "$se_plains_bloodfield_name";
                se.m_tooltip = "$se_plains_bloodfield_tooltip";
                se.m_icon = s_plainsTotemIcon != null ? s_plainsTotemIcon : s_plainsIcon;
                se.m_ttl = 0.65f;
                se.m_speedModifier = 0.10f;
                se.m_swimSpeedModifier = 0.10f;
                se.m_healthRegenMultiplier = 1.5f;
                se.m_eitrRegenMultiplier = 1.5f;
                se.m_runStaminaDrainModifier = -0.30f;
                se.m_jumpStaminaUseModifier = -0.30f;
                se.m_attackStaminaUseModifier = -0.30f;
                se.m_blockStaminaUseModifier = -0.30f;
                se.m_dodgeStaminaUseModifier = -0.30f;
                se.m_swimStaminaUseModifier = -0.30f;
                se.m_homeItemStaminaUseModifier = -0.30f;
                se.m_sneakStaminaUseModifier = -0.30f;
                s_plainsBuffStatusEffect = se;
                // GetStableHashCode gives the same value on every machine. MarkPlayerPlainsBuffed
                // uses this hash to find the active effect.
                s_plainsBuffStatusHash = se.name.GetStableHashCode();
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
        }

        // ------------------------------------------------------------------
        // Relic part registration + fit
        // ------------------------------------------------------------------
        private static void RegisterRelicPart(string prefabName, string nameToken, string descToken,
            Mesh mesh, Material mat, Sprite icon, float targetSizeMeters, float weight)
        {
            // Clones a small vanilla material item, Amber or else Flint, then swaps its mesh,
            // material, icon and item data.
            string donorName = "Amber";
            if (PrefabManager.Instance.GetPrefab(donorName) == null)
            {
                donorName = "Flint";
            }

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(prefabName, donorName);
            if (go == null)
            {
                return;
            }

            // The clone is reset to unit scale and made active so the size calculation below
            // starts from a known state.
            go.transform.localScale = Vector3.one;
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }

            // Passing true includes inactive children, so a mesh on a disabled child is still
            // found.
            MeshFilter mf = go.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer mr = go.GetComponentInChildren<MeshRenderer>(true);
            if (mf != null && mr != null && mesh != null && mat != null)
            {
                // unitScale is the accumulated scale from the mesh filter up to the item root.
                // Dividing by it makes the baked size come out in metres at the root, and a
                // near-zero value is treated as 1 to avoid dividing by zero.
                float unitScale = NewDualAxesPlugin.GetRelativeScaleMagnitude(mf.transform, go.transform);
                if (unitScale < 0.00001f)
                {
                    unitScale = 1f;
                }

                // Example: a crystal mesh whose largest side is 0.52, with unitScale 1, gets
                // vertexScale 0.26 / 0.52 = 0.5, and −center × 0.5 moves its bounds centre to the
                // origin. The 0.05 floor limits the scale-up for tiny meshes to target / 0.05.
                Bounds b = mesh.bounds;
                float maxDim = Mathf.Max(0.05f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                float vertexScale = targetSizeMeters / maxDim / unitScale;
                Vector3 localOffset = -b.center * vertexScale;
                mf.sharedMesh = NewDualAxesPlugin.BakeTransformedMesh(mesh, localOffset, Quaternion.identity, vertexScale);
                mr.sharedMaterials = new[] { mat };
                mr.enabled = true;

                // Reactivates every object from the filter up to the root, because the donor's
                // mesh could sit under a disabled child.
                EnsureTransformChainActiveUpTo(mf.transform, go.transform);
            }

            NewDualAxesPlugin.FitWorldDropColliders(go);

            ItemDrop itemDrop = go.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                // The drop prefab points at the clone, so stacks of this item drop as the new
                // prefab rather than the donor.
                itemDrop.m_itemData.m_dropPrefab = go;
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                shared.m_name = nameToken;
                shared.m_description = descToken;
                // Parts become stackable crafting materials, 20 per stack, with zero value and
                // teleport allowed.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = 20;
                shared.m_weight = weight;
                shared.m_value = 0;
                shared.m_teleportable = true;
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                }
            }

            // The ItemConfig repeats the name, description and icon. No crafting station or
            // requirements are set for parts here.
            ItemConfig cfg = new ItemConfig();
            cfg.Name = nameToken;
            cfg.Description = descToken;
            if (icon != null)
            {
                cfg.Icons = new[] { icon };
            }
            ItemManager.Instance.AddItem(new CustomItem(go, false, cfg));
        }

        /// <summary>
        /// Clones a donor staff, swaps in the custom visuals, rewrites its item and attack data
        /// from the arguments, then registers it with a recipe. If cloning fails the staff is
        /// skipped without logging.
        /// </summary>
        private static void RegisterMagicStaff(string prefabName, string donorName,
            string nameToken, string descToken, Sprite icon, Mesh mesh, Material mat,
            float targetLengthMeters, Color glowColor, float glowYOffset,
            Skills.SkillType skillType, string station, int minStationLevel, string recipeStr,
            float eitrCost, float drawEitrPerSec, float healthPctCost,
            GameObject projectilePrefab, float projectileVel,
            float slashDmg, float slashPerLvl, float lightningDmg, float lightningPerLvl, float spiritDmg, float spiritPerLvl, float poisonDmg, float poisonPerLvl,
            bool isBowDrawRailgun, int maxQuality, float attackForce, int toolTier, float blockPower, float maxDurability)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, donorName);
            if (clone == null)
            {
                return;
            }

            clone.transform.localScale = Vector3.one;
            if (!clone.activeSelf)
            {
                clone.SetActive(true);
            }

            // Makes no visual changes when the mesh or material failed to load. The staff then
            // keeps the donor's look but still gets the new stats.
            ApplyCustomStaffVisuals(clone, mesh, mat, targetLengthMeters, glowColor, glowYOffset);

            ItemDrop itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                itemDrop.m_itemData.m_dropPrefab = clone;
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                shared.m_name = nameToken;
                shared.m_description = descToken;
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                }

                // A maxQuality below 1 is raised to 1. Every staff here passes 4, which also turns
                // on the per-level block, deflection and durability increments below.
                shared.m_maxQuality = Mathf.Max(1, maxQuality);
                shared.m_weight = 2.0f;
                shared.m_toolTier = toolTier;
                shared.m_skillType = skillType;
                // Keep vanilla wand-style quality scaling OFF
                shared.m_scaleByQuality = 0f;
                // An empty string clears any DLC requirement copied from the donor.
                shared.m_dlc = "";
                // While equipped, each of these staves lowers Eitr regeneration by 5%.
                shared.m_eitrRegenModifier = -0.05f;
                // Only slash, lightning, spirit and poison are set; every other type is zero,
                // replacing the donor's damage. For the swamp staff the defaults 28 and 7 arrive
                // as 7.7 spirit + 12.6 poison base and 1.925 spirit + 3.15 poison per level.
                shared.m_damages = new HitData.DamageTypes
                {
                    m_slash = slashDmg,
                    m_lightning = lightningDmg,
                    m_spirit = spiritDmg,
                    m_poison = poisonDmg
                };
                shared.m_damagesPerLevel = new HitData.DamageTypes
                {
                    m_slash = slashPerLvl,
                    m_lightning = lightningPerLvl,
                    m_spirit = spiritPerLvl,
                    m_poison = poisonPerLvl
                };

                // Every crafted magic staff can block.
                shared.m_blockPower = blockPower;
                // With maxQuality above 1, each level adds 2 block power, 5 deflection force and
                // 50 durability. A single-quality staff gets no increments.
                shared.m_blockPowerPerLevel = maxQuality > 1 ? 2f : 0f;
                shared.m_deflectionForce = 20f;
                shared.m_deflectionForcePerLevel = maxQuality > 1 ? 5f : 0f;
                shared.m_timedBlockBonus = 2f;

                // Close-combat equipment mechanics for each unique magic stave
                shared.m_attackForce = attackForce;
                shared.m_useDurability = true;
                shared.m_maxDurability = maxDurability;
                shared.m_durabilityPerLevel = maxQuality > 1 ? 50f : 0f;

                // Clear the donor's attack status effect
                shared.m_attackStatusEffect = null;
                // Clearing both the effect and its chance stops the donor's on-attack status
                // effect from applying.
                shared.m_attackStatusEffectChance = 0f;

                if (shared.m_attack != null)
                {
                    // The donor's reload and attack animation names are read before cloning, so
                    // the railgun branch can reuse them.
                    string reloadAnim = shared.m_attack.m_reloadAnimation;
                    string attackAnim = shared.m_attack.m_attackAnimation;

                    // Clone attack so other vanilla staves are unaffected
                    shared.m_attack = shared.m_attack.Clone();
                    Attack atk = shared.m_attack;
                    // Every staff fires exactly one projectile per attack, with equal minimum and
                    // maximum speed and zero spread and launch angle, so shots travel straight
                    // along the aim.
                    atk.m_attackType = Attack.AttackType.Projectile;
                    atk.m_attackProjectile = projectilePrefab;
                    atk.m_projectileVel = projectileVel;
                    atk.m_projectileVelMin = projectileVel; // min == max velocity
                    atk.m_projectileAccuracy = 0f;
                    atk.m_projectileAccuracyMin = 0f;
                    atk.m_projectiles = 1;
                    atk.m_projectileBursts = 1;
                    atk.m_launchAngle = 0f;

                    // Magic stave costs: Eitr + HP, zero stamina
                    atk.m_attackStamina = 0f;
                    // The Eitr cost and the percentage of current health come from the arguments;
                    // stamina and flat health cost are zero. Low-health block use is enabled only
                    // for staves that cost health.
                    atk.m_attackEitr = eitrCost;
                    atk.m_attackHealth = 0f;
                    atk.m_attackHealthPercentage = healthPctCost;
                    atk.m_attackHealthLowBlockUse = healthPctCost > 0f;
                    // Reload is turned off for every staff, including a railgun cloned from a
                    // crossbow.
                    atk.m_requiresReload = false;
                    atk.m_reloadTime = 0f;
                    atk.m_reloadStaminaDrain = 0f;
                    atk.m_reloadEitrDrain = 0f;

                    if (isBowDrawRailgun)
                    {
                        // Mountain Railgun: Lightning Bow Draw / Hold model mechanics
                        shared.m_ammoType = ""; // NO ammo check — magical draw ALWAYS fires
                        // The crossbow animation state provides the hold-to-draw poses. When the
                        // donor has no attack animation, crossbow_fire is used.
                        shared.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow;
                        if (string.IsNullOrEmpty(attackAnim))
                        {
                            atk.m_attackAnimation = "crossbow_fire";
                        }
                        atk.m_bowDraw = true;
                        // 3.0 s matches GetMountainRequiredChargeSecondsForQuality at quality 1.
                        // The draw drain is the base config rate; the per-level rate comes
                        // separately from GetMountainDrawEitrPerSecForQuality.
                        atk.m_drawDurationMin = 3.0f;              // base 3.0s
                        atk.m_drawStaminaDrain = 0f;
                        atk.m_drawEitrDrain = drawEitrPerSec;
                        // The donor's reload animation is reused as the draw animation, with
                        // recharge as the fallback name.
                        atk.m_drawAnimationState = !string.IsNullOrEmpty(reloadAnim) ? reloadAnim : "recharge";
                        shared.m_projectileToolTip = true;

                        NewDualAxesPlugin.ModLogger?.LogInfo($"[MagicStaves] Mountain Railgun donor='{donorName}', animState={shared.m_animationState}, drawAnim='{atk.m_drawAnimationState}', attackAnim='{atk.m_attackAnimation}', eitrDrain={atk.m_drawEitrDrain}/s");
                    }
                    else
                    {
                        // Bow draw is forced off on all other staves, so no donor's draw behaviour
                        // carries over to them.
                        atk.m_bowDraw = false;
                        atk.m_drawEitrDrain = 0f;
                    }
                }

                // A donor's secondary attack is replaced with a default Attack. Donors without one
                // keep null.
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack = new Attack();
                }
            }

            ItemConfig itemCfg = new ItemConfig();
            itemCfg.Name = nameToken;
            itemCfg.Description = descToken;
            itemCfg.Amount = 1;
            // The same station crafts and repairs the staff, and MinStationLevel sets the required
            // station level, which runs from 1 to 4 across the five staves.
            itemCfg.CraftingStation = station;
            itemCfg.RepairStation = station;
            itemCfg.MinStationLevel = minStationLevel;
            if (icon != null)
            {
                itemCfg.Icons = new[] { icon };
            }

            // Adds the requirements from the recipe string. Following the
            // Prefab:CraftAmount:UpgradePerLevel format in the config descriptions, Silver:20:10
            // means 20 silver to craft and 10 per upgrade level.
            NewDualAxesPlugin.ParseAndAddRequirements(itemCfg, recipeStr);

            CustomItem customStaff = new CustomItem(clone, false, itemCfg);
            ItemManager.Instance.AddItem(customStaff);
        }

        /// <summary>
        /// Activates the leaf and each ancestor, stopping before stopExclusive, which is left
        /// unchanged. If stopExclusive is not an ancestor, the walk continues up to the scene root.
        /// </summary>
        internal static void EnsureTransformChainActiveUpTo(Transform leaf, Transform stopExclusive)
        {
            Transform t = leaf;
            while (t != null && t != stopExclusive)
            {
                if (!t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(true);
                }
                t = t.parent;
            }
        }

        // ==================================================================
        // Attachment visual replacement + Spirit Censer chain setup
        // ==================================================================
        private static void ApplyCustomStaffVisuals(GameObject prefab, Mesh staffMesh, Material staffMat,
            float targetLengthMeters, Color glowColor, float glowYOffset)
        {
            // Handles two visual sets: the world-drop look, meaning everything outside attach and
            // attach_back, and the two attach groups. Nothing changes when the mesh or material is
            // missing.
            if (staffMesh == null || staffMat == null)
            {
                return;
            }

            // Find with a plain name searches only direct children. Groups absent here are created
            // further down.
            Transform attachRoot = prefab.transform.Find("attach");
            Transform backAttachRoot = prefab.transform.Find("attach_back");
            Transform skinGroup = prefab.transform.Find("attach_skin");

            if (skinGroup != null)
            {
                skinGroup.name = "attach_skin_unused";
                skinGroup.gameObject.SetActive(false);
            }

            // All donor particles, trails and skinned renderers are switched off, including those
            // inside the attach groups.
            ParticleSystem[] particles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i] != null)
                {
                    particles[i].gameObject.SetActive(false);
                }
            }

            TrailRenderer[] trails = prefab.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++)
            {
                if (trails[i] != null)
                {
                    trails[i].enabled = false;
                }
            }

            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                if (skinned[i] != null)
                {
                    skinned[i].enabled = false;
                }
            }

            // Donor lights are kept but recoloured to the staff's glow colour, at intensity 0.75
            // and range 2.2.
            Light[] vanillaLights = prefab.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < vanillaLights.Length; i++)
            {
                if (vanillaLights[i] != null)
                {
                    vanillaLights[i].color = glowColor;
                    vanillaLights[i].intensity = 0.75f;
                    vanillaLights[i].range = 2.2f;
                }
            }

            // First pass, limited to the world-drop part: renderers named like glow, plane or fx
            // are disabled, and the remaining mesh with the most vertices is chosen to carry the
            // staff.
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter bestWandWood = null;
            int bestWandWoodVerts = -1;

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null)
                {
                    continue;
                }
                // IsChildOf also returns true for the root itself, so the attach roots are
                // excluded along with their children.
                if (attachRoot != null && mf.transform.IsChildOf(attachRoot))
                {
                    continue;
                }
                if (backAttachRoot != null && mf.transform.IsChildOf(backAttachRoot))
                {
                    continue;
                }

                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null)
                {
                    continue;
                }

                int vertCount = mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0;
                string lowerName = mf.name.ToLowerInvariant();

                if (lowerName.Contains("glow") || lowerName.Contains("plane") || lowerName.Contains("fx"))
                {
                    mr.enabled = false;
                    continue;
                }

                if (vertCount > bestWandWoodVerts)
                {
                    bestWandWoodVerts = vertCount;
                    bestWandWood = mf;
                }
            }

            // Second pass disables every other world-drop renderer, so only the chosen one shows
            // the staff.
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf == bestWandWood)
                {
                    continue;
                }
                if (attachRoot != null && mf.transform.IsChildOf(attachRoot))
                {
                    continue;
                }
                if (backAttachRoot != null && mf.transform.IsChildOf(backAttachRoot))
                {
                    continue;
                }

                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.enabled = false;
                }
            }

            if (bestWandWood != null)
            {
                MeshRenderer wandWoodMr = bestWandWood.GetComponent<MeshRenderer>();
                Quaternion bakedRot;
                Vector3 bakedOffset;
                float bakedScale;
                // The world-drop visual is baked with isAttachVisual false, so it is centred on
                // the donor mesh's bounds rather than on a grip point.
                AlignAndBakeStaffIntoMeshFilter(bestWandWood, wandWoodMr, prefab.transform, staffMesh, staffMat, targetLengthMeters, false, out bakedRot, out bakedOffset, out bakedScale);
                EnsureTransformChainActiveUpTo(bestWandWood.transform, prefab.transform);
            }
            else
            {
                // With no donor mesh a new child is created. Euler(90, 0, 0) turns the staff's
                // vertical axis to local +Z, laying it flat, and the mesh is centred and scaled so
                // its height equals targetLengthMeters. For example, a mesh 1.6 tall with target
                // 2.2 gets vertexScale 1.375.
                GameObject wandWoodObj = new GameObject("CustomStaffWorldVisual");
                wandWoodObj.transform.SetParent(prefab.transform, false);
                wandWoodObj.transform.localPosition = Vector3.zero;
                wandWoodObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                wandWoodObj.transform.localScale = Vector3.one;
                MeshFilter wandWoodMf = wandWoodObj.AddComponent<MeshFilter>();
                MeshRenderer wandWoodMr = wandWoodObj.AddComponent<MeshRenderer>();

                float staffMeshLength = Mathf.Max(0.8f, staffMesh.bounds.size.y);
                float vertexScale = targetLengthMeters / staffMeshLength;
                wandWoodMf.sharedMesh = NewDualAxesPlugin.BakeTransformedMesh(staffMesh, -staffMesh.bounds.center * vertexScale, Quaternion.identity, vertexScale);
                wandWoodMr.sharedMaterials = new[] { staffMat };
                wandWoodMr.enabled = true;
            }

            NewDualAxesPlugin.FitWorldDropColliders(prefab);

            // Missing attach groups are created inactive at the origin with identity rotation.
            // Both groups are then rebuilt by ReplaceStaffAttachGroup.
            if (attachRoot == null)
            {
                var attachGo = new GameObject("attach");
                attachGo.transform.SetParent(prefab.transform, false);
                attachGo.transform.localPosition = Vector3.zero;
                attachGo.transform.localRotation = Quaternion.identity;
                attachGo.transform.localScale = Vector3.one;
                attachGo.SetActive(false);
                attachRoot = attachGo.transform;
            }
            // The hand group gets isEquippedHand true, which allows the crown light and the
            // railgun charge visual. The back group gets false.
            ReplaceStaffAttachGroup(attachRoot, prefab.transform, staffMesh, staffMat, targetLengthMeters, glowColor, glowYOffset, true, prefab.name);

            if (backAttachRoot == null)
            {
                var backGo = new GameObject("attach_back");
                backGo.transform.SetParent(prefab.transform, false);
                backGo.transform.localPosition = Vector3.zero;
                backGo.transform.localRotation = Quaternion.identity;
                backGo.transform.localScale = Vector3.one;
                backGo.SetActive(false);
                backAttachRoot = backGo.transform;
            }
            ReplaceStaffAttachGroup(backAttachRoot, prefab.transform, staffMesh, staffMat, targetLengthMeters, glowColor, glowYOffset, false, prefab.name);
        }

        /// <summary>
        /// Rebuilds one attach group. The largest donor mesh in it is reused, or a child is
        /// created, and the staff is baked in with grip alignment. The group then gets a
        /// calibrator, censer chains for the swamp staff and, in hand, a crown light.
        /// </summary>
        private static void ReplaceStaffAttachGroup(Transform groupRoot, Transform prefabRoot,
            Mesh staffMesh, Material staffMat, float targetLengthMeters, Color glowColor, float glowYOffset,
            bool isEquippedHand, string prefabName)
        {
            MeshFilter[] filters = groupRoot.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter bestMesh = null;
            int bestVerts = -1;

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null)
                {
                    continue;
                }

                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null)
                {
                    continue;
                }

                string lowerName = mf.name.ToLowerInvariant();
                int vertCount = mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0;

                // Meshes with fewer than 16 vertices are treated like glow, plane and fx pieces:
                // they are disabled and never chosen to carry the staff.
                if (lowerName.Contains("glow") || lowerName.Contains("plane") || lowerName.Contains("fx") || vertCount < 16)
                {
                    mr.enabled = false;
                    continue;
                }

                if (vertCount > bestVerts)
                {
                    bestVerts = vertCount;
                    bestMesh = mf;
                }
            }

            // Every renderer in the group other than the chosen mesh's is disabled.
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter mf = filters[i];
                if (mf == null || mf == bestMesh)
                {
                    continue;
                }

                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.enabled = false;
                }
            }

            MeshRenderer renderer = null;
            // When nothing qualifies, a CustomStaffMesh child is created at the group origin.
            // Otherwise the chosen mesh's parents inside the group are reactivated.
            if (bestMesh == null)
            {
                GameObject meshObj = new GameObject("CustomStaffMesh");
                meshObj.transform.SetParent(groupRoot, false);
                meshObj.transform.localPosition = Vector3.zero;
                meshObj.transform.localRotation = Quaternion.identity;
                meshObj.transform.localScale = Vector3.one;
                bestMesh = meshObj.AddComponent<MeshFilter>();
                renderer = meshObj.AddComponent<MeshRenderer>();
            }
            else
            {
                renderer = bestMesh.GetComponent<MeshRenderer>();
                EnsureTransformChainActiveUpTo(bestMesh.transform, groupRoot);
            }

            Quaternion bakedRot;
            Vector3 bakedOffset;
            float bakedScale;
            // The return value is the glow anchor in the mesh filter's local space. The baked
            // rotation, offset and scale come back through the out parameters for the censer chain
            // setup.
            Vector3 glowAnchorOffset = AlignAndBakeStaffIntoMeshFilter(bestMesh, renderer, prefabRoot, staffMesh, staffMat, targetLengthMeters, true, out bakedRot, out bakedOffset, out bakedScale);

            Light swingingLight = null;
            // Only the swamp staff's mesh is split into swinging chains. For the hand group this
            // also yields the censer light, which takes the place of the crown light.
            if (prefabName == SwampStaffPrefab && staffMesh != null)
            {
                SetupSwampCenserDynamicChains(bestMesh, renderer, staffMesh, staffMat, bakedOffset, bakedRot, bakedScale, glowColor, isEquippedHand, out swingingLight);
            }

            // An existing calibrator is reused and its fields are overwritten, so repeated calls
            // do not stack components.
            StaffVisualCalibrator calibrator = groupRoot.gameObject.GetComponent<StaffVisualCalibrator>();
            if (calibrator == null)
            {
                calibrator = groupRoot.gameObject.AddComponent<StaffVisualCalibrator>();
            }
            calibrator.PrefabName = prefabName;
            calibrator.TargetLengthMeters = targetLengthMeters;
            calibrator.IsBackHolster = !isEquippedHand;
            calibrator.TargetRenderer = renderer;
            calibrator.TargetFilter = bestMesh;

            // Only the hand group gets a crown light at the glow anchor, and only when no censer
            // light exists. The back holster never gets one.
            if (isEquippedHand && swingingLight == null)
            {
                GameObject crownGlowGo = new GameObject("CustomStaffCrownGlow");
                crownGlowGo.transform.SetParent(bestMesh.transform, false);
                crownGlowGo.transform.localPosition = glowAnchorOffset;
                Light crownLight = crownGlowGo.AddComponent<Light>();
                crownLight.type = LightType.Point;
                crownLight.color = glowColor;
                crownLight.range = 2.0f;
                crownLight.intensity = 0.65f;
                crownLight.shadows = LightShadows.None;

                // The mountain staff's charge visual goes on the hand group and is given this
                // light and its transform.
                if (prefabName == MountainStaffPrefab)
                {
                    MountainRailgunChargeVisual visual = groupRoot.gameObject.GetComponent<MountainRailgunChargeVisual>();
                    if (visual == null)
                    {
                        visual = groupRoot.gameObject.AddComponent<MountainRailgunChargeVisual>();
                    }
                    visual.CrownAnchor = crownGlowGo.transform;
                    visual.CrownLight = crownLight;
                }
            }
        }

        /// <summary>
        /// Replaces mf's mesh with the staff mesh baked into mf's local space, sized to
        /// targetLengthMeters as measured from referenceRoot and lined up with the donor mesh's
        /// long axis. Returns the crown glow point in that same space.
        /// </summary>
        private static Vector3 AlignAndBakeStaffIntoMeshFilter(MeshFilter mf, MeshRenderer mr,
            Transform referenceRoot, Mesh staffMesh, Material staffMat, float targetLengthMeters,
            bool isAttachVisual, out Quaternion outRot, out Vector3 outLocalOffset, out float outVertexScale)
        {
            // Example: a 2.2 m target with accumulated scale 0.5 gives a local length of 4.4, and
            // a staff mesh 1.6 tall then gets vertexScale 4.4 / 1.6 = 2.75. Heights under 0.8 are
            // treated as 0.8, and a near-zero accumulated scale as 1.
            float currentAccumulatedScale = NewDualAxesPlugin.GetRelativeScaleMagnitude(mf.transform, referenceRoot);
            if (currentAccumulatedScale < 0.000001f)
            {
                currentAccumulatedScale = 1.0f;
            }

            float localLength = targetLengthMeters / currentAccumulatedScale;

            float staffMeshLength = Mathf.Max(0.8f, staffMesh.bounds.size.y);
            float vertexScale = localLength / staffMeshLength;

            Quaternion alignment = Quaternion.identity;
            Vector3 localOffset = Vector3.zero;

            Mesh donorMesh = mf.sharedMesh;
            if (donorMesh != null)
            {
                Bounds localB = donorMesh.bounds;
                // Donor meshes with zero-size bounds are skipped, leaving identity alignment and
                // zero offset.
                if (localB.size.sqrMagnitude > 0.00000001f)
                {
                    Vector3 localSize = localB.size;

                    // The donor's longest axis becomes the staff's up (its mesh Y), and the
                    // second-longest becomes its forward (mesh Z), through the LookRotation below.
                    int longestAxis = NewDualAxesPlugin.GetLongestAxis(localSize);
                    int secondLongestAxis = NewDualAxesPlugin.GetSecondLongestAxis(localSize, longestAxis);

                    Transform parent = referenceRoot;
                    if (mf.transform.parent != null)
                    {
                        parent = mf.transform.parent;
                    }

                    // Both ends of the donor's long axis are mapped into the parent's space so
                    // that their distances from the parent's origin can be compared.
                    Matrix4x4 childToParent = parent.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    Vector3 lAxis = Vector3.zero;
                    lAxis[longestAxis] = 1f;
                    Vector3 handlePointUp = childToParent.MultiplyPoint3x4(localB.center + lAxis * (0.5f * localSize[longestAxis]));
                    Vector3 handlePointDown = childToParent.MultiplyPoint3x4(localB.center - lAxis * (0.5f * localSize[longestAxis]));

                    float handleDir = 1.0f;
                    // For attach visuals, the end farther from the parent origin becomes up.
                    // Otherwise, or when both ends are about equally far, the sign of the bounds
                    // centre along the axis is used if it lies more than 2% of the length from
                    // zero. A centre at −0.3 on an axis 1.0 long flips up to −1; one at 0.01 keeps
                    // +1.
                    if (isAttachVisual && Mathf.Abs(handlePointUp.sqrMagnitude - handlePointDown.sqrMagnitude) > 0.0001f)
                    {
                        handleDir = (handlePointUp.sqrMagnitude >= handlePointDown.sqrMagnitude) ? 1.0f : -1.0f;
                    }
                    else if (Mathf.Abs(localB.center[longestAxis]) > 0.02f * localSize[longestAxis])
                    {
                        handleDir = Mathf.Sign(localB.center[longestAxis]);
                    }

                    Vector3 vAxis = Vector3.zero;
                    vAxis[longestAxis] = handleDir;
                    Vector3 fAxis = Vector3.zero;
                    fAxis[secondLongestAxis] = 1f;

                    alignment = Quaternion.LookRotation(fAxis, vAxis);

                    // vanillaCenter is the parent's origin expressed in the mesh filter's local
                    // space.
                    Vector3 vanillaCenter = childToParent.inverse.MultiplyPoint3x4(Vector3.zero);
                    // An attach donor whose long side is under 1.75 × the accumulated scale gets a
                    // grip placement: the raw staff point (0, 0.22, 0), scaled and rotated, lands
                    // on the parent origin. Longer donors and world-drop visuals instead match the
                    // staff's rotated bounds centre to the donor's.
                    if (isAttachVisual && localSize[longestAxis] < 1.75f * currentAccumulatedScale)
                    {
                        Vector3 handleCenterOffset = new Vector3(0f, 0.22f, 0f);
                        localOffset = vanillaCenter - alignment * (handleCenterOffset * vertexScale);
                    }
                    else
                    {
                        Vector3 customCenterLocal = alignment * (staffMesh.bounds.center * vertexScale);
                        localOffset = localB.center - customCenterLocal;
                    }
                }
            }
            else if (isAttachVisual)
            {
                alignment = Quaternion.identity;
                localOffset = Vector3.zero;
            }

            outRot = alignment;
            outLocalOffset = localOffset;
            outVertexScale = vertexScale;

            Mesh adjustedMesh = NewDualAxesPlugin.BakeTransformedMesh(staffMesh, localOffset, alignment, vertexScale);
            Bounds expandedBounds = adjustedMesh.bounds;
            // Expand(0.5) grows each side of the bounds by 0.5, so the culling box is larger than
            // the geometry.
            expandedBounds.Expand(0.5f);
            adjustedMesh.bounds = expandedBounds;
            mf.sharedMesh = adjustedMesh;
            mr.sharedMaterials = new[] { staffMat };
            // Shadow casting and receiving are turned on whatever the donor's settings were.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.enabled = true;

            // The glow sits at 84% of the staff mesh's top Y and goes through the same scale,
            // rotation and offset as the vertices. A top at 1.2 gives a raw anchor height of
            // 1.008.
            Vector3 glowAnchorRaw = new Vector3(0f, staffMesh.bounds.max.y * 0.84f, 0f);
            Vector3 glowAnchorOffset = localOffset + (alignment * (glowAnchorRaw * vertexScale));
            return glowAnchorOffset;
        }

        /// <summary>
        /// Splits the swamp staff's raw mesh by triangle centroid into a static body and up to
        /// eleven movable pieces. It rebuilds them as chained transforms under the staff's mesh
        /// filter and configures SwampCenserChainSimulator with both chains. Any failed check
        /// returns early and leaves the single baked mesh in place.
        /// </summary>
        private static void SetupSwampCenserDynamicChains(MeshFilter staffMf, MeshRenderer staffMr,
            Mesh rawStaffMesh, Material staffMat, Vector3 bakedOffset, Quaternion bakedRot, float bakedScale,
            Color glowColor, bool addCenserPointLight, out Light censerLight)
        {
            censerLight = null;
            if (staffMf == null || staffMr == null || rawStaffMesh == null || staffMat == null)
            {
                return;
            }

            Vector3[] rawVerts = rawStaffMesh.vertices;
            Vector3[] rawNorms = rawStaffMesh.normals;
            Vector2[] rawUvs = rawStaffMesh.uv;
            int[] rawTris = rawStaffMesh.triangles;

            // Meshes with fewer than 100 vertices or 30 triangles (90 indices) are not split.
            if (rawVerts == null || rawTris == null || rawVerts.Length < 100 || rawTris.Length < 90)
            {
                return;
            }

            int triangleCount = rawTris.Length / 3;

            // Part groups (by triangle centroid):
            // 0    : Static staff body (everything not matched below)
            // 1-5  : Upper chain links (x > 0.042, y in [0.962, 1.105), split at 1.077 / 1.049 / 1.021 / 0.993)
            // 6    : Censer lantern (x > 0.042, y in [0.600, 0.962))
            // 7-10 : Lower tail links (x < -0.042, |z| < 0.032, y in [0.546, 0.676), split at 0.638 / 0.608 / 0.577)
            // 11   : Hanging skull (x < -0.042, |z| < 0.032, y in [0.495, 0.546))
            List<int>[] groups = new List<int>[12];
            for (int i = 0; i < 12; i++)
            {
                // Group 0 gets capacity for the whole mesh, since most triangles land there; the
                // other groups start with room for 512 indices.
                groups[i] = new List<int>(i == 0 ? rawTris.Length : 512);
            }

            for (int i = 0; i < triangleCount; i++)
            {
                int a = rawTris[i * 3];
                int b = rawTris[i * 3 + 1];
                int c = rawTris[i * 3 + 2];
                // Centroids are computed in raw mesh space, so the thresholds apply before any
                // scaling. A centroid at (0.1, 1.03, 0) passes the upper test and, lying between
                // 1.021 and 1.049, joins group 3. One at (−0.06, 0.62, 0.01) joins tail group 8.
                Vector3 centroid = (rawVerts[a] + rawVerts[b] + rawVerts[c]) * 0.33333334f;

                int groupId = 0;

                if (centroid.x > 0.042f && centroid.y >= 0.600f && centroid.y < 1.105f)
                {
                    if (centroid.y >= 0.962f)
                    {
                        if (centroid.y >= 1.077f) groupId = 1;
                        else if (centroid.y >= 1.049f) groupId = 2;
                        else if (centroid.y >= 1.021f) groupId = 3;
                        else if (centroid.y >= 0.993f) groupId = 4;
                        else groupId = 5;
                    }
                    else
                    {
                        groupId = 6;
                    }
                }
                else if (centroid.x < -0.042f && centroid.y >= 0.495f && centroid.y < 0.676f && Mathf.Abs(centroid.z) < 0.032f)
                {
                    if (centroid.y >= 0.638f) groupId = 7;
                    else if (centroid.y >= 0.608f) groupId = 8;
                    else if (centroid.y >= 0.577f) groupId = 9;
                    else if (centroid.y >= 0.546f) groupId = 10;
                    else groupId = 11;
                }

                List<int> targetGroup = groups[groupId];
                targetGroup.Add(a);
                targetGroup.Add(b);
                targetGroup.Add(c);
            }

            // The split needs at least 100 lantern triangles and 10 top-link triangles. Otherwise
            // the method returns and the filter keeps its full baked mesh.
            if (groups[6].Count < 300 || groups[1].Count < 30)
            {
                return;
            }

            // Transformation from raw mesh space into the mesh filter's baked space
            Matrix4x4 customToMf = Matrix4x4.TRS(bakedOffset, bakedRot, Vector3.one * bakedScale);

            // 1. Static Staff Body Mesh (no pivot offset)
            Mesh staticMesh = BuildSubGroupMesh("SwampStaff_StaticBody", rawVerts, rawNorms, rawUvs, groups[0], customToMf, Vector3.zero);
            // The static body is baked with the same transform as the full mesh and no pivot
            // shift, so it stays exactly where the whole staff was. Its bounds are padded by 0.5.
            Bounds staticBounds = staticMesh.bounds;
            staticBounds.Expand(0.5f);
            staticMesh.bounds = staticBounds;
            staffMf.sharedMesh = staticMesh;

            // 2. Hierarchical Dynamic Child Transforms & Meshes
            Vector3[] meshSpacePivots = new Vector3[]
            {
                new Vector3(0.135f, 1.106f, 0.000f), // Bone 0: Root pivot
                new Vector3(0.135f, 1.077f, 0.000f), // Bone 1
                new Vector3(0.135f, 1.049f, 0.000f), // Bone 2
                new Vector3(0.135f, 1.021f, 0.000f), // Bone 3
                new Vector3(0.135f, 0.993f, 0.000f), // Bone 4
                new Vector3(0.135f, 0.962f, 0.000f)  // Bone 5: top pivot of the lantern
            };

            // Six nested bones: each link is a child of the previous one and is positioned by the
            // difference between consecutive pivots. That works because every bone has identity
            // rotation and unit scale. The sixth bone carries the lantern.
            Transform[] lanternBones = new Transform[6];
            Transform parentBone = staffMf.transform;
            Vector3 prevPivotInMf = Vector3.zero;

            for (int c = 0; c < 6; c++)
            {
                int groupIdx = c + 1;
                Vector3 pivotInMf = customToMf.MultiplyPoint3x4(meshSpacePivots[c]);
                // Pivot differences are taken in mesh-filter space, so with a bake scale of 2 a
                // raw step of 0.028 between pivots becomes 0.056.
                Vector3 localPos = (c == 0) ? pivotInMf : (pivotInMf - prevPivotInMf);

                var chainObj = new GameObject(c < 5 ? $"SwampCenserChainLink_{c + 1}" : "SwampCenserLantern_Dynamic");
                chainObj.transform.SetParent(parentBone, false);
                chainObj.transform.localPosition = localPos;
                chainObj.transform.localRotation = Quaternion.identity;
                chainObj.transform.localScale = Vector3.one;

                // A link group with fewer than three indices still gets its bone but no mesh, so
                // the upper chain always has six bones.
                if (groups[groupIdx].Count >= 3)
                {
                    // Group vertices are shifted by their pivot so that each piece rotates about
                    // its own hinge when its bone turns.
                    Mesh groupMesh = BuildSubGroupMesh(chainObj.name + "_Mesh", rawVerts, rawNorms, rawUvs, groups[groupIdx], customToMf, pivotInMf);
                    Bounds groupBounds = groupMesh.bounds;
                    groupBounds.Expand(0.35f);
                    groupMesh.bounds = groupBounds;

                    MeshFilter linkMf = chainObj.AddComponent<MeshFilter>();
                    linkMf.sharedMesh = groupMesh;
                    MeshRenderer linkMr = chainObj.AddComponent<MeshRenderer>();
                    linkMr.sharedMaterials = new[] { staffMat };
                    linkMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    linkMr.receiveShadows = true;
                }

                lanternBones[c] = chainObj.transform;
                parentBone = chainObj.transform;
                prevPivotInMf = pivotInMf;
            }

            // Attach a subtle ember glow inside the swinging lantern
            if (addCenserPointLight && lanternBones[5] != null)
            {
                // The ember light is placed at raw point (0.135, 0.825, 0) inside the lantern and
                // expressed relative to bone 5, so it swings with the lantern.
                Vector3 lightPosInMf = customToMf.MultiplyPoint3x4(new Vector3(0.135f, 0.825f, 0f));
                Vector3 bone5Pos = customToMf.MultiplyPoint3x4(meshSpacePivots[5]);
                var lightObj = new GameObject("SwampCenserSwingingGlow");
                lightObj.transform.SetParent(lanternBones[5], false);
                lightObj.transform.localPosition = lightPosInMf - bone5Pos;

                Light emberLight = lightObj.AddComponent<Light>();
                emberLight.type = LightType.Point;
                emberLight.color = glowColor;
                emberLight.range = 2.40f;
                emberLight.intensity = 0.78f;
                emberLight.shadows = LightShadows.None;
                censerLight = emberLight;
            }

            // Parts 7-11: Lower Tail Chain and Hanging Skull
            Vector3[] tailMeshPivots = new Vector3[]
            {
                new Vector3(-0.056f, 0.673f, -0.004f), // Tail Link 1 Pivot
                new Vector3(-0.062f, 0.641f, -0.005f), // Tail Link 2 Pivot
                new Vector3(-0.069f, 0.610f, -0.005f), // Tail Link 3 Pivot
                new Vector3(-0.075f, 0.579f, -0.005f), // Tail Link 4 Pivot
                new Vector3(-0.082f, 0.548f, -0.006f), // Skull Hanger Pivot
            };

            // The tail chain is built the same way but stops at the first group with fewer than
            // three indices, so it can end up with fewer than five bones.
            List<Transform> tailBones = new List<Transform>(5);
            Transform tailParentBone = staffMf.transform;
            Vector3 tailPrevPivotInMf = Vector3.zero;

            for (int i = 0; i < 5; i++)
            {
                int groupIdx = 7 + i;
                if (groups[groupIdx].Count < 3) break;

                Vector3 pivotInMf = customToMf.MultiplyPoint3x4(tailMeshPivots[i]);
                Vector3 localPos = (i == 0) ? pivotInMf : (pivotInMf - tailPrevPivotInMf);

                var chainObj = new GameObject($"SwampSkullTailChain_{i + 1}");
                chainObj.transform.SetParent(tailParentBone, false);
                chainObj.transform.localPosition = localPos;
                chainObj.transform.localRotation = Quaternion.identity;
                chainObj.transform.localScale = Vector3.one;

                Mesh groupMesh = BuildSubGroupMesh(chainObj.name + "_Mesh", rawVerts, rawNorms, rawUvs, groups[groupIdx], customToMf, pivotInMf);
                Bounds groupBounds = groupMesh.bounds;
                groupBounds.Expand(0.25f);
                groupMesh.bounds = groupBounds;

                MeshFilter linkMf = chainObj.AddComponent<MeshFilter>();
                linkMf.sharedMesh = groupMesh;
                MeshRenderer linkMr = chainObj.AddComponent<MeshRenderer>();
                linkMr.sharedMaterials = new[] { staffMat };
                linkMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                linkMr.receiveShadows = true;

                tailBones.Add(chainObj.transform);
                tailParentBone = chainObj.transform;
                tailPrevPivotInMf = pivotInMf;
            }

            // Register kinematic chain simulator script:
            Vector3 restDownDir = (bakedRot * Vector3.down).normalized; // Rest down direction of the baked pose
            // The simulator is added once to the staff's mesh filter object. It receives the rest
            // direction, the six upper bones and the tail bones; the rest direction is raw −Y
            // turned by bakedRot.
            SwampCenserChainSimulator chainSim = staffMf.gameObject.GetComponent<SwampCenserChainSimulator>();
            if (chainSim == null)
            {
                chainSim = staffMf.gameObject.AddComponent<SwampCenserChainSimulator>();
            }
            chainSim.RestDownDirLocal = restDownDir;
            chainSim.UpperChainNodes = lanternBones;
            chainSim.TailChainNodes = tailBones.ToArray();
        }

        /// <summary>
        /// Builds a compact mesh from the selected triangle indices. Each source vertex gets a new
        /// index on first use and is moved into mesh-filter space and shifted by the pivot, so a
        /// vertex shared by several triangles is copied only once.
        /// </summary>
        private static Mesh BuildSubGroupMesh(string name, Vector3[] srcVerts, Vector3[] srcNorms, Vector2[] srcUvs,
            List<int> triIndices, Matrix4x4 customToMf, Vector3 pivotInMf)
        {
            Dictionary<int, int> map = new Dictionary<int, int>(triIndices.Count / 2 + 8);
            List<Vector3> mV = new List<Vector3>(triIndices.Count / 2 + 8);
            List<Vector3> mN = new List<Vector3>(triIndices.Count / 2 + 8);
            List<Vector2> mU = new List<Vector2>(triIndices.Count / 2 + 8);
            int[] tris = new int[triIndices.Count];

            // Normals are transformed by the inverse transpose so they stay perpendicular to the
            // surface. With the uniform bake scale this comes down to a rotation once normalised.
            Matrix4x4 norMat = customToMf.inverse.transpose;
            // A negative determinant means the transform mirrors the geometry, which reverses
            // triangle winding. Swapping the second and third index of every triangle below
            // restores outward-facing triangles.
            bool flip = customToMf.determinant < 0f;

            for (int i = 0; i < triIndices.Count; i++)
            {
                int orig = triIndices[i];
                int newIdx;
                if (!map.TryGetValue(orig, out newIdx))
                {
                    newIdx = mV.Count;
                    map[orig] = newIdx;
                    Vector3 vertexInMf = customToMf.MultiplyPoint3x4(srcVerts[orig]);
                    mV.Add(vertexInMf - pivotInMf); // Vertices are shifted relative to group custom pivot
                    mN.Add(norMat.MultiplyVector(srcNorms[orig]).normalized);
                    // UVs fall back to zero when the source mesh has none, or has fewer than this
                    // index.
                    mU.Add(srcUvs != null && orig < srcUvs.Length ? srcUvs[orig] : Vector2.zero);
                }

                tris[i] = newIdx;
            }

            if (flip)
            {
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int t = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = t;
                }
            }

            Mesh m = new Mesh();
            m.name = name;
            m.vertices = mV.ToArray();
            m.normals = mN.ToArray();
            m.uv = mU.ToArray();
            m.triangles = tris;
            m.RecalculateBounds();
            // Tangents are recomputed from the new normals and UVs.
            m.RecalculateTangents();
            return m;
        }

        // ==================================================================
        // Meadows relic part chest injection
        // ==================================================================
        internal static void InjectMeadowsChestDrops()
        {
            // All three parts must already be registered; if any is missing, no chest is changed.
            GameObject crystal = PrefabManager.Instance.GetPrefab(PartCrystalPrefab);
            GameObject handle = PrefabManager.Instance.GetPrefab(PartHandlePrefab);
            GameObject binding = PrefabManager.Instance.GetPrefab(PartBindingPrefab);
            if (crystal == null || handle == null || binding == null)
            {
                return;
            }

            // Both the regular and the buried Meadows chest prefabs are updated. A chest that is
            // missing, or has no default drop list, is skipped and not counted.
            string[] chestNames = new[] { "TreasureChest_meadows", "TreasureChest_meadows_buried" };
            int injected = 0;
            for (int i = 0; i < chestNames.Length; i++)
            {
                GameObject chest = PrefabManager.Instance.GetPrefab(chestNames[i]);
                if (chest == null)
                {
                    continue;
                }

                Container container = chest.GetComponent<Container>();
                if (container == null || container.m_defaultItems == null || container.m_defaultItems.m_drops == null)
                {
                    continue;
                }

                // Each part enters with weight 0.75, which is relative to the other entries in the
                // same drop table.
                AddDropIfMissing(container.m_defaultItems.m_drops, crystal, 0.75f);
                AddDropIfMissing(container.m_defaultItems.m_drops, handle, 0.75f);
                AddDropIfMissing(container.m_defaultItems.m_drops, binding, 0.75f);
                injected++;
            }

            if (injected > 0)
            {
                NewDualAxesPlugin.ModLogger?.LogInfo($"[MagicStaves] Injected Wind Staff relic parts into {injected} Meadows chest DropTables.");
            }
        }

        /// <summary>
        /// Compares entries by prefab reference, so repeated injection adds each part only once.
        /// New entries drop exactly one item and have m_dontScale set.
        /// </summary>
        private static void AddDropIfMissing(List<DropTable.DropData> drops, GameObject itemPrefab, float weight)
        {
            for (int i = 0; i < drops.Count; i++)
            {
                if (drops[i].m_item == itemPrefab)
                {
                    return;
                }
            }

            drops.Add(new DropTable.DropData
            {
                m_item = itemPrefab,
                m_stackMin = 1,
                m_stackMax = 1,
                m_weight = weight,
                m_dontScale = true
            });
        }

        // ==================================================================
        // Active variant / support helpers
        // ==================================================================
        internal static bool IsMountainRailgun(ItemDrop.ItemData weapon)
        {
            // Recognises the railgun by its name token or by its drop prefab name, so either one
            // is enough for a match.
            if (weapon == null || weapon.m_shared == null)
            {
                return false;
            }

            if (weapon.m_shared.m_name == "$item_staff_mountain")
            {
                return true;
            }

            if (weapon.m_dropPrefab != null && weapon.m_dropPrefab.name == MountainStaffPrefab)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Quality is clamped to 1–4 before the 0.5 s step is applied, so quality 0 acts as 1 (3.0
        /// s) and quality 6 as 4 (4.5 s).
        /// </summary>
        internal static float GetMountainRequiredChargeSecondsForQuality(int quality)
        {
            int clampedQuality = Mathf.Clamp(quality, 1, 4);
            // Level 1: 3.0s, Level 2: 3.5s, Level 3: 4.0s, Level 4: 4.5s
            return 3.0f + 0.5f * (clampedQuality - 1);
        }

        /// <summary>
        /// A null weapon or a quality below 1 is treated as quality 1.
        /// </summary>
        internal static float GetMountainRequiredChargeSeconds(ItemDrop.ItemData weapon)
        {
            int quality = weapon != null ? Mathf.Max(1, weapon.m_quality) : 1;
            return GetMountainRequiredChargeSecondsForQuality(quality);
        }

        /// <summary>
        /// Example: the defaults 10 and 2 at quality 3 give 10 + 2 × 2 = 14 per second. Before
        /// BindConfigs the same defaults are used, and a negative configured total is clamped to 0.
        /// </summary>
        internal static float GetMountainDrawEitrPerSecForQuality(int quality)
        {
            int lvl = Mathf.Max(1, quality);
            float baseDrain = MountainDrawEitrPerSec != null ? MountainDrawEitrPerSec.Value : 10.0f;
            float extraDrain = MountainDrawEitrExtraPerLevel != null ? MountainDrawEitrExtraPerLevel.Value : 2.0f;
            return Mathf.Max(0f, baseDrain + extraDrain * (lvl - 1));
        }

        internal static float GetMountainDrawEitrPerSec(ItemDrop.ItemData weapon)
        {
            int quality = weapon != null ? Mathf.Max(1, weapon.m_quality) : 1;
            return GetMountainDrawEitrPerSecForQuality(quality);
        }

        /// <summary>
        /// Sets or extends the character's expiry to Time.time + graceSeconds; a later expiry is
        /// never shortened. Marked at 100 with 0.5, the expiry is 100.5, and a mark at 100.1 with
        /// 0.2 (giving 100.3) leaves 100.5 in place.
        /// </summary>
        internal static void MarkCharacterMiasmaAfflicted(Character c, float graceSeconds)
        {
            if (c == null)
            {
                return;
            }

            float expiry = Time.time + graceSeconds;
            float existing;
            if (!s_miasmaAfflicted.TryGetValue(c, out existing) || expiry > existing)
            {
                s_miasmaAfflicted[c] = expiry;
            }
        }

        /// <summary>
        /// Returns true while Time.time has not passed the stored expiry. An expired entry is
        /// removed on the spot, so the table is only cleaned through these queries.
        /// </summary>
        internal static bool IsCharacterMiasmaAfflicted(Character c)
        {
            if (c == null || s_miasmaAfflicted.Count == 0)
            {
                return false;
            }

            float expiry;
            if (s_miasmaAfflicted.TryGetValue(c, out expiry))
            {
                if (Time.time <= expiry)
                {
                    return true;
                }

                s_miasmaAfflicted.Remove(c);
            }

            return false;
        }

        /// <summary>
        /// Turns every resistance level and immunity into Normal, and leaves weaknesses and all
        /// other modifiers unchanged.
        /// </summary>
        internal static HitData.DamageModifier StripResistModifier(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Resistant:
                case HitData.DamageModifier.VeryResistant:
                case HitData.DamageModifier.SlightlyResistant:
                case HitData.DamageModifier.Immune:
                    return HitData.DamageModifier.Normal;
                default:
                    return mod;
            }
        }

        /// <summary>
        /// Adds the target to the caster's dominated list, or refreshes it if it is already
        /// dominated. Bosses and players are refused with a centre message, and null or dead
        /// targets are ignored. Quality sets both the ally cap, clamped to 1–4, and the duration.
        /// </summary>
        internal static void RegisterDominatedMinion(Player caster, Character target, int staffQuality)
        {
            if (caster == null || target == null || target.IsDead())
            {
                return;
            }

            if (target.IsBoss() || target.IsPlayer())
            {
                caster.Message(MessageHud.MessageType.Center, "$msg_bf_boss_immune");
                return;
            }

            long casterId = caster.GetPlayerID();
            List<BloodDominionMinion> myMinions;
            if (!s_dominatedByPlayer.TryGetValue(casterId, out myMinions))
            {
                myMinions = new List<BloodDominionMinion>();
                s_dominatedByPlayer[casterId] = myMinions;
            }

            // Destroyed minions and ones whose dominion has ended are pruned first, so they do not
            // count toward the cap.
            for (int i = myMinions.Count - 1; i >= 0; i--)
            {
                if (myMinions[i] == null || !myMinions[i].IsActiveDominion)
                {
                    myMinions.RemoveAt(i);
                }
            }

            int maxAllies = Mathf.Clamp(staffQuality, 1, 4);
            // The defaults 30 and 15 at quality 3 give 30 + 15 × 2 = 60 seconds. Quality is only
            // floored at 1 here, so quality 5 would give 90.
            float charmDuration = BlackForestBaseCharmSeconds.Value + BlackForestExtraCharmPerLevel.Value * (Mathf.Max(1, staffQuality) - 1);

            // A target that is already dominated is refreshed under this caster and returns before
            // the eviction loop.
            BloodDominionMinion existing = target.GetComponent<BloodDominionMinion>();
            if (existing != null && existing.IsActiveDominion)
            {
                existing.RefreshDominion(caster, charmDuration);
                if (!myMinions.Contains(existing))
                {
                    myMinions.Add(existing);
                }
                return;
            }

            // Evicts the oldest minions from the front and releases them until a slot is free.
            // Because maxAllies is at least 1, the list holds at most maxAllies − 1 entries before
            // the new minion is added.
            while (myMinions.Count >= maxAllies && myMinions.Count > 0)
            {
                BloodDominionMinion oldest = myMinions[0];
                myMinions.RemoveAt(0);
                if (oldest != null)
                {
                    oldest.ReleaseDominion();
                }
            }

            // An existing minion component is reused, so a target that was released earlier keeps
            // a single component across dominations.
            BloodDominionMinion minionComp = target.gameObject.GetComponent<BloodDominionMinion>();
            if (minionComp == null)
            {
                minionComp = target.gameObject.AddComponent<BloodDominionMinion>();
            }
            minionComp.BeginDominion(caster, charmDuration);
            myMinions.Add(minionComp);

            // At quality 3, with two of three slots now used and English selected, the message is
            // the localized text followed by "(60s | 2/3)", shown with the Black Forest staff
            // icon.
            caster.Message(MessageHud.MessageType.TopLeft, string.Format("{0} ({1:F0}{2} | {3}/{4})",
                Localization.instance.Localize("$msg_bf_dominated"),
                charmDuration, IsRussianLanguageSelected() ? "с" : "s", myMinions.Count, maxAllies), 0, s_bfIcon);
        }

        /// <summary>
        /// Returns, for each damage type, how much GetDamage reports beyond the staff's base,
        /// per-level and world-level damage, floored at zero. A Meadows staff at quality 3 has base
        /// slash 35 + 7 × 2 = 49; if GetDamage reports 60 slash, the result holds 11 slash.
        /// </summary>
        internal static HitData.DamageTypes GetBonusEnchantDamages(ItemDrop.ItemData weapon)
        {
            var res = new HitData.DamageTypes();
            if (weapon == null || weapon.m_shared == null)
            {
                return res;
            }

            int q = Mathf.Max(1, weapon.m_quality);
            var totalDmg = weapon.GetDamage();
            var baseDmg = weapon.m_shared.m_damages;
            if (q > 1)
            {
                baseDmg.Add(weapon.m_shared.m_damagesPerLevel, q - 1);
            }
            // The world-level bonus is added equally across damage types only when the item has a
            // world level above zero and Game exists.
            if (weapon.m_worldLevel > 0 && Game.instance != null)
            {
                baseDmg.IncreaseEqually((float)(weapon.m_worldLevel * Game.instance.m_worldLevelGearBaseDamage), true);
            }

            res.m_damage = Mathf.Max(0f, totalDmg.m_damage - baseDmg.m_damage);
            res.m_blunt = Mathf.Max(0f, totalDmg.m_blunt - baseDmg.m_blunt);
            res.m_slash = Mathf.Max(0f, totalDmg.m_slash - baseDmg.m_slash);
            res.m_pierce = Mathf.Max(0f, totalDmg.m_pierce - baseDmg.m_pierce);
            res.m_chop = Mathf.Max(0f, totalDmg.m_chop - baseDmg.m_chop);
            res.m_pickaxe = Mathf.Max(0f, totalDmg.m_pickaxe - baseDmg.m_pickaxe);
            res.m_fire = Mathf.Max(0f, totalDmg.m_fire - baseDmg.m_fire);
            res.m_frost = Mathf.Max(0f, totalDmg.m_frost - baseDmg.m_frost);
            res.m_lightning = Mathf.Max(0f, totalDmg.m_lightning - baseDmg.m_lightning);
            res.m_poison = Mathf.Max(0f, totalDmg.m_poison - baseDmg.m_poison);
            res.m_spirit = Mathf.Max(0f, totalDmg.m_spirit - baseDmg.m_spirit);
            return res;
        }

        /// <summary>
        /// Keeps one totem per owner. Destroyed or dead entries are pruned, every remaining live
        /// totem is despawned as replaced, and newTotem becomes the only entry. Non-player owners
        /// all map to ID 0 and therefore replace each other's totems.
        /// </summary>
        internal static void RegisterDeployedTotem(Character owner, PlainsBloodHarvestTotemZone newTotem)
        {
            if (newTotem == null)
            {
                return;
            }

            Player ownerPlayer = owner as Player;
            long ownerId = ownerPlayer != null ? ownerPlayer.GetPlayerID() : 0L;
            List<PlainsBloodHarvestTotemZone> myTotems;
            if (!s_totemsByPlayer.TryGetValue(ownerId, out myTotems))
            {
                myTotems = new List<PlainsBloodHarvestTotemZone>();
                s_totemsByPlayer[ownerId] = myTotems;
            }

            for (int i = myTotems.Count - 1; i >= 0; i--)
            {
                if (myTotems[i] == null || !myTotems[i].IsTotemAlive)
                {
                    myTotems.RemoveAt(i);
                }
            }

            while (myTotems.Count > 0)
            {
                PlainsBloodHarvestTotemZone oldTotem = myTotems[0];
                myTotems.RemoveAt(0);
                if (oldTotem != null && oldTotem.IsTotemAlive)
                {
                    oldTotem.DespawnReplaced();
                }
            }

            myTotems.Add(newTotem);
        }

        /// <summary>
        /// Uses the same extend-only expiry scheme as MarkCharacterMiasmaAfflicted, for enemies in
        /// a blood field.
        /// </summary>
        internal static void MarkEnemyPlainsSlowed(Character enemy, float graceSeconds)
        {
            if (enemy == null)
            {
                return;
            }

            float expiry = Time.time + graceSeconds;
            float existing;
            if (!s_plainsSlowedEnemies.TryGetValue(enemy, out existing) || expiry > existing)
            {
                s_plainsSlowedEnemies[enemy] = expiry;
            }
        }

        /// <summary>
        /// Uses the same remove-on-query expiry check as IsCharacterMiasmaAfflicted.
        /// </summary>
        internal static bool IsEnemyPlainsSlowed(Character enemy)
        {
            if (enemy == null || s_plainsSlowedEnemies.Count == 0)
            {
                return false;
            }

            float expiry;
            if (s_plainsSlowedEnemies.TryGetValue(enemy, out expiry))
            {
                if (Time.time <= expiry)
                {
                    return true;
                }
                s_plainsSlowedEnemies.Remove(enemy);
            }

            return false;
        }

        /// <summary>
        /// Records the buff expiry and keeps the status effect running: an active instance has its
        /// timer reset, otherwise a new one is added. Since the effect lasts 0.65 s, callers must
        /// re-mark more often than that for the buff to stay continuous.
        /// </summary>
        internal static void MarkPlayerPlainsBuffed(Character player, float graceSeconds)
        {
            if (player == null)
            {
                return;
            }

            float expiry = Time.time + graceSeconds;
            float existing;
            if (!s_plainsBuffedPlayers.TryGetValue(player, out existing) || expiry > existing)
            {
                s_plainsBuffedPlayers[player] = expiry;
            }

            // If there is no status effect manager, or EnsureSpellProjectileTemplates has not
            // created the effect yet, only the expiry table is updated.
            SEMan sem = player.GetSEMan();
            if (sem != null && s_plainsBuffStatusEffect != null)
            {
                StatusEffect activeSe = sem.GetStatusEffect(s_plainsBuffStatusHash);
                if (activeSe != null)
                {
                    activeSe.ResetTime();
                }
                else
                {
                    sem.AddStatusEffect(s_plainsBuffStatusEffect, true);
                }
            }
        }

        /// <summary>
        /// Uses the same remove-on-query expiry check as IsCharacterMiasmaAfflicted.
        /// </summary>
        internal static bool IsPlayerPlainsBuffed(Character player)
        {
            if (player == null || s_plainsBuffedPlayers.Count == 0)
            {
                return false;
            }

            float expiry;
            if (s_plainsBuffedPlayers.TryGetValue(player, out expiry))
            {
                if (Time.time <= expiry)
                {
                    return true;
                }
                s_plainsBuffedPlayers.Remove(player);
            }

            return false;
        }

        /// <summary>
        /// Spawns a standalone object with no ZNetView, so only the peer that calls this gets the
        /// flash. Colour, range, intensity and duration are passed straight to
        /// TransientFlashLight.Init.
        /// </summary>
        internal static void SpawnImpactBurstLight(Vector3 pos, Color color, float range, float intensity, float duration)
        {
            GameObject flashObj = new GameObject("SpellImpactFlash");
            flashObj.transform.position = pos;
            TransientFlashLight lightComp = flashObj.AddComponent<TransientFlashLight>();
            lightComp.Init(color, range, intensity, duration);
        }
    }
}
