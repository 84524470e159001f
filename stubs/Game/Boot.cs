// Stand-in for the game's content and its main scene: the vanilla prefabs the plug-in looks up by name,
// each in its plainest form (placeholder box meshes, plain stats), and VanillaGame.Boot, which builds the
// scene the way the game loads it: ground, ZNet, ZNetScene, ObjectDB, HUDs, camera and Game.
using System;
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static class VanillaGame
{
    private static GameObject s_root;
    private static Material s_itemMaterial, s_pieceMaterial;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    /// <summary>Bone names of the humanoid rig, in the order of every skinned mesh's bones array.</summary>
    public static readonly string[] RigBones =
    {
        "Hips", "Spine", "Chest", "Neck", "Head",
        "RightShoulder", "RightArm", "RightForeArm", "RightHand", "RightHandIndex1", "RightHandMiddle1", "RightHandRing1", "RightHandPinky1", "RightHandThumb1",
        "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "LeftHandIndex1", "LeftHandMiddle1", "LeftHandRing1", "LeftHandPinky1", "LeftHandThumb1",
        "RightUpLeg", "RightLeg", "LeftUpLeg", "LeftLeg"
    };

    /// <summary>Loads the main scene and returns once ObjectDB is awake (and the mods have registered).</summary>
    public static void Boot()
    {
        if (ZNetScene.instance != null) return;
        BuildPrefabs();
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<Heightmap>();
        BoxCollider groundBox = ground.AddComponent<BoxCollider>();
        groundBox.center = new Vector3(0f, -0.5f, 0f);
        groundBox.size = new Vector3(2000f, 1f, 2000f);
        new GameObject("_ZNet").AddComponent<ZNet>();
        Awaken<ZNetScene>("_ZNetScene", s => s.m_prefabs = new List<GameObject>(s_prefabs));
        Awaken<ObjectDB>("_ObjectDB", db =>
        {
            db.m_items = new List<GameObject>(s_items);
            db.m_recipes = new List<Recipe>(s_recipes);
        });
        var gui = new GameObject("_GameMain");
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<EnemyHud>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        Awaken<Game>("_Game", g => g.m_playerPrefab = ZNetScene.instance.GetPrefab("Player"));
    }

    /// <summary>Scene objects get their serialized fields before they wake.</summary>
    private static T Awaken<T>(string name, Action<T> setup) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup(c);
        go.SetActive(true);
        return c;
    }

    private static void BuildPrefabs()
    {
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        s_itemMaterial = new Material(Shader.Find("Custom/Creature")) { name = "item_mat" };
        s_pieceMaterial = new Material(Shader.Find("Custom/Piece")) { name = "piece_mat" };

        // Each of these stacks to 50, Coins included, which stack to 999 in the game.
        foreach (string m in new[] { "Amber", "Flint", "Wood", "FineWood", "ElderBark", "Root", "Guck", "Iron", "Bronze", "Silver", "BlackMetal", "Crystal",
            "Obsidian", "Chain", "WitheredBone", "LinenThread", "LoxPelt", "DeerHide", "Resin", "SurtlingCore", "AncientSeed", "TrophyGreydwarfShaman",
            "TrophyWolf", "GoblinTotem", "Mushroom", "Thistle", "Entrails", "Ooze", "DragonTear", "Needle", "Cloudberry", "BarleyFlour", "Coins" })
            Item(m, Type.Material, 50);
        for (int tier = 0; tier <= 4; tier++) Item("Upgrader" + tier + "Weapon", Type.Material, 10);
        Food("NeckTailGrilled", 25f, 8f, 0f);
        Food("MushroomYellow", 10f, 10f, 0f);
        Food("CookedWolfMeat", 45f, 15f, 0f);
        foreach (string f in new[] { "CarrotSoup", "TurnipStew", "Salad", "SeekerAspic" }) Food(f, 20f, 20f, 0f);

        Effect("vfx_HitSparks");
        Effect("vfx_FireballHit");
        Effect("vfx_lightning_hit");
        Effect("vfx_oozebomb_explosion");
        Effect("vfx_blood_hit");
        Effect("vfx_staff_shield");

        GameObject forge = Station("forge", "$piece_forge");
        GameObject workbench = Station("piece_workbench", "$piece_workbench");
        Station("piece_cauldron", "$piece_cauldron");

        Weapon("AxeIron", Skills.SkillType.Axes, 2, s => s.m_damages.m_slash = 60f);
        Weapon("AxeBlackMetal", Skills.SkillType.Axes, 4, s => s.m_damages.m_slash = 95f);
        Weapon("AxeEarly", Skills.SkillType.Axes, 0, s => s.m_damages.m_slash = 18f);
        GameObject axeBerzerkr = Weapon("AxeBerzerkr", Skills.SkillType.Axes, 4, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_slash = 110f, m_chop = 60f };
            s.m_itemType = Type.TwoHandedWeapon;
            s.m_animationState = ItemDrop.ItemData.AnimationState.DualAxes;
            s.m_attack.m_attackStamina = 20f;
            s.m_secondaryAttack = new Attack { m_attackStamina = 30f, m_attackAnimation = "dual_axes_secondary" };
        });
        AddDualAxeSkin(axeBerzerkr);

        var tierDonors = new (string name, int tier, Skills.SkillType skill, string metal)[]
        {
            ("Club", 0, Skills.SkillType.Clubs, "Wood"), ("SpearFlint", 0, Skills.SkillType.Spears, "Flint"), ("Bow", 0, Skills.SkillType.Bows, "Wood"),
            ("SwordBronze", 1, Skills.SkillType.Swords, "Bronze"), ("MaceBronze", 1, Skills.SkillType.Clubs, "Bronze"), ("AtgeirBronze", 1, Skills.SkillType.Polearms, "Bronze"), ("SpearBronze", 1, Skills.SkillType.Spears, "Bronze"),
            ("SwordIron", 2, Skills.SkillType.Swords, "Iron"), ("MaceIron", 2, Skills.SkillType.Clubs, "Iron"), ("Battleaxe", 2, Skills.SkillType.Axes, "Iron"), ("SledgeIron", 2, Skills.SkillType.Clubs, "Iron"),
            ("SwordSilver", 3, Skills.SkillType.Swords, "Silver"), ("MaceSilver", 3, Skills.SkillType.Clubs, "Silver"), ("BattleaxeCrystal", 3, Skills.SkillType.Axes, "Crystal"), ("SpearWolfFang", 3, Skills.SkillType.Spears, "Silver"), ("BowDraugrFang", 3, Skills.SkillType.Bows, "Silver"),
            ("SwordBlackmetal", 4, Skills.SkillType.Swords, "BlackMetal"), ("AtgeirBlackmetal", 4, Skills.SkillType.Polearms, "BlackMetal"), ("KnifeBlackMetal", 4, Skills.SkillType.Knives, "BlackMetal"), ("MaceNeedle", 4, Skills.SkillType.Clubs, "Needle")
        };
        foreach (var d in tierDonors)
        {
            GameObject w = GetOrWeapon(d.name, d.skill, d.tier);
            ItemDrop.ItemData.SharedData s = w.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_upgradeChance = 0.8f - 0.1f * d.tier;
            s.m_breakChance = 0.05f + 0.05f * d.tier;
            s.m_successUpgradeSteps = 1 + d.tier / 2;
            s.m_breakReturnIngreientsAmount = 0.5f;
            WeaponRecipe(w, forge, d.tier, d.metal);
        }
        WeaponRecipe(axeBerzerkr, forge, 4, "BlackMetal");

        GameObject fireball = Projectile("staff_fireball_projectile", "vfx_FireballHit");
        GameObject oozeBomb = Projectile("oozebomb_projectile", "vfx_oozebomb_explosion");
        Staff("StaffFireball", fireball, 35f, s => s.m_damages.m_fire = 50f);
        Staff("StaffIceShards", Projectile("staff_iceshard_projectile", "vfx_HitSparks"), 5f, s => s.m_damages.m_frost = 12f);
        Staff("StaffClusterbomb", Projectile("staff_clusterbomb_projectile", "vfx_FireballHit"), 40f, s => s.m_damages.m_fire = 40f);
        Staff("StaffSkeleton", Projectile("staff_skeleton_projectile", "vfx_HitSparks"), 60f, s => s.m_startEffect = Effects("vfx_blood_hit"));
        Staff("StaffShield", null, 50f, s => s.m_startEffect = Effects("vfx_staff_shield"));
        Staff("StaffRedTroll", null, 80f, s => s.m_triggerEffect = Effects("vfx_blood_hit"));
        Staff("StaffLightning", Projectile("staff_lightning_projectile", "vfx_lightning_hit"), 0f, s =>
        {
            s.m_damages.m_lightning = 12f;
            s.m_attack.m_reloadAnimation = "recharge";
        });
        Weapon("AtgeirHimminAfl", Skills.SkillType.Polearms, 4, s =>
        {
            s.m_damages = new HitData.DamageTypes { m_pierce = 80f, m_lightning = 40f };
            s.m_hitEffect = Effects("vfx_lightning_hit");
        });
        GameObject bomb = Item("BombOoze", Type.OneHandedWeapon, 20);
        ItemDrop.ItemData.SharedData bombShared = bomb.GetComponent<ItemDrop>().m_itemData.m_shared;
        bombShared.m_attack.m_attackType = Attack.AttackType.Projectile;
        bombShared.m_attack.m_attackProjectile = oozeBomb;

        Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, 10f, 0.4f, false, default);
        Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, 0.5f, false, default);
        Creature("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f, 0.5f, false,
            new HitData.DamageModifiers { m_poison = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Resistant, m_spirit = HitData.DamageModifier.Weak });
        Creature("Eikthyr", "$enemy_eikthyr", Character.Faction.Boss, 500f, 1.2f, true, default);
        PlayerPrefab();

        var feasts = new List<GameObject>();
        foreach (string f in new[] { "piece_feastmeadows", "piece_feastblackforest", "piece_feastswamps", "piece_feastmountains", "piece_feastplains" })
            feasts.Add(FeastPiece(f));
        GameObject table = Prefab("_FeasterPieceTable", 0);
        table.AddComponent<PieceTable>().m_pieces = feasts;
        GameObject feaster = Item("Feaster", Type.Tool, 1);
        feaster.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();

        Chest("TreasureChest_meadows");
        Chest("TreasureChest_meadows_buried");
    }

    private static GameObject Prefab(string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(s_root.transform, false);
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Mesh mesh, Material mat, bool active = true)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        if (mesh != null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        go.SetActive(active);
        return go;
    }

    /// <summary>A mesh of axis-aligned boxes, 24 vertices each.</summary>
    private static Mesh Boxes(string name, params (Vector3 center, Vector3 size)[] boxes)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (var (c, size) in boxes)
            foreach (Vector3 n in axes)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 0 || i == 3 ? -0.5f : 0.5f, sv = i < 2 ? -0.5f : 0.5f;
                    Vector3 p = n * 0.5f + u * su + v * sv;
                    verts.Add(c + Vector3.Scale(p, size));
                    normals.Add(n);
                    uvs.Add(new Vector2(su + 0.5f, sv + 0.5f));
                }
                tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        var mesh = new Mesh { name = name, vertices = verts.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject Item(string name, Type type, int stack)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("item"));
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Child(go, "model", Boxes(name + "_mesh", (Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f))), s_itemMaterial);
        s_items.Add(go);
        return go;
    }

    private static void Food(string name, float health, float stamina, float eitr)
    {
        GameObject go = Item(name, Type.Consumable, 10);
        ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_food = health;
        s.m_foodStamina = stamina;
        s.m_foodEitr = eitr;
        s.m_foodBurnTime = 1200f;
        s.m_foodRegen = 2f;
        Child(go, "attach", Boxes(name + "_attach", (Vector3.zero, new Vector3(0.2f, 0.1f, 0.2f))), s_itemMaterial, false);
    }

    private static Mesh WeaponMesh(string name, float length)
        => Boxes(name, (new Vector3(0f, length * 0.4f, 0f), new Vector3(0.04f, length * 0.8f, 0.04f)), (new Vector3(0f, length * 0.85f, 0.06f), new Vector3(0.03f, length * 0.2f, 0.15f)));

    /// <summary>A held weapon: world model, and inactive "attach" and "attach_back" groups.</summary>
    private static GameObject Weapon(string name, Skills.SkillType skill, int tier, Action<ItemDrop.ItemData.SharedData> setup)
    {
        GameObject go = Item(name, Type.OneHandedWeapon, 1);
        ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_skillType = skill;
        s.m_toolTier = tier;
        s.m_useDurability = true;
        s.m_maxDurability = 100f + 50f * tier;
        s.m_weight = 2f;
        s.m_attack.m_attackType = Attack.AttackType.Horizontal;
        s.m_attack.m_attackAnimation = "swing";
        setup?.Invoke(s);
        Mesh mesh = WeaponMesh(name + "_mesh", 0.9f);
        go.transform.Find("model").GetComponent<MeshFilter>().sharedMesh = mesh;
        GameObject attach = Child(go, "attach", null, null, false);
        Child(attach, "model", mesh, s_itemMaterial);
        GameObject back = Child(go, "attach_back", null, null, false);
        Child(back, "model", mesh, s_itemMaterial);
        return go;
    }

    private static GameObject GetOrWeapon(string name, Skills.SkillType skill, int tier)
    {
        GameObject existing = s_items.Find(i => i.name == name);
        return existing != null ? existing : Weapon(name, skill, tier, null);
    }

    private static void WeaponRecipe(GameObject weapon, GameObject station, int tier, string metal)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + weapon.name;
        r.m_item = weapon.GetComponent<ItemDrop>();
        r.m_craftingStation = station.GetComponent<CraftingStation>();
        r.m_repairStation = r.m_craftingStation;
        r.m_minStationLevel = 1 + tier / 2;
        r.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = ItemOf(metal), m_amount = 10 + 5 * tier, m_amountPerLevel = 5 },
            new Piece.Requirement { m_resItem = ItemOf("Upgrader" + tier + "Weapon"), m_amount = 1, m_amountPerLevel = 1, m_recover = false, m_upgraderResource = true }
        };
        s_recipes.Add(r);
    }

    private static ItemDrop ItemOf(string name) => s_items.Find(i => i.name == name).GetComponent<ItemDrop>();

    private static void Staff(string name, GameObject projectile, float eitr, Action<ItemDrop.ItemData.SharedData> setup)
    {
        Weapon(name, Skills.SkillType.ElementalMagic, 2, s =>
        {
            s.m_itemType = Type.TwoHandedWeapon;
            s.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
            s.m_attack.m_attackType = projectile != null ? Attack.AttackType.Projectile : Attack.AttackType.None;
            s.m_attack.m_attackProjectile = projectile;
            s.m_attack.m_attackEitr = eitr;
            s.m_attack.m_attackStamina = 0f;
            s.m_attack.m_projectileVel = 30f;
            s.m_attack.m_attackAnimation = "staff_fireball";
            setup(s);
        });
    }

    private static GameObject Effect(string name)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("effect"));
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        s_prefabs.Remove(go);
        return go;
    }

    private static EffectList Effects(string prefab)
        => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_root.transform.Find(prefab).gameObject } } };

    private static GameObject Projectile(string name, string hitEffect)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("effect"));
        go.AddComponent<ZNetView>();
        go.AddComponent<global::Projectile>().m_hitEffects = Effects(hitEffect);
        return go;
    }

    private static GameObject Station(string name, string token)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("piece"));
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = Piece.PieceCategory.Crafting;
        go.AddComponent<CraftingStation>().m_name = token;
        go.AddComponent<WearNTear>().m_health = 1000f;
        go.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 1.5f);
        Child(go, "model", Boxes(name + "_mesh", (new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1.5f))), s_pieceMaterial);
        return go;
    }

    private static GameObject FeastPiece(string name)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("piece"));
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_category = Piece.PieceCategory.Feasts;
        go.AddComponent<WearNTear>().m_health = 50f;
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.Substring("piece_".Length);
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.3f, 1f);
        GameObject model = Child(go, "model", Boxes(name + "_mesh", (new Vector3(0f, 0.1f, 0f), new Vector3(1f, 0.2f, 1f))), s_pieceMaterial);
        var parts = new List<GameObject>();
        for (int i = 0; i < 3; i++) parts.Add(Child(go, "part" + i, Boxes(name + "_part" + i, (new Vector3(0.3f * (i - 1), 0.3f, 0f), new Vector3(0.2f, 0.2f, 0.2f))), s_pieceMaterial));
        Feast feast = go.AddComponent<Feast>();
        feast.m_eatStacks = 5;
        feast.m_feastParts = parts;
        DisableInPlacementGhost ghost = go.AddComponent<DisableInPlacementGhost>();
        ghost.m_objects = new List<GameObject> { model };
        Child(go, "steam", null, null).AddComponent<ParticleSystem>();
        return go;
    }

    private static void Chest(string name)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("piece"));
        go.AddComponent<ZNetView>();
        Container c = go.AddComponent<Container>();
        c.m_name = "$piece_chestwood";
        c.m_width = 5;
        c.m_height = 2;
        c.m_defaultItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true };
        foreach (var (item, min, max) in new[] { ("Amber", 1, 2), ("Flint", 2, 5), ("Coins", 5, 20), ("Resin", 2, 4) })
            c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = s_items.Find(i => i.name == item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.8f, 0.6f);
        Child(go, "model", Boxes(name + "_mesh", (new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f))), s_pieceMaterial);
    }

    /// <summary>Builds the humanoid rig under parent (rest pose, facing +Z, right hand on +X) and returns its
    /// bones in RigBones order.</summary>
    private static Transform[] Rig(Transform parent)
    {
        var bones = new Dictionary<string, Transform>();
        Transform Bone(string name, string parentName, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parentName == null ? parent : bones[parentName], false);
            t.localPosition = local;
            bones[name] = t;
            return t;
        }
        Transform armature = new GameObject("Armature").transform;
        armature.SetParent(parent, false);
        bones["Armature"] = armature;
        Bone("Hips", "Armature", new Vector3(0f, 1f, 0f));
        Bone("Spine", "Hips", new Vector3(0f, 0.2f, 0f));
        Bone("Chest", "Spine", new Vector3(0f, 0.2f, 0f));
        Bone("Neck", "Chest", new Vector3(0f, 0.3f, 0f));
        Bone("Head", "Neck", new Vector3(0f, 0.1f, 0f));
        foreach (var (side, sign) in new[] { ("Right", 1f), ("Left", -1f) })
        {
            Bone(side + "Shoulder", "Chest", new Vector3(0.15f * sign, 0.25f, 0f));
            Bone(side + "Arm", side + "Shoulder", new Vector3(0.15f * sign, 0f, 0f));
            Bone(side + "ForeArm", side + "Arm", new Vector3(0.25f * sign, 0f, 0f));
            Bone(side + "Hand", side + "ForeArm", new Vector3(0.25f * sign, 0f, 0f));
            Bone(side + "HandIndex1", side + "Hand", new Vector3(0.08f * sign, 0f, 0.03f));
            Bone(side + "HandMiddle1", side + "Hand", new Vector3(0.09f * sign, 0f, 0f));
            Bone(side + "HandRing1", side + "Hand", new Vector3(0.085f * sign, 0f, -0.02f));
            Bone(side + "HandPinky1", side + "Hand", new Vector3(0.07f * sign, 0f, -0.04f));
            Bone(side + "HandThumb1", side + "Hand", new Vector3(0.03f * sign, 0f, 0.05f));
            Bone(side + "UpLeg", "Hips", new Vector3(0.1f * sign, -0.05f, 0f));
            Bone(side + "Leg", side + "UpLeg", new Vector3(0f, -0.45f, 0f));
        }
        return Array.ConvertAll(RigBones, n => bones[n]);
    }

    /// <summary>A skinned renderer over the rig whose vertex groups follow the given bones fully.</summary>
    private static SkinnedMeshRenderer Skin(GameObject owner, string name, Transform[] bones, params (int bone, Mesh mesh)[] parts)
    {
        var go = new GameObject(name);
        go.transform.SetParent(owner.transform, false);
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var weights = new List<BoneWeight>();
        foreach (var (bone, mesh) in parts)
        {
            int offset = verts.Count;
            Matrix4x4 toMesh = go.transform.worldToLocalMatrix * bones[bone].localToWorldMatrix;
            foreach (Vector3 v in mesh.vertices) { verts.Add(toMesh.MultiplyPoint3x4(v)); weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f }); }
            foreach (Vector3 n in mesh.normals) normals.Add(toMesh.MultiplyVector(n));
            uvs.AddRange(mesh.uv);
            foreach (int t in mesh.triangles) tris.Add(offset + t);
        }
        var skinned = new Mesh { name = name + "_mesh", vertices = verts.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        skinned.boneWeights = weights.ToArray();
        skinned.bindposes = Array.ConvertAll(bones, b => b.worldToLocalMatrix * go.transform.localToWorldMatrix);
        skinned.RecalculateBounds();
        SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = skinned;
        smr.bones = bones;
        smr.rootBone = bones[0];
        smr.sharedMaterial = s_itemMaterial;
        return smr;
    }

    /// <summary>The donor's two-hand model: an inactive "attach_skin" with a rig and one axe per hand bone.</summary>
    private static void AddDualAxeSkin(GameObject axe)
    {
        GameObject skin = Child(axe, "attach_skin", null, null, false);
        Transform[] bones = Rig(skin.transform);
        Mesh blade = Boxes("berzerkr_blade", (new Vector3(0f, 0.05f, 0f), new Vector3(0.04f, 0.5f, 0.04f)), (new Vector3(0f, 0.25f, 0.09f), new Vector3(0.02f, 0.14f, 0.16f)));
        Skin(skin, "axes_skinned", bones, (Array.IndexOf(RigBones, "RightHand"), blade), (Array.IndexOf(RigBones, "LeftHand"), blade));
        Mesh worldMesh = WeaponMesh("AxeBerzerkr_world", 0.7f);
        foreach (GameObject holder in new[] { axe, axe.transform.Find("attach").gameObject, axe.transform.Find("attach_back").gameObject })
            Child(holder, "axe_left", worldMesh, s_itemMaterial).transform.localPosition = new Vector3(0.2f, 0f, 0f);
    }

    private static void Creature(string name, string token, Character.Faction faction, float health, float radius, bool boss, HitData.DamageModifiers mods)
    {
        GameObject go = Prefab(name, LayerMask.NameToLayer("character"));
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>().mass = 20f * radius * 2f;
        CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
        cap.center = new Vector3(0f, 1f, 0f);
        cap.height = 2f;
        cap.radius = radius;
        Character c = go.AddComponent<Character>();
        c.m_name = token;
        c.m_faction = faction;
        c.m_health = health;
        c.m_boss = boss;
        c.m_damageModifiers = mods;
        c.m_speed = 3f;
        c.m_hitEffects = Effects("vfx_blood_hit");
        c.m_eye = Child(go, "EyePos", null, null).transform;
        c.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<MonsterAI>().SetHuntPlayer(!boss && faction != Character.Faction.AnimalsVeg);
        Child(go, "Visual", Boxes(name + "_body", (new Vector3(0f, 1f, 0f), new Vector3(radius * 2f, 2f, radius * 2f))), s_itemMaterial);
    }

    private static void PlayerPrefab()
    {
        GameObject go = Prefab("Player", LayerMask.NameToLayer("character"));
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>().mass = 50f;
        CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
        cap.center = new Vector3(0f, 0.9f, 0f);
        cap.height = 1.8f;
        cap.radius = 0.4f;
        GameObject visual = Child(go, "Visual", null, null);
        Transform[] bones = Rig(visual.transform);
        SkinnedMeshRenderer body = Skin(visual, "body", bones, (0, Boxes("player_body", (Vector3.zero, new Vector3(0.4f, 0.8f, 0.25f)))));
        visual.AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = body;
        vis.m_rightHand = bones[Array.IndexOf(RigBones, "RightHand")];
        vis.m_leftHand = bones[Array.IndexOf(RigBones, "LeftHand")];
        vis.m_backTool = bones[Array.IndexOf(RigBones, "Chest")];
        go.AddComponent<Skills>();
        go.AddComponent<PlayerController>();
        Player p = go.AddComponent<Player>();
        p.m_name = "Player";
        p.m_faction = Character.Faction.Players;
        p.m_health = 100f;
        p.m_speed = 4f;
        p.m_eye = Child(go, "EyePos", null, null).transform;
        p.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
    }
}
