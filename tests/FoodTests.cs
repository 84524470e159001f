/*
 * Checks how the mod's four foods appear as build pieces. Each is placed from the Feaster's
 * serving tray as a Food piece that costs the item itself, while the "Piece_" legacy prefabs
 * remain as single-stack feasts but stay out of the table. The checks repeat after extra
 * CopyOtherDB passes to show that re-registration adds no duplicates. They also cover the case
 * where no feast prefab is available to build legacy pieces from, and confirm that the configured
 * eitr on vanilla foods reaches both prefabs and loaded inventory items.
 */
using System.Linq;
using NewDualAxesMod;
using UnityEngine;
using Xunit;

[Collection("World")]
public class FoodTests
{
    private static readonly string[] Foods = { "FoodStuffedNeck", "FoodNecroSoup", "FoodSadAufer", "FoodPlainsTart" };
    private static PieceTable FeasterTable => ObjectDB.instance.GetItemPrefab("Feaster").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    /// <summary>The serving tray holds each food once as a Food piece costing itself; the legacy pieces are
    /// feasts of their food, kept out of the table.</summary>
    private static void AssertTrayAndLegacyPieces()
    {
        foreach (string food in Foods)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(food);
            // Single rather than Contains, so a repeated registration that adds the food twice
            // fails.
            Assert.Single(FeasterTable.m_pieces, p => p == prefab);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal((Piece.PieceCategory.Food, Piece.UsageTagFlags.ServingTray), (piece.m_category, piece.m_usage));
            Piece.Requirement cost = Assert.Single(piece.m_resources);
            // Costs one of itself and is recovered on removal, so taking the placed food back
            // returns the item.
            Assert.Equal((prefab.GetComponent<ItemDrop>(), 1, true), (cost.m_resItem, cost.m_amount, cost.m_recover));

            GameObject legacy = ZNetScene.instance.GetPrefab("Piece_" + food);
            Assert.Equal((prefab.GetComponent<ItemDrop>(), 1), (legacy.GetComponent<Feast>().m_foodItem, legacy.GetComponent<Feast>().m_eatStacks));
            Assert.Equal(prefab.GetComponent<ItemDrop>(), Assert.Single(legacy.GetComponent<Piece>().m_resources).m_resItem);
            // No ItemDrop anywhere in the hierarchy, counting inactive children.
            Assert.Empty(legacy.GetComponentsInChildren<ItemDrop>(true));
            Assert.Empty(legacy.GetComponent<Feast>().m_feastParts);
        }
        Assert.DoesNotContain(FeasterTable.m_pieces, p => p.name.StartsWith("Piece_Food"));
    }

    [Fact]
    public void FoodsArePlacedFromTheServingTrayAndLegacyPiecesStayForSavedWorlds()
    {
        World.Reset();
        AssertTrayAndLegacyPieces();
        Assert.Contains(FeasterTable.m_pieces, p => p.name == "piece_feastmeadows");
        // Two extra passes on top of the one done by Reset; the tray must still hold each food
        // exactly once.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        AssertTrayAndLegacyPieces();
    }

    [Fact]
    public void WithoutAFeastDonorNoLegacyPieceIsBuiltAndTheFoodsStillRegister()
    {
        World.Reset();
        // Saved before removal so the finally block can put back the same keys and prefabs.
        var donors = ZNetScene.instance.m_namedPrefabs.Where(kv => kv.Value.name.StartsWith("piece_feast")).ToList();
        foreach (string food in Foods) Object.DestroyImmediate(ZNetScene.instance.GetPrefab("Piece_" + food));
        foreach (var kv in donors) ZNetScene.instance.m_namedPrefabs.Remove(kv.Key);
        try
        {
            // With no piece_feast prefab registered no legacy piece is made, yet the next
            // CopyOtherDB still puts every food on the tray.
            EitrFoodsModule.RegisterServingTrayPieces(1f);
            Assert.All(Foods, f => Assert.True(ZNetScene.instance.GetPrefab("Piece_" + f) == null));
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.All(Foods, f => Assert.Contains(ObjectDB.instance.GetItemPrefab(f), FeasterTable.m_pieces));
        }
        finally
        {
            // Restores the donors and rebuilds the legacy pieces so later tests in the shared
            // world see the normal setup.
            foreach (var kv in donors) ZNetScene.instance.m_namedPrefabs[kv.Key] = kv.Value;
            EitrFoodsModule.RegisterServingTrayPieces(1f);
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        }
        AssertTrayAndLegacyPieces();
    }

    [Fact]
    public void VanillaFoodsGainTheConfiguredEitrOnPrefabsAndLoadedItems()
    {
        World.Reset();
        ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal((25f, 25f), (Shared("NeckTailGrilled").m_foodEitr, Shared("MushroomYellow").m_foodEitr));
        float neck = EitrFoodsModule.NeckTailGrilledEitr.Value;
        try
        {
            World.Give("NeckTailGrilled");
            var pkg = new ZPackage();
            World.Player.GetInventory().Save(pkg);
            EitrFoodsModule.NeckTailGrilledEitr.Value = 40f;
            // The item is reloaded from bytes saved before the setting changed, and it still
            // reports the new value of 40.
            World.Player.GetInventory().Load(new ZPackage(pkg.GetArray()));
            Assert.Equal(40f, World.Player.GetInventory().GetAllItems().Single().m_shared.m_foodEitr);
            // Zeroing the prefab and running CopyOtherDB shows the value is reapplied from the
            // setting, while MushroomYellow keeps its 25.
            Shared("NeckTailGrilled").m_foodEitr = 0f;
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.Equal((40f, 25f), (Shared("NeckTailGrilled").m_foodEitr, Shared("MushroomYellow").m_foodEitr));
        }
        finally
        {
            EitrFoodsModule.NeckTailGrilledEitr.Value = neck;
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        }
    }
}
