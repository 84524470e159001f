/*
 * Adds four cauldron-crafted Eitr dishes to Valheim through Jotunn and raises the Eitr value of
 * two vanilla foods. BindConfigs must run before RegisterAllEitrFoods, because the custom dish
 * entries are read without null checks. RegisterAllEitrFoods patches the vanilla foods, loads the
 * shared meshes, materials and icons into static fields, clones a vanilla food for each dish,
 * rebuilds its visual, writes the food stats, makes the item placeable on a serving tray and hands
 * it to ItemManager. It then clones a feast piece for each dish and binds it to the food through
 * Feast.m_foodItem. Later, EnsureFoodsReadyInObjectDB re-patches the vanilla foods and relinks the
 * food prefabs into the Feaster build table, and SyncInventoryVanillaFoodEitr pushes the boosted
 * values onto inventory items.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NewDualAxesMod
{
    /// <summary>
    /// Eitr Cauldron foods (custom dish meshes — bowls/trays/pies only, never the old WolfSkewer stick prop):
    /// 10. Stuffed Neck Tail - Mushroom Mix
    /// 11. Necromancer Soup - Bone Bog Brew
    /// 12. Story of the Sad Aufer
    /// 13. Plains Shaman Tart (deathsquito stingers)
    /// Plus +25 Eitr boosts for Neck Tail Grilled & Mushroom Yellow.
    /// Mesh-only dish visual, food inventory icons on
    /// placed AND inventory items (Item_*.png → m_icons), serving-tray placement
    /// (Feast.m_foodItem → placed dish drops back onto the serving table like vanilla),
    /// vanilla no-ghost without DisableInPlacementGhost on Item_<Prefab> children.
    /// </summary>
    public static class EitrFoodsModule
    {
        /// <summary>
        /// Vanilla prefab names looked up in PrefabManager and ObjectDB when writing the Eitr
        /// boost; SyncInventoryVanillaFoodEitr matches inventory items by their name tokens
        /// instead.
        /// </summary>
        public const string VanillaNeckTailGrilled = "NeckTailGrilled";
        public const string VanillaMushroomYellow = "MushroomYellow";

        /// <summary>
        /// Item prefab names for the four dishes. Each name is both the clone name and the key
        /// passed to LoadEmbeddedMesh, and StuffedNeckPrefab doubles as the marker
        /// RegisterAllEitrFoods looks up to decide whether registration already happened.
        /// </summary>
        public const string StuffedNeckPrefab = "FoodStuffedNeck";
        public const string NecroSoupPrefab = "FoodNecroSoup";
        public const string SadAuferPrefab = "FoodSadAufer";
        public const string PlainsTartPrefab = "FoodPlainsTart";

        /// <summary>
        /// Names of the separate cloned feast pieces. EnsureServingTrayPiecesLinked pairs these
        /// with the food names by array index, so the order here and in the food names must stay
        /// the same.
        /// </summary>
        public const string StuffedNeckPiecePrefab = "Piece_FoodStuffedNeck";
        public const string NecroSoupPiecePrefab = "Piece_FoodNecroSoup";
        public const string SadAuferPiecePrefab = "Piece_FoodSadAufer";
        public const string PlainsTartPiecePrefab = "Piece_FoodPlainsTart";

        // ===== CONFIG ENTRIES =====
        public static ConfigEntry<float> NeckTailGrilledEitr;
        /// <summary>
        /// Both vanilla boost entries may be read before BindConfigs has run; every reader in this
        /// class falls back to 25 when the entry is still null.
        /// </summary>
        public static ConfigEntry<float> MushroomYellowEitr;

        /// <summary>
        /// Clamped to 0.35–3.0 in RegisterAllEitrFoods and multiplied into every dish's target
        /// width, for item prefabs and tray pieces alike; e.g. 2.0 turns the 0.62 m Stuffed Neck
        /// into 1.24 m.
        /// </summary>
        public static ConfigEntry<float> CustomFoodVisualScale;

        /// <summary>
        /// Per-dish entries. Duration is converted from minutes to seconds with a 60 s floor, craft
        /// amount and cauldron level are floored at 1, and the recipe string is handed to
        /// ParseAndAddRequirements. These are read without null checks, so if BindConfigs has not
        /// run the resulting exception is caught and no custom dish registers.
        /// </summary>
        public static ConfigEntry<float> StuffedNeckEitr;
        public static ConfigEntry<float> StuffedNeckHealth;
        public static ConfigEntry<float> StuffedNeckStamina;
        public static ConfigEntry<float> StuffedNeckDurationMinutes;
        public static ConfigEntry<float> StuffedNeckRegen;
        public static ConfigEntry<int> StuffedNeckCraftAmount;
        public static ConfigEntry<int> StuffedNeckMinCauldronLevel;
        public static ConfigEntry<string> StuffedNeckRecipe;

        public static ConfigEntry<float> NecroSoupEitr;
        public static ConfigEntry<float> NecroSoupHealth;
        public static ConfigEntry<float> NecroSoupStamina;
        public static ConfigEntry<float> NecroSoupDurationMinutes;
        public static ConfigEntry<float> NecroSoupRegen;
        public static ConfigEntry<int> NecroSoupCraftAmount;
        public static ConfigEntry<int> NecroSoupMinCauldronLevel;
        public static ConfigEntry<string> NecroSoupRecipe;

        public static ConfigEntry<float> SadAuferEitr;
        public static ConfigEntry<float> SadAuferHealth;
        public static ConfigEntry<float> SadAuferStamina;
        public static ConfigEntry<float> SadAuferDurationMinutes;
        public static ConfigEntry<float> SadAuferRegen;
        public static ConfigEntry<int> SadAuferCraftAmount;
        public static ConfigEntry<int> SadAuferMinCauldronLevel;
        public static ConfigEntry<string> SadAuferRecipe;

        public static ConfigEntry<float> PlainsTartEitr;
        public static ConfigEntry<float> PlainsTartHealth;
        public static ConfigEntry<float> PlainsTartStamina;
        public static ConfigEntry<float> PlainsTartDurationMinutes;
        public static ConfigEntry<float> PlainsTartRegen;
        public static ConfigEntry<int> PlainsTartCraftAmount;
        public static ConfigEntry<int> PlainsTartMinCauldronLevel;
        public static ConfigEntry<string> PlainsTartRecipe;

        /// <summary>
        /// Set only after all four RegisterCustomFood calls return; the guard also checks
        /// ItemManager, so a manager that no longer knows the item triggers registration again.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// Same pattern for the feast-piece clones, checked together with a PrefabManager lookup of
        /// the Stuffed Neck piece.
        /// </summary>
        private static bool s_trayPiecesRegistered;
        /// <summary>
        /// Keeps EnsureFoodsReadyInObjectDB from logging its patch summary more than once per
        /// session.
        /// </summary>
        private static bool s_loggedVanillaPatchOnce;

        /// <summary>
        /// Raw imported assets shared by item prefabs and tray pieces. The meshes are never used
        /// directly; each prefab bakes its own scaled and recentred copy from them.
        /// </summary>
        internal static Mesh s_stuffedNeckMesh, s_necroSoupMesh, s_sadAuferMesh, s_plainsTartMesh;
        internal static Material s_stuffedNeckMat, s_necroSoupMat, s_sadAuferMat, s_plainsTartMat;
        internal static Sprite s_stuffedNeckIcon, s_necroSoupIcon, s_sadAuferIcon, s_plainsTartIcon;

        /// <summary>
        /// Creates every entry under numbered section headings; the values are read later, at
        /// registration time, so edits take effect on the next registration or patch call.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            // Only m_foodEitr is ever written for the vanilla foods (see PatchVanillaFoodPrefab),
            // which is why health and stamina stay at their vanilla values.
            NeckTailGrilledEitr = config.Bind("9. Eitr Foods - Vanilla Boosts", "NeckTailGrilledEitr", 25f, "Eitr granted by vanilla Grilled Neck Tail (NeckTailGrilled). Default HP and Stamina remain unchanged.");
            MushroomYellowEitr = config.Bind("9. Eitr Foods - Vanilla Boosts", "MushroomYellowEitr", 25f, "Eitr granted by vanilla Yellow Mushroom (MushroomYellow). Default HP and Stamina remain unchanged.");

            CustomFoodVisualScale = config.Bind("9. Eitr Foods - Vanilla Boosts", "CustomFoodVisualScale", 1.0f, "Visual 3D model scale multiplier for the 4 custom Eitr dishes (1.0 = large ~0.55m-0.62m Valheim dish size).");

            // Eitr, Health and Stamina go straight into m_foodEitr, m_food and m_foodStamina;
            // HealthRegen goes into m_foodRegen.
            StuffedNeckEitr = config.Bind("10. Eitr Food - Stuffed Neck", "Eitr", 40f, "Max Eitr granted.");
            StuffedNeckHealth = config.Bind("10. Eitr Food - Stuffed Neck", "Health", 15f, "Max Health granted (average of ingredients).");
            StuffedNeckStamina = config.Bind("10. Eitr Food - Stuffed Neck", "Stamina", 20f, "Max Stamina granted (average of ingredients).");
            StuffedNeckDurationMinutes = config.Bind("10. Eitr Food - Stuffed Neck", "DurationMinutes", 20f, "Food duration in minutes.");
            StuffedNeckRegen = config.Bind("10. Eitr Food - Stuffed Neck", "HealthRegen", 2f, "Health regen per tick.");
            StuffedNeckCraftAmount = config.Bind("10. Eitr Food - Stuffed Neck", "CraftAmount", 1, "Items produced per craft.");
            StuffedNeckMinCauldronLevel = config.Bind("10. Eitr Food - Stuffed Neck", "MinCauldronLevel", 1, "Minimum Cauldron level required.");
            // Comma-separated Prefab:Amount pairs; this default asks for 1 NeckTailGrilled, 2
            // Mushroom and 2 MushroomYellow at the Cauldron.
            StuffedNeckRecipe = config.Bind("10. Eitr Food - Stuffed Neck", "Recipe", "NeckTailGrilled:1,Mushroom:2,MushroomYellow:2", "Cauldron recipe (Prefab:Amount comma-separated).");

            NecroSoupEitr = config.Bind("11. Eitr Food - Necromancer Soup", "Eitr", 50f, "Max Eitr granted.");
            NecroSoupHealth = config.Bind("11. Eitr Food - Necromancer Soup", "Health", 15f, "Max Health granted.");
            NecroSoupStamina = config.Bind("11. Eitr Food - Necromancer Soup", "Stamina", 40f, "Max Stamina granted.");
            NecroSoupDurationMinutes = config.Bind("11. Eitr Food - Necromancer Soup", "DurationMinutes", 20f, "Food duration in minutes.");
            NecroSoupRegen = config.Bind("11. Eitr Food - Necromancer Soup", "HealthRegen", 3f, "Health regen per tick.");
            // One craft yields three bowls; RegisterCustomFood caps every dish stack at 10.
            NecroSoupCraftAmount = config.Bind("11. Eitr Food - Necromancer Soup", "CraftAmount", 3, "Items produced per craft.");
            NecroSoupMinCauldronLevel = config.Bind("11. Eitr Food - Necromancer Soup", "MinCauldronLevel", 2, "Minimum Cauldron level required.");
            NecroSoupRecipe = config.Bind("11. Eitr Food - Necromancer Soup", "Recipe", "WitheredBone:1,Thistle:1,Entrails:2,Ooze:1", "Cauldron recipe (Prefab:Amount comma-separated).");

            SadAuferEitr = config.Bind("12. Eitr Food - Story of the Sad Aufer", "Eitr", 30f, "Max Eitr granted.");
            SadAuferHealth = config.Bind("12. Eitr Food - Story of the Sad Aufer", "Health", 30f, "Max Health granted.");
            SadAuferStamina = config.Bind("12. Eitr Food - Story of the Sad Aufer", "Stamina", 30f, "Max Stamina granted.");
            SadAuferDurationMinutes = config.Bind("12. Eitr Food - Story of the Sad Aufer", "DurationMinutes", 25f, "Food duration in minutes.");
            SadAuferRegen = config.Bind("12. Eitr Food - Story of the Sad Aufer", "HealthRegen", 3f, "Health regen per tick.");
            SadAuferCraftAmount = config.Bind("12. Eitr Food - Story of the Sad Aufer", "CraftAmount", 2, "Items produced per craft.");
            SadAuferMinCauldronLevel = config.Bind("12. Eitr Food - Story of the Sad Aufer", "MinCauldronLevel", 3, "Minimum Cauldron level required.");
            SadAuferRecipe = config.Bind("12. Eitr Food - Story of the Sad Aufer", "Recipe", "CookedWolfMeat:2,DragonTear:2", "Cauldron recipe (Prefab:Amount comma-separated).");

            PlainsTartEitr = config.Bind("13. Eitr Food - Plains Shaman Tart", "Eitr", 65f, "Max Eitr granted.");
            PlainsTartHealth = config.Bind("13. Eitr Food - Plains Shaman Tart", "Health", 20f, "Max Health granted.");
            PlainsTartStamina = config.Bind("13. Eitr Food - Plains Shaman Tart", "Stamina", 10f, "Max Stamina granted.");
            PlainsTartDurationMinutes = config.Bind("13. Eitr Food - Plains Shaman Tart", "DurationMinutes", 30f, "Food duration in minutes.");
            PlainsTartRegen = config.Bind("13. Eitr Food - Plains Shaman Tart", "HealthRegen", 4f, "Health regen per tick.");
            PlainsTartCraftAmount = config.Bind("13. Eitr Food - Plains Shaman Tart", "CraftAmount", 2, "Items produced per craft.");
            PlainsTartMinCauldronLevel = config.Bind("13. Eitr Food - Plains Shaman Tart", "MinCauldronLevel", 4, "Minimum Cauldron level required.");
            PlainsTartRecipe = config.Bind("13. Eitr Food - Plains Shaman Tart", "Recipe", "Needle:2,Cloudberry:4,BarleyFlour:2", "Cauldron recipe (Prefab:Amount comma-separated).");
        }

        /// <summary>
        /// Keys here carry no leading $, while the items and pieces refer to them as "$item_food_…"
        /// tokens; a key renamed on one side only shows the raw token in game.
        /// </summary>
        public static void RegisterLocalizations()
        {
            var loc = LocalizationManager.Instance.GetLocalization();

            loc.AddTranslation("English", new Dictionary<string, string>
            {
                { "item_food_stuffedneck", "Mushroom-Stuffed Neck Tail" },
                { "item_food_stuffedneck_desc", "A juicy grilled neck tail split along the ridge and stuffed with forest red mushrooms and glowing yellow cave-caps." },

                { "item_food_necrosoup", "Necromancer's Brew" },
                { "item_food_necrosoup_desc", "A bubbling bog-cauldron stew of withered bone, glowing thistle buds, entrails, and toxic ooze that awakens dark Eitr." },

                { "item_food_sadaufer", "Story of the Sad Aufer" },
                { "item_food_sadaufer_desc", "A sculpted figurine of a sorrowful sitting wolf molded from roasted wolf meat, weeping glowing blue dragon tears onto an ashwood plate." },

                { "item_food_plainstart", "Plains Shaman Tart" },
                { "item_food_plainstart_desc", "A crisp barley-flour tart filled with golden cloudberry jam and crowned with two crossed emerald Deathsquito stingers." }
            });

            // The Russian table uses exactly the same eight keys as the English one.
            loc.AddTranslation("Russian", new Dictionary<string, string>
            {
                { "item_food_stuffedneck", "Никс, фаршированный грибами" },
                { "item_food_stuffedneck_desc", "Сочный жареный хвост никса, надрезанный вдоль гребня и щедро нашпигованный лесными красными и светящимися жёлтыми грибами." },

                { "item_food_necrosoup", "Похлёбка некроманта" },
                { "item_food_necrosoup_desc", "Густое варево из засохших костей, потрохов, болотной жижи и светящегося чертополоха, пробуждающее тёмный поток эйтра." },

                { "item_food_sadaufer", "История грустного ауфера" },
                { "item_food_sadaufer_desc", "Трогательное блюдо на деревянной тарелке: фигурка сидящего грустного волка из запечённого мяса, плачущего ледяными слезами дракона." },

                { "item_food_plainstart", "Тарт Шамана Равнин" },
                { "item_food_plainstart_desc", "Хрустящая корзиночка из ячменной муки с густым морошковым джемом, украшенная двумя скрещёнными зелёными жалами комара смерти." }
            });
        }

        /// <summary>
        /// Entry point for item registration. The vanilla boost runs on every call, while the
        /// custom dishes and pieces are built only when the registered flag or the ItemManager
        /// lookup says they are absent.
        /// </summary>
        public static void RegisterAllEitrFoods()
        {
            try
            {
                // Runs before the guard so a repeated call still reapplies current config values
                // even when the dishes already exist.
                ApplyVanillaEitrBoostsFromPrefabManager();

                // Both conditions are needed to skip: the flag alone would miss a manager that
                // lost the item, and the lookup alone would skip a partly failed registration.
                if (s_registered && ItemManager.Instance.GetItem(StuffedNeckPrefab) != null)
                {
                    return;
                }

                // The shader is only consumed on the first load, since EnsureFoodAssetsLoaded
                // returns early once the Stuffed Neck mesh exists.
                var shader = FindFoodSurfaceShader();
                EnsureFoodAssetsLoaded(shader);

                // With no donor, nothing is registered and s_registered stays false, so a later
                // call can try again.
                string donor = FindFoodDonorPrefabName();
                if (string.IsNullOrEmpty(donor))
                {
                    if (NewDualAxesPlugin.ModLogger != null)
                        NewDualAxesPlugin.ModLogger.LogError("[EitrFoods] Could not find any vanilla cooked food donor prefab!");
                    return;
                }

                // A null scale entry counts as 1.0; out-of-range values are clamped, e.g. 0.1
                // becomes 0.35 and 5 becomes 3.0.
                float scaleMult = Mathf.Clamp(CustomFoodVisualScale != null ? CustomFoodVisualScale.Value : 1.0f, 0.35f, 3.0f);

                // 10. Stuffed Neck Tail — custom dish scale (~0.62m, like other Eitr foods).
                RegisterCustomFood(StuffedNeckPrefab, donor, "$item_food_stuffedneck", "$item_food_stuffedneck_desc",
                    s_stuffedNeckIcon, s_stuffedNeckMesh, s_stuffedNeckMat, 0.62f * scaleMult, new Color(1.0f, 0.88f, 0.35f, 1.0f),
                    StuffedNeckEitr.Value, StuffedNeckHealth.Value, StuffedNeckStamina.Value, Mathf.Max(60f, StuffedNeckDurationMinutes.Value * 60f), StuffedNeckRegen.Value,
                    Mathf.Max(1, StuffedNeckCraftAmount.Value), Mathf.Max(1, StuffedNeckMinCauldronLevel.Value), StuffedNeckRecipe.Value, 10, 1f);

                // Arguments per dish: target width in meters, glow light colour, food stats, burn
                // time in seconds, craft amount, cauldron level and recipe, then max stack 10 and
                // weight 1. Duration example: 20 minutes gives 1200 s, while 0.5 minutes gives 30
                // s and is raised to the 60 s floor.
                RegisterCustomFood(NecroSoupPrefab, donor, "$item_food_necrosoup", "$item_food_necrosoup_desc",
                    s_necroSoupIcon, s_necroSoupMesh, s_necroSoupMat, 0.56f * scaleMult, new Color(0.32f, 0.96f, 0.68f, 1.0f),
                    NecroSoupEitr.Value, NecroSoupHealth.Value, NecroSoupStamina.Value, Mathf.Max(60f, NecroSoupDurationMinutes.Value * 60f), NecroSoupRegen.Value,
                    Mathf.Max(1, NecroSoupCraftAmount.Value), Mathf.Max(1, NecroSoupMinCauldronLevel.Value), NecroSoupRecipe.Value, 10, 1f);

                // Sad Aufer and Plains Tart share the 0.55 m width; only the glow colour and stats
                // differ between them.
                RegisterCustomFood(SadAuferPrefab, donor, "$item_food_sadaufer", "$item_food_sadaufer_desc",
                    s_sadAuferIcon, s_sadAuferMesh, s_sadAuferMat, 0.55f * scaleMult, new Color(0.42f, 0.82f, 1.0f, 1.0f),
                    SadAuferEitr.Value, SadAuferHealth.Value, SadAuferStamina.Value, Mathf.Max(60f, SadAuferDurationMinutes.Value * 60f), SadAuferRegen.Value,
                    Mathf.Max(1, SadAuferCraftAmount.Value), Mathf.Max(1, SadAuferMinCauldronLevel.Value), SadAuferRecipe.Value, 10, 1f);

                RegisterCustomFood(PlainsTartPrefab, donor, "$item_food_plainstart", "$item_food_plainstart_desc",
                    s_plainsTartIcon, s_plainsTartMesh, s_plainsTartMat, 0.55f * scaleMult, new Color(0.95f, 0.42f, 0.78f, 1.0f),
                    PlainsTartEitr.Value, PlainsTartHealth.Value, PlainsTartStamina.Value, Mathf.Max(60f, PlainsTartDurationMinutes.Value * 60f), PlainsTartRegen.Value,
                    Mathf.Max(1, PlainsTartCraftAmount.Value), Mathf.Max(1, PlainsTartMinCauldronLevel.Value), PlainsTartRecipe.Value, 10, 1f);

                // Set before the tray pieces are built; RegisterServingTrayPieces catches its own
                // exceptions, so a piece failure does not cause the items to be registered a
                // second time.
                s_registered = true;

                // Serving Tray pieces use the exact same dish meshes (bowl/tray/pie), not the old plate stick meshes.
                RegisterServingTrayPieces(scaleMult);

                if (NewDualAxesPlugin.ModLogger != null)
                    NewDualAxesPlugin.ModLogger.LogInfo("[EitrFoods] Patched 2 vanilla foods (+25 Eitr) and registered 4 custom Eitr dishes + Serving Tray pieces!");
            }
            catch (Exception ex)
            {
                // Any exception from patching, asset loading or item creation lands here; dishes
                // added before the failure stay in ItemManager, but s_registered remains false.
                if (NewDualAxesPlugin.ModLogger != null)
                    NewDualAxesPlugin.ModLogger.LogError("[EitrFoods] Failed to register Eitr foods: " + ex);
            }
        }

        /// <summary>
        /// Returns the first candidate that exists in PrefabManager, in list order; the donor only
        /// supplies components, because its meshes, particles and lights are stripped in
        /// ApplyCustomFoodVisuals.
        /// </summary>
        private static string FindFoodDonorPrefabName()
        {
            string[] candidates = new[] { "SeekerAspic", "Salad", "CarrotSoup", "TurnipStew", "OnionSoup", "QueensJam", "WolfSkewer" };
            foreach (var c in candidates)
            {
                if (PrefabManager.Instance.GetPrefab(c) != null) return c;
            }
            return null;
        }

        /// <summary>
        /// Borrows the shader of the first opaque mesh renderer found on the first preferred
        /// vanilla dish that exists, so the custom materials light like vanilla food.
        /// </summary>
        private static Shader FindFoodSurfaceShader()
        {
            string[] preferred = new[] { "CarrotSoup", "TurnipStew", "Salad", "MeatPlatter", "LoxPie", "SeekerAspic" };
            foreach (var name in preferred)
            {
                var donor = PrefabManager.Instance.GetPrefab(name);
                if (donor == null) continue;
                // Inactive children are included; renderers whose material or shader is null are
                // passed over.
                foreach (var mr in donor.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.shader != null)
                    {
                        string sname = mr.sharedMaterial.shader.name;
                        // Skip particle donors / transparent glow shaders.
                        if (sname.ToLowerInvariant().Contains("particle") || sname.ToLowerInvariant().Contains("alpha"))
                            continue;
                        // Returns on the first acceptable renderer, so later donors in the list
                        // are only consulted when an earlier one exists but has only particle or
                        // alpha shaders.
                        return mr.sharedMaterial.shader;
                    }
                }
            }
            // Used when none of the preferred prefabs exist or all their shaders were filtered
            // out.
            return NewDualAxesPlugin.FindValheimStandardShader();
        }

        /// <summary>
        /// Loading is keyed on s_stuffedNeckMesh alone: once it is non-null all four sets count as
        /// loaded, and while it is null every call loads all four sets again.
        /// </summary>
        private static void EnsureFoodAssetsLoaded(Shader shader)
        {
            if (s_stuffedNeckMesh != null) return;

            // Each dish loads its mesh, icon and a material built from albedo, roughness, normal
            // and emission textures; the numeric argument and the white multiplier passed to
            // BuildValheimMaterial differ per dish.
            s_stuffedNeckMesh = NewDualAxesPlugin.LoadEmbeddedMesh("FoodStuffedNeck.bin.gz", StuffedNeckPrefab);
            s_stuffedNeckIcon = NewDualAxesPlugin.LoadEmbeddedSprite("FoodStuffedNeck_Icon.png");
            s_stuffedNeckMat = NewDualAxesPlugin.BuildValheimMaterial(shader,
                "Mat_FoodStuffedNeck", "FoodStuffedNeck_Albedo.png", "FoodStuffedNeck_Roughness.png", "FoodStuffedNeck_Normal.png", "FoodStuffedNeck_Emission.png",
                0.0f, Color.white * 1.45f);
            // Runs after BuildValheimMaterial so these metallic and gloss values override whatever
            // the builder assigned.
            TuneFoodMaterialProperties(s_stuffedNeckMat);

            s_necroSoupMesh = NewDualAxesPlugin.LoadEmbeddedMesh("FoodNecroSoup.bin.gz", NecroSoupPrefab);
            s_necroSoupIcon = NewDualAxesPlugin.LoadEmbeddedSprite("FoodNecroSoup_Icon.png");
            s_necroSoupMat = NewDualAxesPlugin.BuildValheimMaterial(shader,
                "Mat_FoodNecroSoup", "FoodNecroSoup_Albedo.png", "FoodNecroSoup_Roughness.png", "FoodNecroSoup_Normal.png", "FoodNecroSoup_Emission.png",
                0.04f, Color.white * 1.75f);
            TuneFoodMaterialProperties(s_necroSoupMat);

            s_sadAuferMesh = NewDualAxesPlugin.LoadEmbeddedMesh("FoodSadAufer.bin.gz", SadAuferPrefab);
            s_sadAuferIcon = NewDualAxesPlugin.LoadEmbeddedSprite("FoodSadAufer_Icon.png");
            s_sadAuferMat = NewDualAxesPlugin.BuildValheimMaterial(shader,
                "Mat_FoodSadAufer", "FoodSadAufer_Albedo.png", "FoodSadAufer_Roughness.png", "FoodSadAufer_Normal.png", "FoodSadAufer_Emission.png",
                0.0f, Color.white * 1.65f);
            TuneFoodMaterialProperties(s_sadAuferMat);

            s_plainsTartMesh = NewDualAxesPlugin.LoadEmbeddedMesh("FoodPlainsTart.bin.gz", PlainsTartPrefab);
            s_plainsTartIcon = NewDualAxesPlugin.LoadEmbeddedSprite("FoodPlainsTart_Icon.png");
            s_plainsTartMat = NewDualAxesPlugin.BuildValheimMaterial(shader,
                "Mat_FoodPlainsTart", "FoodPlainsTart_Albedo.png", "FoodPlainsTart_Roughness.png", "FoodPlainsTart_Normal.png", "FoodPlainsTart_Emission.png",
                0.05f, Color.white * 1.55f);
            TuneFoodMaterialProperties(s_plainsTartMat);
        }

        /// <summary>
        /// Keep food materials clearly visible (no black dish bowls): albedo is the texture;
        /// metallic is zeroed and gloss kept low; emission only adds a subtle magical glow.
        /// </summary>
        private static void TuneFoodMaterialProperties(Material mat)
        {
            // Each property is set only if the shader declares it, so a fallback shader without
            // them is left alone; the keyword is disabled unconditionally.
            if (mat == null) return;
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.35f);
            if (mat.HasProperty("_UseGlossMap")) mat.SetFloat("_UseGlossMap", 0f);
            mat.DisableKeyword("_METALLICGLOSSMAP");
        }

        /// <summary>
        /// Builds one dish item: clones the donor, swaps in the baked dish visual, rewrites shared
        /// item data as a plain consumable with the given stats, adds serving-tray piece support
        /// and registers a Cauldron recipe with ItemManager.
        /// </summary>
        private static void RegisterCustomFood(
            string prefabName, string donorName,
            string nameToken, string descToken,
            Sprite icon, Mesh mesh, Material mat,
            float targetWidthMeters, Color glowColor,
            float eitr, float health, float stamina, float burnTimeSeconds, float regen,
            int craftAmount, int minCauldronLevel, string recipeStr,
            int maxStackSize, float weight)
        {
            // A null clone skips this dish silently; the other dishes are unaffected.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, donorName);
            if (prefab == null) return;

            // Scale is reset so targetWidthMeters ends up as the real world width of the baked
            // mesh; the clone is also forced active.
            prefab.transform.localScale = Vector3.one;
            if (!prefab.activeSelf) prefab.SetActive(true);

            ApplyCustomFoodVisuals(prefab, prefabName, mesh, mat, targetWidthMeters, glowColor);

            // If the donor lacks ItemDrop data, the stats are not written but tray support and
            // ItemManager registration still run.
            ItemDrop id = prefab.GetComponent<ItemDrop>();
            if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
            {
                // ItemDrop stack-split reads m_pieceEnableObj during inventory dragging; stale clone piece objects can break the split path.
                id.m_pieceEnableObj = null;
                id.m_pieceDisabledObj = null;
                // Points the drop prefab at this clone, so dropping the item spawns the dish
                // rather than the donor food.
                id.m_itemData.m_dropPrefab = prefab;

                var shared = id.m_itemData.m_shared;
                shared.m_name = nameToken;
                shared.m_description = descToken;
                // Clears any DLC requirement inherited from the donor.
                shared.m_dlc = "";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Removes any attach override, and a single quality level means the dish never
                // upgrades.
                shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
                shared.m_maxQuality = 1;
                shared.m_maxStackSize = maxStackSize;
                shared.m_autoStack = true;
                shared.m_weight = weight;
                shared.m_teleportable = true;
                shared.m_isDrink = false;
                // Clears the donor's consume effect so eating grants only the food stats set
                // below.
                shared.m_consumeStatusEffect = null;
                shared.m_food = health;
                shared.m_foodStamina = stamina;
                shared.m_foodEitr = eitr;
                // Already in seconds; the caller converted minutes and applied the 60 s floor.
                shared.m_foodBurnTime = burnTimeSeconds;
                shared.m_foodRegen = regen;
                // Keeps the donor's eating animation time when positive; otherwise uses 1 s.
                if (shared.m_foodEatAnimTime <= 0f) shared.m_foodEatAnimTime = 1f;

                // Inventory / crafting / quickbar icon.
                if (icon != null) shared.m_icons = new[] { icon };
            }

            // Serving-tray placement: Piece + WearNTear + Piece_Requirement, matching vanilla
            // Serving* prefabs.
            ConfigureNativeServingTraySupportOnFoodPrefab(prefab, id, nameToken, descToken, icon);

            // Amount is how many dishes one craft yields; MinStationLevel is the Cauldron upgrade
            // level required.
            var itemConfig = new ItemConfig
            {
                Name = nameToken,
                Description = descToken,
                Amount = craftAmount,
                CraftingStation = CraftingStations.Cauldron,
                MinStationLevel = minCauldronLevel
            };
            if (icon != null) itemConfig.Icons = new[] { icon };

            // Fills itemConfig's requirements from the Prefab:Amount string.
            NewDualAxesPlugin.ParseAndAddRequirements(itemConfig, recipeStr);

            // false requests no reference fixing for the prefab, which is a clone of a live
            // vanilla item.
            CustomItem ci = new CustomItem(prefab, false, itemConfig);
            ItemManager.Instance.AddItem(ci);
        }

        /// <summary>
        /// Mesh-only visual on the food prefab WITHOUT vanilla Item_<prefabName> children.
        /// Item_* mesh children keep the game's "hide mesh while dragging" logic active — the dish
        /// would vanish the moment you grab food from a container (the "bowl stays behind" bug).
        /// We use our own MeshRenderer + materials and clear DisableInPlacementGhost lists so the
        /// main ItemDrop mesh is never fought over by the no-ghost coroutine.
        /// </summary>
        private static void ApplyCustomFoodVisuals(GameObject prefab, string prefabName, Mesh mesh, Material mat, float targetWidthMeters, Color glowColor)
        {
            // A missing mesh or material leaves the donor's visuals untouched.
            if (prefab == null || mesh == null || mat == null) return;

            // Sizing example: a mesh 0.31 m wide on X and 0.20 m deep on Z gives maxHorizontal
            // 0.31, so a 0.62 m target yields scale 2. The 0.05 floor stops a near-flat mesh from
            // producing a huge scale.
            Bounds b = mesh.bounds;
            float maxHorizontal = Mathf.Max(0.05f, Mathf.Max(b.size.x, b.size.z));
            float scale = targetWidthMeters / maxHorizontal;

            // The offset moves the scaled mesh so its X/Z centre sits on the prefab origin and its
            // lowest point sits at Y 0, making the dish rest on whatever surface holds the prefab.
            Vector3 offset = new Vector3(
                -b.center.x * scale,
                -b.min.y * scale,
                -b.center.z * scale);

            // Bake scale+center into vertices so the drop/world mesh matches the placed dish 1:1.
            Mesh bakedMesh = NewDualAxesPlugin.BakeTransformedMesh(mesh, offset, Quaternion.identity, scale);
            // The name is built from the prefab name, so each clone gets its own mesh name.
            bakedMesh.name = prefabName + "_DishMesh";

            // Located before the stripping pass so meshes inside attach are spared and can be
            // reused for the attach slot further down.
            Transform attachRoot = prefab.transform.Find("attach");

            // --- Kill donor transform effects & mesh ghost toggles ---
            var partParticles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            // Particles are cleared as well as stopped so no emitted particles remain, and their
            // objects are deactivated.
            foreach (var p in partParticles)
            {
                if (p != null)
                {
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    p.gameObject.SetActive(false);
                }
            }
            // Donor lights are disabled; the dish gets its own glow light below.
            var partLights = prefab.GetComponentsInChildren<Light>(true);
            foreach (var l in partLights) { if (l != null) l.enabled = false; }

            // Skinned renderers are only disabled, not removed.
            var skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var s in skinned) { if (s != null) s.enabled = false; }

            // Remove vanilla Item_<prefabName> + attach mesh trees (ghost logic hides them while in containers).
            var meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            // Outside attach, every mesh renderer is switched off and its mesh cleared, leaving
            // the donor's transforms and colliders in place but invisible.
            foreach (var mf in meshFilters)
            {
                if (mf == null) continue;
                bool insideAttach = attachRoot != null && mf.transform.IsChildOf(attachRoot);
                if (insideAttach) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = false;
                mf.sharedMesh = null;
            }

            // Dedicated child that nothing else toggles.
            var modelGo = new GameObject("EitrDishVisual");
            // The child keeps an identity transform because scale and offset are already baked
            // into the mesh vertices.
            modelGo.transform.SetParent(prefab.transform, false);
            modelGo.transform.localPosition = Vector3.zero;
            modelGo.transform.localRotation = Quaternion.identity;
            modelGo.transform.localScale = Vector3.one;

            var mfModel = modelGo.AddComponent<MeshFilter>();
            mfModel.sharedMesh = bakedMesh;

            var mrModel = modelGo.AddComponent<MeshRenderer>();
            // One material for the whole baked mesh.
            mrModel.sharedMaterials = new[] { mat };
            mrModel.enabled = true;

            // Constant-intensity point light; no increaseIntensityWithLevel script.
            var lightGo = new GameObject("EitrFoodGlow");
            // Sits 0.28 m above the dish base with a 1.25 m range and low intensity; shadows are
            // off.
            lightGo.transform.SetParent(prefab.transform, false);
            lightGo.transform.localPosition = new Vector3(0, 0.28f, 0);

            var ptLight = lightGo.AddComponent<Light>();
            ptLight.type = LightType.Point;
            ptLight.color = glowColor;
            ptLight.range = 1.25f;
            ptLight.intensity = 0.35f;
            ptLight.shadows = LightShadows.None;

            // Inactive "attach" holding only the dish mesh, so vanilla attach APIs never grab random clone meshes.
            Transform attachTransform = attachRoot;
            // Donors without an attach child get an empty one, so the slot logic below always has
            // a parent.
            if (attachTransform == null)
            {
                var attachGo = new GameObject("attach");
                attachGo.transform.SetParent(prefab.transform, false);
                attachTransform = attachGo.transform;
            }
            // Reset to identity so the slot scale correction below is measured against a neutral
            // parent.
            attachTransform.localPosition = Vector3.zero;
            attachTransform.localRotation = Quaternion.identity;
            attachTransform.localScale = Vector3.one;
            attachTransform.gameObject.SetActive(false);

            // The first mesh filter with a renderer becomes the dish slot; every later one is
            // blanked.
            MeshFilter[] childFilters = attachTransform.GetComponentsInChildren<MeshFilter>(true);
            bool fixedAttachSlot = false;
            for (int i = 0; i < childFilters.Length; i++)
            {
                MeshFilter slot = childFilters[i];
                if (slot == null) continue;
                MeshRenderer slotRenderer = slot.GetComponent<MeshRenderer>();
                if (slotRenderer == null) continue;

                if (!fixedAttachSlot)
                {
                    // The slot's local scale is divided by the measured relative scale; a value
                    // under 0.00001 is treated as 1 to avoid dividing by zero.
                    float attachScale = NewDualAxesPlugin.GetRelativeScaleMagnitude(slot.transform, attachTransform);
                    if (attachScale < 0.00001f) attachScale = 1f;
                    slot.transform.localPosition = Vector3.zero;
                    slot.transform.localRotation = Quaternion.identity;
                    slot.transform.localScale = Vector3.one / attachScale;
                    slot.sharedMesh = bakedMesh;
                    slotRenderer.sharedMaterials = new[] { mat };
                    slotRenderer.enabled = true;
                    // Activates objects between the slot and attach so the slot renders once
                    // attach itself is shown.
                    NewDualAxesMod.MagicStavesModule.EnsureTransformChainActiveUpTo(slot.transform, attachTransform);
                    fixedAttachSlot = true;
                }
                else
                {
                    slotRenderer.enabled = false;
                    slot.sharedMesh = null;
                }
            }

            // When attach held no usable mesh, a new "model" child is created under it with the
            // same baked mesh.
            if (!fixedAttachSlot)
            {
                var attachMeshGo = new GameObject("model");
                attachMeshGo.transform.SetParent(attachTransform, false);
                attachMeshGo.transform.localPosition = Vector3.zero;
                attachMeshGo.transform.localRotation = Quaternion.identity;
                attachMeshGo.transform.localScale = Vector3.one;
                var attachMf = attachMeshGo.AddComponent<MeshFilter>();
                attachMf.sharedMesh = bakedMesh;
                var attachMr = attachMeshGo.AddComponent<MeshRenderer>();
                attachMr.sharedMaterials = new[] { mat };
            }

            // World-drop colliders are fitted first, then every box collider outside attach is
            // resized to the baked dish bounds.
            NewDualAxesPlugin.FitWorldDropColliders(prefab);
            FitAllBoxCollidersToDishBounds(prefab, bakedMesh.bounds, attachTransform);

            // Clear all DisableInPlacementGhost targets on our clones so the dish model stays visible wherever it lives.
            var noGhosts = prefab.GetComponentsInChildren<DisableInPlacementGhost>(true);
            // Empties the target lists rather than removing the components.
            for (int i = 0; i < noGhosts.Length; i++)
            {
                if (noGhosts[i] == null) continue;
                if (noGhosts[i].m_objects != null) noGhosts[i].m_objects.Clear();
                if (noGhosts[i].m_components != null) noGhosts[i].m_components.Clear();
            }
        }

        /// <summary>
        /// Resizes every box collider under root, except those inside skipSubtree, to the dish
        /// bounds with minimums of 0.24 × 0.12 × 0.24 m. Example: a 0.62 × 0.08 × 0.50 m dish
        /// yields a 0.62 × 0.12 × 0.50 m box. If no collider qualifies, a new one is added on root.
        /// </summary>
        private static void FitAllBoxCollidersToDishBounds(GameObject root, Bounds dishBounds, Transform skipSubtree)
        {
            if (root == null) return;
            var cols = root.GetComponentsInChildren<BoxCollider>(true);
            bool touched = false;
            for (int i = 0; i < cols.Length; i++)
            {
                BoxCollider c = cols[i];
                if (c == null) continue;
                if (skipSubtree != null && c.transform.IsChildOf(skipSubtree)) continue;

                touched = true;
                // Sizes are divided by this scale so the box keeps its world size on a scaled
                // child; values under 0.00001 count as 1.
                float relativeScale = NewDualAxesPlugin.GetRelativeScaleMagnitude(c.transform, root.transform);
                if (relativeScale < 0.00001f) relativeScale = 1f;

                // Child collider transforms are snapped to their parent's origin, while the root
                // transform is never moved.
                if (c.transform != root.transform)
                {
                    c.transform.localPosition = Vector3.zero;
                    c.transform.localRotation = Quaternion.identity;
                }

                // The bounds are in root space because the baked model child has an identity
                // transform, which is why only the scale division is needed.
                c.center = dishBounds.center / relativeScale;
                c.size = new Vector3(
                    Mathf.Max(0.24f, dishBounds.size.x) / relativeScale,
                    Mathf.Max(0.12f, dishBounds.size.y) / relativeScale,
                    Mathf.Max(0.24f, dishBounds.size.z) / relativeScale);
            }

            if (!touched)
            {
                var box = root.AddComponent<BoxCollider>();
                box.center = dishBounds.center;
                box.size = new Vector3(
                    Mathf.Max(0.24f, dishBounds.size.x),
                    Mathf.Max(0.12f, dishBounds.size.y),
                    Mathf.Max(0.24f, dishBounds.size.z));
            }
        }

        /// <summary>
        /// Turns the food item prefab itself into a buildable piece: a food-category serving-tray
        /// piece costing one of the same item, recovered when removed. Also called from
        /// EnsureServingTrayPiecesLinked, so every assignment is idempotent.
        /// </summary>
        private static void ConfigureNativeServingTraySupportOnFoodPrefab(GameObject foodPrefab, ItemDrop id, string nameToken, string descToken, Sprite icon)
        {
            if (foodPrefab == null || id == null) return;

            var piece = foodPrefab.GetComponent<Piece>();
            // Reuses a Piece inherited from the donor if present, so every field below is
            // overwritten rather than assumed.
            if (piece == null) piece = foodPrefab.AddComponent<Piece>();

            piece.m_name = nameToken;
            piece.m_description = descToken;
            piece.m_dlc = "";
            piece.m_category = Piece.PieceCategory.Food;
            // ServingTray usage together with the Food category lists the dish among serving-tray
            // placements.
            piece.m_usage = Piece.UsageTagFlags.ServingTray;
            piece.m_craftingStation = null;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = true;
            piece.m_notOnWood = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_inCeilingOnly = false;
            piece.m_notOnFloor = false;
            piece.m_allowedInDungeons = true;
            piece.m_onlyInTeleportArea = false;
            // Placement ignores clipping with other objects.
            piece.m_clipEverything = true;
            if (icon != null) piece.m_icon = icon;

            var req = new Piece.Requirement();
            req.m_resItem = id;
            req.m_amount = 1;
            req.m_amountPerLevel = 0;
            // Removing the placed dish gives the one item back.
            req.m_recover = true;
            piece.m_resources = new[] { req };

            var wnt = foodPrefab.GetComponent<WearNTear>();
            // Health and support flags are set only on a freshly added WearNTear; an inherited one
            // keeps its own values.
            if (wnt == null)
            {
                wnt = foodPrefab.AddComponent<WearNTear>();
                wnt.m_health = 10f;
                wnt.m_noRoofWear = false;
                wnt.m_noSupportWear = false;
                wnt.m_supports = false;
            }
            // Disabled whether added here or inherited.
            wnt.enabled = false;

            // Cleared here as well as in RegisterCustomFood because this method also runs on
            // prefabs found later in ObjectDB.
            id.m_pieceEnableObj = null;
            id.m_pieceDisabledObj = null;
        }

        /// <summary>
        /// Builds the four separate feast-piece clones from the static dish assets, so it depends
        /// on EnsureFoodAssetsLoaded having run; RegisterAllEitrFoods calls it with the same
        /// clamped scale it used for the items.
        /// </summary>
        public static void RegisterServingTrayPieces(float scaleMult)
        {
            try
            {
                // Skips only when the flag is set and the Stuffed Neck piece is still known to
                // PrefabManager.
                if (s_trayPiecesRegistered && PrefabManager.Instance.GetPrefab(StuffedNeckPiecePrefab) != null)
                    return;

                // With no feast donor the flag stays false, so a later call can try again.
                string donor = FindLegacyFeastDonorPieceName();
                if (string.IsNullOrEmpty(donor)) return;

                RegisterLegacySavedWorldPiece(StuffedNeckPiecePrefab, donor, StuffedNeckPrefab,
                    "$item_food_stuffedneck", "$item_food_stuffedneck_desc",
                    s_stuffedNeckIcon, s_stuffedNeckMesh, s_stuffedNeckMat, 0.62f * scaleMult, new Color(1.0f, 0.88f, 0.35f, 1.0f));

                RegisterLegacySavedWorldPiece(NecroSoupPiecePrefab, donor, NecroSoupPrefab,
                    "$item_food_necrosoup", "$item_food_necrosoup_desc",
                    s_necroSoupIcon, s_necroSoupMesh, s_necroSoupMat, 0.56f * scaleMult, new Color(0.32f, 0.96f, 0.68f, 1.0f));

                RegisterLegacySavedWorldPiece(SadAuferPiecePrefab, donor, SadAuferPrefab,
                    "$item_food_sadaufer", "$item_food_sadaufer_desc",
                    s_sadAuferIcon, s_sadAuferMesh, s_sadAuferMat, 0.55f * scaleMult, new Color(0.42f, 0.82f, 1.0f, 1.0f));

                RegisterLegacySavedWorldPiece(PlainsTartPiecePrefab, donor, PlainsTartPrefab,
                    "$item_food_plainstart", "$item_food_plainstart_desc",
                    s_plainsTartIcon, s_plainsTartMesh, s_plainsTartMat, 0.55f * scaleMult, new Color(0.95f, 0.42f, 0.78f, 1.0f));

                s_trayPiecesRegistered = true;
            }
            catch (Exception ex)
            {
                if (NewDualAxesPlugin.ModLogger != null)
                    NewDualAxesPlugin.ModLogger.LogError("[EitrFoods] RegisterServingTrayPieces error: " + ex);
            }
        }

        /// <summary>
        /// First existing vanilla feast piece in list order; its visuals are replaced entirely.
        /// </summary>
        private static string FindLegacyFeastDonorPieceName()
        {
            string[] candidates = new[] { "piece_feastmeadows", "piece_feastblackforest", "piece_feastswamps", "piece_feastmountains", "piece_feastplains" };
            foreach (var c in candidates)
            {
                if (PrefabManager.Instance.GetPrefab(c) != null) return c;
            }
            return null;
        }

        /// <summary>
        /// Clones a feast piece and turns it into a static dish: item drops and rigidbodies
        /// removed, ghost-hide lists emptied, every donor mesh blanked, the baked dish and a glow
        /// light added, and Feast and Piece bound to the food item. If the food prefab is not found
        /// yet, those links are left for EnsureServingTrayPiecesLinked.
        /// </summary>
        private static void RegisterLegacySavedWorldPiece(string piecePrefabName, string donorPieceName, string foodItemPrefabName,
            string nameToken, string descToken, Sprite icon, Mesh mesh, Material mat, float targetWidthMeters, Color glowColor)
        {
            GameObject piece = PrefabManager.Instance.CreateClonedPrefab(piecePrefabName, donorPieceName);
            if (piece == null) return;

            piece.transform.localScale = Vector3.one;
            if (!piece.activeSelf) piece.SetActive(true);

            var drops = piece.GetComponentsInChildren<ItemDrop>(true);
            for (int i = 0; i < drops.Length; i++)
            {
                // DestroyImmediate removes the components right away, so later searches in this
                // method no longer see them.
                if (drops[i] != null) UnityEngine.Object.DestroyImmediate(drops[i]);
            }

            var rbs = piece.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] != null) UnityEngine.Object.DestroyImmediate(rbs[i]);
            }

            // Same for piece clones: remove ghost-hide targets so the dish model stays visible.
            var noGhosts = piece.GetComponentsInChildren<DisableInPlacementGhost>(true);
            for (int i = 0; i < noGhosts.Length; i++)
            {
                if (noGhosts[i] == null) continue;
                if (noGhosts[i].m_objects != null) noGhosts[i].m_objects.Clear();
                if (noGhosts[i].m_components != null) noGhosts[i].m_components.Clear();
            }

            // Same width, centring and base-at-zero math as ApplyCustomFoodVisuals, but the result
            // is named as a tray mesh and no attach slot is built.
            Bounds b = mesh.bounds;
            float maxHorizontal = Mathf.Max(0.05f, Mathf.Max(b.size.x, b.size.z));
            float scale = targetWidthMeters / maxHorizontal;

            Vector3 offset = new Vector3(
                -b.center.x * scale,
                -b.min.y * scale,
                -b.center.z * scale);

            Mesh bakedMesh = NewDualAxesPlugin.BakeTransformedMesh(mesh, offset, Quaternion.identity, scale);
            bakedMesh.name = piecePrefabName + "_TrayMesh";

            var partParticles = piece.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var p in partParticles)
            {
                if (p != null)
                {
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    p.gameObject.SetActive(false);
                }
            }
            var partLights = piece.GetComponentsInChildren<Light>(true);
            foreach (var l in partLights) { if (l != null) l.enabled = false; }

            // Unlike the item path, every renderer and filter is blanked, because a piece has no
            // attach subtree to spare.
            var mrs = piece.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var mr in mrs) { if (mr != null) mr.enabled = false; }

            var mfs = piece.GetComponentsInChildren<MeshFilter>(true);
            foreach (var mf in mfs) { if (mf != null) mf.sharedMesh = null; }

            GameObject modelGo = new GameObject("model");
            modelGo.transform.SetParent(piece.transform, false);
            modelGo.transform.localPosition = Vector3.zero;
            modelGo.transform.localRotation = Quaternion.identity;
            modelGo.transform.localScale = Vector3.one;

            MeshFilter mfModel = modelGo.AddComponent<MeshFilter>();
            mfModel.sharedMesh = bakedMesh;

            MeshRenderer mrModel = modelGo.AddComponent<MeshRenderer>();
            mrModel.sharedMaterials = new[] { mat };
            mrModel.enabled = true;

            // No subtree is skipped here, so every box collider on the piece is fitted to the
            // dish.
            FitAllBoxCollidersToDishBounds(piece, bakedMesh.bounds, null);

            GameObject lightGo = new GameObject("EitrTrayGlow");
            lightGo.transform.SetParent(piece.transform, false);
            lightGo.transform.localPosition = new Vector3(0, 0.28f, 0);
            var ptLight = lightGo.AddComponent<Light>();
            ptLight.type = LightType.Point;
            ptLight.color = glowColor;
            ptLight.range = 1.25f;
            ptLight.intensity = 0.35f;
            ptLight.shadows = LightShadows.None;

            GameObject foodPrefab = PrefabManager.Instance.GetPrefab(foodItemPrefabName);
            // Null when the food is not yet in PrefabManager; the Feast and requirement links are
            // then skipped below.
            ItemDrop foodItem = foodPrefab != null ? foodPrefab.GetComponent<ItemDrop>() : null;

            var feast = piece.GetComponent<Feast>();
            if (feast == null) feast = piece.AddComponent<Feast>();

            // One bite per interaction; the donor's feast parts are cleared because their visuals
            // were blanked above.
            feast.m_eatStacks = 1;
            if (foodItem != null) feast.m_foodItem = foodItem;
            if (feast.m_feastParts != null) feast.m_feastParts.Clear();

            // A clone without a Piece keeps no placement data; only the Feast and the prefab
            // registration apply then.
            var placePiece = piece.GetComponent<Piece>();
            if (placePiece != null)
            {
                placePiece.m_name = nameToken;
                placePiece.m_description = descToken;
                placePiece.m_dlc = "";
                placePiece.m_category = Piece.PieceCategory.Food;
                placePiece.m_usage = Piece.UsageTagFlags.ServingTray;
                placePiece.m_craftingStation = null;
                placePiece.m_canBeRemoved = true;
                if (icon != null) placePiece.m_icon = icon;

                if (foodItem != null)
                {
                    var req = new Piece.Requirement();
                    req.m_resItem = foodItem;
                    req.m_amount = 1;
                    req.m_recover = true;
                    // The requirement is replaced only when the food item is known; otherwise the
                    // donor's requirements remain.
                    placePiece.m_resources = new[] { req };
                }
            }

            // Registers the finished clone with PrefabManager, which is what the guard in
            // RegisterServingTrayPieces looks up.
            PrefabManager.Instance.AddPrefab(piece);
        }

        /// <summary>
        /// Takes the Feaster's build table, removes the four separate piece prefabs from it and
        /// adds the four food prefabs instead, refreshing serving-tray data on each food and
        /// re-binding each piece's Feast and requirement to the live food ItemDrop.
        /// </summary>
        public static void EnsureServingTrayPiecesLinked(ObjectDB odb)
        {
            if (odb == null) return;

            string[] foodPrefabs = { StuffedNeckPrefab, NecroSoupPrefab, SadAuferPrefab, PlainsTartPrefab };
            string[] piecePrefabs = { StuffedNeckPiecePrefab, NecroSoupPiecePrefab, SadAuferPiecePrefab, PlainsTartPiecePrefab };

            PieceTable table = null;
            // ObjectDB is tried first, then PrefabManager; without a Feaster or its table, only
            // the prefab refresh below runs.
            GameObject feaster = odb.GetItemPrefab("Feaster");
            if (feaster == null && PrefabManager.Instance != null) feaster = PrefabManager.Instance.GetPrefab("Feaster");
            if (feaster != null)
            {
                var feasterDrop = feaster.GetComponent<ItemDrop>();
                if (feasterDrop != null && feasterDrop.m_itemData != null && feasterDrop.m_itemData.m_shared != null)
                    table = feasterDrop.m_itemData.m_shared.m_buildPieces;
            }

            if (table != null && table.m_pieces != null)
            {
                // Iterates backwards so RemoveAt does not shift entries that have not been checked
                // yet.
                for (int i = table.m_pieces.Count - 1; i >= 0; i--)
                {
                    GameObject existing = table.m_pieces[i];
                    if (existing == null) continue;
                    for (int p = 0; p < piecePrefabs.Length; p++)
                    {
                        if (existing.name == piecePrefabs[p])
                        {
                            table.m_pieces.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            // Index i pairs each food with the piece at the same position in piecePrefabs.
            for (int i = 0; i < foodPrefabs.Length; i++)
            {
                GameObject foodPrefab = odb.GetItemPrefab(foodPrefabs[i]);
                if (foodPrefab == null && PrefabManager.Instance != null) foodPrefab = PrefabManager.Instance.GetPrefab(foodPrefabs[i]);
                if (foodPrefab == null) continue;

                var foodItemDrop = foodPrefab.GetComponent<ItemDrop>();
                Sprite icon = null;
                if (foodItemDrop != null && foodItemDrop.m_itemData != null && foodItemDrop.m_itemData.m_shared != null)
                {
                    // The first icon, or null when the item has none;
                    // ConfigureNativeServingTraySupportOnFoodPrefab then keeps the existing piece
                    // icon.
                    icon = foodItemDrop.m_itemData.m_shared.m_icons != null && foodItemDrop.m_itemData.m_shared.m_icons.Length > 0
                        ? foodItemDrop.m_itemData.m_shared.m_icons[0] : null;
                    // Refresh native serving-tray support on the food prefab.
                    ConfigureNativeServingTraySupportOnFoodPrefab(foodPrefab, foodItemDrop, foodItemDrop.m_itemData.m_shared.m_name,
                        foodItemDrop.m_itemData.m_shared.m_description, icon);
                }

                // Contains prevents duplicates when this runs more than once.
                if (table != null && table.m_pieces != null && !table.m_pieces.Contains(foodPrefab))
                    table.m_pieces.Add(foodPrefab);

                GameObject piecePrefab = null;
                // The ZNetScene copy is preferred when a scene exists, then PrefabManager's.
                if (ZNetScene.instance != null) piecePrefab = ZNetScene.instance.GetPrefab(piecePrefabs[i]);
                if (piecePrefab == null && PrefabManager.Instance != null) piecePrefab = PrefabManager.Instance.GetPrefab(piecePrefabs[i]);
                if (piecePrefab != null && foodItemDrop != null)
                {
                    Feast feast = piecePrefab.GetComponent<Feast>();
                    // Feast is re-bound to the ItemDrop resolved from ObjectDB, replacing whatever
                    // RegisterLegacySavedWorldPiece found earlier.
                    if (feast != null) { feast.m_foodItem = foodItemDrop; feast.m_eatStacks = 1; }

                    Piece piece = piecePrefab.GetComponent<Piece>();
                    if (piece != null)
                    {
                        var req = new Piece.Requirement();
                        req.m_resItem = foodItemDrop;
                        req.m_amount = 1;
                        req.m_recover = true;
                        piece.m_resources = new[] { req };
                    }
                }
            }
        }

        /// <summary>
        /// Patches the vanilla prefabs known to PrefabManager; ObjectDB copies are handled in
        /// EnsureFoodsReadyInObjectDB.
        /// </summary>
        public static void ApplyVanillaEitrBoostsFromPrefabManager()
        {
            if (PrefabManager.Instance == null) return;
            PatchVanillaFoodPrefab(PrefabManager.Instance.GetPrefab(VanillaNeckTailGrilled), (NeckTailGrilledEitr != null ? NeckTailGrilledEitr.Value : 25f));
            PatchVanillaFoodPrefab(PrefabManager.Instance.GetPrefab(VanillaMushroomYellow), (MushroomYellowEitr != null ? MushroomYellowEitr.Value : 25f));
        }

        /// <summary>
        /// Reapplies the vanilla boosts on the ObjectDB prefabs, then relinks the serving-tray
        /// setup; the log line is written only once, and only when at least one prefab was patched.
        /// </summary>
        public static void EnsureFoodsReadyInObjectDB(ObjectDB odb)
        {
            if (odb == null || odb.m_items == null) return;

            float neckEitr = NeckTailGrilledEitr != null ? NeckTailGrilledEitr.Value : 25f;
            float shroomEitr = MushroomYellowEitr != null ? MushroomYellowEitr.Value : 25f;

            // Each value falls back to 25 when BindConfigs has not run.
            bool patchedNeck = PatchVanillaFoodPrefab(odb.GetItemPrefab(VanillaNeckTailGrilled), neckEitr);
            bool patchedShroom = PatchVanillaFoodPrefab(odb.GetItemPrefab(VanillaMushroomYellow), shroomEitr);

            EnsureServingTrayPiecesLinked(odb);

            if ((patchedNeck || patchedShroom) && NewDualAxesPlugin.ModLogger != null && !s_loggedVanillaPatchOnce)
            {
                s_loggedVanillaPatchOnce = true;
                NewDualAxesPlugin.ModLogger.LogInfo(string.Format(
                    "[EitrFoods] Applied vanilla Eitr boosts in ObjectDB: NeckTailGrilled Eitr={0}, MushroomYellow Eitr={1}",
                    neckEitr, shroomEitr));
            }
        }

        /// <summary>
        /// Writes only m_foodEitr and returns true when it did; a missing prefab, ItemDrop or
        /// shared data returns false.
        /// </summary>
        private static bool PatchVanillaFoodPrefab(GameObject prefab, float eitrAmount)
        {
            if (prefab == null) return false;
            ItemDrop id = prefab.GetComponent<ItemDrop>();
            if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) return false;

            id.m_itemData.m_shared.m_foodEitr = eitrAmount;
            return true;
        }

        /// <summary>
        /// Matches inventory items by their shared name token, not by prefab name, and overwrites
        /// m_foodEitr with the configured value for the two vanilla foods; every other item is left
        /// untouched.
        /// </summary>
        public static void SyncInventoryVanillaFoodEitr(Inventory inv)
        {
            if (inv == null) return;
            var items = inv.GetAllItems();
            if (items == null) return;

            float neckEitr = NeckTailGrilledEitr != null ? NeckTailGrilledEitr.Value : 25f;
            float shroomEitr = MushroomYellowEitr != null ? MushroomYellowEitr.Value : 25f;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;
                string itemNameStr = item.m_shared.m_name;

                if (itemNameStr == "$item_necktailgrilled")
                {
                    item.m_shared.m_foodEitr = neckEitr;
                }
                else if (itemNameStr == "$item_mushroomyellow")
                {
                    item.m_shared.m_foodEitr = shroomEitr;
                }
            }
        }
    }
}
