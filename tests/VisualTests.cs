/*
 * Inspects item prefabs and equipped instances of the dual axes, staves and dishes. It checks mesh
 * names and sizes, colliders, layers and lights, the skinned meshes' bone weights, and a value
 * derived from a gloss texture. Part finds a child transform by path, and Length takes the longest
 * side of a mesh's bounds. Several tests then equip an item through World and compare the live
 * instance with VisEquipment's body bones, hand and back holster.
 */
using System.Linq;
using NewDualAxesMod;
using UnityEngine;
using Xunit;

[Collection("World")]
public class VisualTests
{
    private static Transform Part(string prefab, string path) => ObjectDB.instance.GetItemPrefab(prefab).transform.Find(path);
    /// <summary>
    /// Measures in mesh-local space, so the result is the longest axis regardless of how the mesh
    /// is oriented.
    /// </summary>
    private static float Length(MeshFilter mf) => Mathf.Max(mf.sharedMesh.bounds.size.x, Mathf.Max(mf.sharedMesh.bounds.size.y, mf.sharedMesh.bounds.size.z));

    [Fact]
    public void DualAxesCarryTheCustomMeshesOnTheGroundInHandOnTheBackAndOnBothHandBones()
    {
        World.Reset();
        // Bone weights store indices into the rig's bone order, so the hand bones are located by
        // position in VanillaGame.RigBones.
        int right = System.Array.IndexOf(VanillaGame.RigBones, "RightHand"), left = System.Array.IndexOf(VanillaGame.RigBones, "LeftHand");
        foreach (var (prefab, length, set) in new[] { ("AxeDualSwamp", 0.76f, "SwampAxe"), ("AxeDualPlains", 0.87f, "PlainsAxe") })
        {
            GameObject root = ObjectDB.instance.GetItemPrefab(prefab);
            MeshFilter world = root.transform.Find("model").GetComponent<MeshFilter>();
            Assert.Equal(set + "_Right_Baked", world.sharedMesh.name);
            Assert.Equal(set + "_Left_Baked", root.transform.Find("axe_left").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(length, Length(world), 3);
            // Builds the collider's box in the root's local space from its centre and size.
            Bounds box = new Bounds(root.GetComponent<BoxCollider>().center, root.GetComponent<BoxCollider>().size);
            // The mesh's max corner, carried through the model's transform and pulled in by 1 mm
            // so a corner lying on a face still counts, must fall inside the collider box.
            Assert.True(box.Contains(world.transform.TransformPoint(world.sharedMesh.bounds.max) - new Vector3(1e-3f, 1e-3f, 1e-3f)));
            Assert.True(box.size.x >= 0.16f && box.size.z >= 0.16f);
            foreach (string group in new[] { "attach", "attach_back" })
                Assert.Equal(new[] { set + "_Right_Baked", set + "_Left_Baked" }, Part(prefab, group).GetComponentsInChildren<MeshFilter>(true).Select(m => m.sharedMesh.name));
            // Only the swamp axe carries a strongly green SwampGuckGlow light under attach; the
            // plains axe must have none.
            Assert.Equal(prefab == "AxeDualSwamp", Part(prefab, "attach").GetComponentsInChildren<Light>(true).Any(l => l.name == "SwampGuckGlow" && l.color.g > 0.9f));

            SkinnedMeshRenderer skin = Part(prefab, "attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true);
            // One skinned mesh with two submeshes, one for each axe, each drawn with its own
            // material.
            Assert.Equal((prefab + "_DualSkinnedMesh", 2), (skin.sharedMesh.name, skin.sharedMesh.subMeshCount));
            Assert.Equal(new[] { "Mat_" + set + "_Right", "Mat_" + set + "_Left" }, skin.sharedMaterials.Select(m => m.name));
            BoneWeight[] weights = skin.sharedMesh.boneWeights;
            // Every vertex used by submesh 0 is fully weighted to the right hand, and every vertex
            // of submesh 1 to the left hand, so each axe follows its own hand.
            Assert.All(skin.sharedMesh.GetTriangles(0), v => Assert.Equal((right, 1f), (weights[v].boneIndex0, weights[v].weight0)));
            Assert.All(skin.sharedMesh.GetTriangles(1), v => Assert.Equal((left, 1f), (weights[v].boneIndex0, weights[v].weight0)));
        }
        Material mat = Part("AxeDualSwamp", "attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0];
        // The red channel 128/255 ≈ 0.502 is the roughness input.
        Color rough = new Color(128f / 255f, 0f, 0f), gloss = ((Texture2D)mat.GetTexture("_MetallicGlossMap")).GetPixel(0, 0);
        // Gloss red is 0.55 * clamp01((0.62 - 0.502) / 0.25) ≈ 0.55 * 0.472 ≈ 0.26.
        Assert.Equal(0.55f * Mathf.Clamp01((0.62f - rough.r) / 0.25f), gloss.r, 2);
        // Gloss alpha is 1 - 0.502 ≈ 0.498.
        Assert.Equal(1f - rough.r, gloss.a, 2);
    }

    [Fact]
    public void EquippingADualAxeRebuildsItsMeshOnTheWearersBonesOnceAndTheSwampGlowFollowsTheHand()
    {
        World.Reset();
        VisEquipment vis = World.Player.GetComponent<VisEquipment>();
        foreach (string prefab in new[] { "AxeDualPlains", "AxeDualSwamp" })
        {
            World.Equip(prefab);
            SkinnedMeshRenderer skin = vis.GetRightItemInstance().GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal(prefab + "_LiveDualSkinnedMesh", skin.sharedMesh.name);
            // The live mesh uses the body model's own bones, so it deforms with the wearer.
            Assert.Equal(vis.m_bodyModel.bones, skin.bones);
            Mesh live = skin.sharedMesh;
            // Calibrating again must keep the same Mesh object, so the live mesh is built only
            // once per equip.
            vis.GetRightItemInstance().GetComponent<DualAxeSkinScaler>().CalibrateForVisEquipment(vis);
            Assert.Same(live, skin.sharedMesh);
        }
        Transform glow = vis.GetRightItemInstance().transform.Find("SwampGuckHandGlow");
        // After the player moves and one frame passes, the glow still sits at the right hand to
        // within 1e-4 m.
        World.Player.transform.position = new Vector3(3f, 0f, 7f);
        World.Frames(0.02f);
        Assert.Equal(0f, Vector3.Distance(vis.m_rightHand.position, glow.position), 4);
        Assert.NotNull(glow.GetComponent<Light>());
    }

    [Fact]
    public void StavesAreFittedToTheirLengthAndTheBodyLayerInHandAndOnTheBack()
    {
        World.Reset();
        VisEquipment vis = World.Player.GetComponent<VisEquipment>();
        foreach (string group in new[] { "model", "attach/model", "attach_back/model" })
            Assert.Equal(2.13f + 0.5f, Length(Part("StaffMeadows", group).GetComponent<MeshFilter>()), 3);

        World.Equip("StaffMeadows");
        GameObject hand = vis.GetRightItemInstance();
        Assert.Equal((Vector3.one, vis.m_bodyModel.gameObject.layer), (hand.transform.localScale, hand.GetComponentInChildren<MeshFilter>().gameObject.layer));
        // The prefab's attach sits on a different layer from the body, so equipping moves the
        // staff mesh onto the body layer.
        Assert.NotEqual(Part("StaffMeadows", "attach").gameObject.layer, vis.m_bodyModel.gameObject.layer);

        // Halving the back tool's scale checks the compensation: the back instance must scale to
        // 2, giving 0.5 * 2 = 1 overall. The finally block restores the scale.
        vis.m_backTool.localScale = Vector3.one * 0.5f;
        try
        {
            // Hiding the hand items puts the staff on the back, where the calibrator marks it as
            // holstered.
            World.Player.HideHandItems();
            GameObject back = vis.GetRightBackItemInstance();
            Assert.True(back.GetComponent<StaffVisualCalibrator>().IsBackHolster);
            Assert.Equal(2f, back.transform.localScale.x, 3);
            Assert.Equal(vis.m_bodyModel.gameObject.layer, back.GetComponentInChildren<MeshFilter>().gameObject.layer);
        }
        finally { vis.m_backTool.localScale = Vector3.one; }

        World.Equip("StaffMountain");
        MountainRailgunChargeVisual charge = vis.GetRightItemInstance().GetComponent<MountainRailgunChargeVisual>();
        Assert.Equal("CustomStaffCrownGlow", charge.CrownAnchor.name);
        Assert.Same(charge.CrownAnchor.GetComponent<Light>(), charge.CrownLight);
        // The swamp staff prefab carries no chain simulator, even among inactive children.
        Assert.Empty(ObjectDB.instance.GetItemPrefab("StaffSwamp").GetComponentsInChildren<SwampCenserChainSimulator>(true));
    }

    [Fact]
    public void DishesAreScaledToTheirWidthSitOnTheGroundGlowAndHaveFittedColliders()
    {
        World.Reset();
        foreach (var (prefab, width) in new[] { ("FoodStuffedNeck", 0.62f), ("FoodNecroSoup", 0.56f), ("FoodSadAufer", 0.55f), ("FoodPlainsTart", 0.55f) })
        {
            GameObject root = ObjectDB.instance.GetItemPrefab(prefab);
            Bounds dish = root.transform.Find("EitrDishVisual").GetComponent<MeshFilter>().sharedMesh.bounds;
            // The dish's width is the larger horizontal side, and its bottom must rest at y = 0 so
            // it sits on the ground; both are compared to within 1e-3.
            Assert.Equal((width, 0f), (Mathf.Max(dish.size.x, dish.size.z), dish.min.y), new Close());
            Assert.NotNull(root.transform.Find("EitrFoodGlow").GetComponent<Light>());
            BoxCollider box = root.GetComponent<BoxCollider>();
            // The collider is centred on the dish and has minimum sides of 0.24, 0.12 and 0.24.
            // For example, a dish 0.55 wide and 0.08 tall gets a box 0.55 wide and 0.12 tall.
            Assert.Equal((dish.center, new Vector3(Mathf.Max(0.24f, dish.size.x), Mathf.Max(0.12f, dish.size.y), Mathf.Max(0.24f, dish.size.z))), (box.center, box.size));
        }
    }

    private sealed class Close : System.Collections.Generic.IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-3f && Mathf.Abs(a.Item2 - b.Item2) < 1e-3f;
        /// <summary>
        /// A constant hash sends every comparison to Equals, because tolerant equality cannot be
        /// matched by distinct hashes.
        /// </summary>
        public int GetHashCode((float, float) obj) => 0;
    }
}
