using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Calsato.Storehouse.Tests;

// The stores' contents as the game shows them: items put in through the inventory screen or the console's
// storehouse_fill, frames run by the engine (Plugin.LateUpdate -> StoreContents.DrawAll), and what the mod drew
// that frame read back from the Graphics stand-in. Merged meshes are drawn at the store's matrix, so a copy's place
// is its mesh bounds through the draw's matrix, in the store's own space.
public class ContentsTests
{
    private static IEnumerable<Graphics.Draw> Drawn => Graphics.Drawn.Where(d => d.by != "renderer");

    private static GameObject Built(string slug, float x = 0f, float z = 3f)
    {
        var (go, why) = Game.Build("piece_storehouse_" + slug, x, z);
        Assert.Null(why);
        Game.Look(go);
        return go;
    }

    // storehouse_fill on the looked-at store (a cheat: devcommands first).
    internal static void Fill(string args)
    {
        if (!Terminal.m_cheat) Terminal.Run("devcommands");
        Terminal.Run("storehouse_fill " + args);
        Engine.Frames(2);
    }

    // Where one draw lies, in the store's space.
    internal static Bounds Local(GameObject store, Graphics.Draw d) => Geometry.Xform(store.transform.worldToLocalMatrix * d.matrices[0], d.mesh.bounds);

    // Where the copies of one item (its material) were drawn, in the store's space; null when not drawn.
    private static Bounds? Place(GameObject store, string material) =>
        Drawn.FirstOrDefault(d => d.material.name == material) is { } d ? Local(store, d) : null;

    // The copies of an item drawn in one stack, counted from the merged mesh's triangles.
    private static int Copies(string item) =>
        (int)(Drawn.Where(d => d.material.name == item).Sum(d => d.mesh.GetIndexCount(0) / 3) / ItemVisual.Get(ObjectDB.instance.GetItemPrefab(item)).Triangles);

    private static void Inside(GameObject store, Bounds b)
    {
        var box = store.transform.Find("storehouse_collider").GetComponent<BoxCollider>();
        var room = new Bounds(box.center, box.size + Vector3.one * 0.02f);
        Assert.True(room.Contains(b.min) && room.Contains(b.max), $"{b} outside the store's box {room}");
    }

    [Fact]
    public void OreBinDrawsCopiesOfBothKindsInsideItsBoxAndRedrawsWhenOneIsTakenOut()
    {
        Boot.Start();
        var bin = Built("orebin");
        Assert.True(bin.GetComponent<Container>().Interact(Game.Player, false, false));
        var tin = Game.Give("TinOre", 30);
        InventoryGui.instance.ShiftClick(Game.Give("CopperOre", 30));
        InventoryGui.instance.ShiftClick(tin);
        Engine.Frames(2);

        foreach (var ore in new[] { "CopperOre", "TinOre" })
        {
            var at = Place(bin, ore);
            Assert.True(at.HasValue, ore + " not drawn");
            Inside(bin, at.Value);
            Assert.True(Copies(ore) >= 1);
        }

        InventoryGui.instance.ShiftClick(tin);
        Engine.Frames(2);
        Assert.Null(Place(bin, "TinOre"));
        Assert.NotNull(Place(bin, "CopperOre"));
    }

    // A store out of Contents distance is neither rebuilt nor drawn (its hover has no counts yet); coming near
    // rebuilds and draws it; Show contents off draws nothing while the counts stay.
    [Fact]
    public void FarStoreWaitsUntilTheViewerComesNearAndShowContentsOffDrawsNothing()
    {
        Boot.Start();
        float far = Settings.ContentsDistance.Value + 10f;
        var bin = Built("orebin", far, 0f);
        Fill("full");
        Assert.Empty(Drawn);
        Assert.DoesNotContain("more in storage", Game.Hover());

        Game.Player.transform.position = new Vector3(far - 3f, 0f, 0f);
        Engine.Frames(2);
        Assert.NotEmpty(Drawn);
        Assert.Contains("more in storage", Game.Hover());

        Settings.ShowContents.Value = false;
        try
        {
            Engine.Frames(2);
            Assert.Empty(Drawn);
            Assert.Contains("more in storage", Game.Hover());
        }
        finally { Settings.ShowContents.Value = true; }
        Engine.Frames(2);
        Assert.NotEmpty(Drawn);
    }

    [Fact]
    public void MaxTrianglesPerStackCapsTheCopiesToOneAndTheLimitLiftedBringsThemBack()
    {
        Boot.Start();
        Built("orebin");
        Fill("1 CopperOre");
        int copies = Copies("CopperOre");
        Assert.True(copies > 1, $"{copies} copies of a full stack");

        int was = Settings.MaxTrisPerStack.Value;
        Settings.MaxTrisPerStack.Value = 1;
        try
        {
            Engine.Frames(2);
            Assert.Equal(1, Copies("CopperOre"));
        }
        finally { Settings.MaxTrisPerStack.Value = was; }
        Engine.Frames(2);
        Assert.Equal(copies, Copies("CopperOre"));
    }

    // The hover's counts: none while every stack shows; a kind with no place of its own and the stacks not drawn
    // are counted once there are more than the store shows.
    [Fact]
    public void HoverCountsKindsWithNoDisplayPlaceAndStacksNotDrawn()
    {
        Boot.Start();
        Built("pantry");
        Fill("1 BarleyFlour BreadDough");
        Assert.DoesNotContain("no display place", Game.Hover());
        Assert.DoesNotContain("more in storage", Game.Hover());

        // Four bays: the fifth kind has none.
        Fill("1 SpiceForests FishAndBreadUncooked LoxPieUncooked");
        Assert.Contains("1 stored kind has no display place", Game.Hover());
        Assert.Contains("1 more in storage", Game.Hover());
    }

    // A full heap draws every unit, the bottom layer too; the hover counts every stored kind that shows nowhere,
    // the kinds thinned out before the plan as well.
    [Fact]
    public void FullHeapDrawsEveryUnitBottomUpAndTheHoverCountsEveryKindShownNowhere()
    {
        Boot.Start();
        var pallet = Built("metalpallet");
        Fill("full");
        var bars = Drawn.Select(d => Local(pallet, d)).ToList();
        Assert.Equal(6, bars.Count);
        Assert.Equal(3, bars.Count(b => b.center.y < 0.25f));   // two layers of three bars, the bottom one's at 0.13
        Assert.Contains("2 stored kinds have no display place", Game.Hover());

        Built("meatrack", 4f);
        Fill("full");
        Assert.Contains("26 stored kinds have no display place", Game.Hover());
    }

    // Item size grows the copies of every family about their own centres, and a change redraws them.
    [Fact]
    public void ItemSizeGrowsTheCopiesOfEachFamilyAboutTheirCentres()
    {
        Boot.Start();
        foreach (var (slug, item) in new[] { ("fletcher", "ArrowWood"), ("ossuary", "BoneFragments"), ("armorcoffer", "HelmetBronze"), ("armorstand", "HelmetBronze") })
        {
            var store = Built(slug, 0f, 3f);
            Fill("1 " + item);
            var was = Place(store, item).Value;
            var size = Kinds.All.First(k => k.Slug == slug).ItemSize;
            size.Value = 1.6f;
            Engine.Frames(2);
            var now = Place(store, item).Value;
            Assert.True(Vector3.Distance(was.center, now.center) < 0.01f && Mathf.Abs(now.size.y - 1.6f * was.size.y) < 0.01f, $"{slug}: {was} became {now}");
            size.Value = 1f;
            Object.Destroy(store);
            Engine.Frames(2);
        }
    }

    // Each family through its own placement, with the place its doc (assets/<slug>_rN/*.json) gives the item, as
    // centre and size (x, y; the docs place everything at z 0): the drawn copies' centre lies there, inside the
    // store's box, with the family's own parts drawn beside them.
    [Theory]
    // Fletcher's Barrels: arrow cell a0, copies at x -0.8 and -0.7, y 0.6.
    [InlineData("fletcher", "ArrowWood BoltBone", "ArrowWood", -0.75f, 0.6f, 0.2f, 0.1f, null)]
    // Ossuary: HardAntler's region in bay 2 (unit at 0.633, 0.35, box 0.613 x 0.6).
    [InlineData("ossuary", "BoneFragments HardAntler", "HardAntler", 0.633f, 0.35f, 0.613f, 0.6f, null)]
    // Meat Rack: a bundle hung in a top bay (0.712, 1.55, box 0.455 x 0.7), tied with a cord.
    [InlineData("meatrack", "RawMeat DeerMeat", "RawMeat", 0.712f, 1.55f, 0.455f, 0.7f, "storehouse_cord")]
    // Armour Coffer: the first chest place (-0.594, 0.455, box 0.214 x 0.765).
    [InlineData("armorcoffer", "HelmetBronze ArmorBronzeChest", "ArmorBronzeChest", -0.594f, 0.455f, 0.214f, 0.765f, null)]
    // Armory Rail: the first figure of six at x -1.875 (0.75 apart), the helmet of its full set over its head.
    [InlineData("armoryrail", "HelmetBronze CapeDeerHide ArmorBronzeChest ArmorBronzeLegs Club ShieldWood", "HelmetBronze", -1.875f, 1.65f, 0.75f, 1.1f, "storehouse_garment_ArmorBronzeChest_ChestTex")]
    // Trophy Hall: unit 1 (0, 0.59), its copy at the unit's centre; a trophy hangs centred there as on a stand.
    [InlineData("trophyhall13x5", "TrophyBoar TrophyDeer", "TrophyDeer", 0f, 0.59f, 0.1f, 0.1f, null)]
    // Pantry: bay 1's vessel place (0.5, 0.25, box 0.4 x 0.3), the vessel drawn in the frame's material.
    [InlineData("pantry", "BarleyFlour BreadDough", "BarleyFlour", 0.5f, 0.25f, 0.4f, 0.3f, "storehouse_pantry")]
    public void EachFamilyDrawsItsCopiesAtThePlacesItsDocGives(string slug, string items, string item, float x, float y, float w, float h, string beside)
    {
        Boot.Start();
        var store = Built(slug);
        Fill("1 " + items);

        var at = Place(store, item);
        Assert.True(at.HasValue, item + " not drawn");
        var c = at.Value.center;
        Assert.True(Mathf.Abs(c.x - x) <= w / 2 && Mathf.Abs(c.y - y) <= h / 2 && Mathf.Abs(c.z) < 0.1f, $"{item} drawn around {c}, its place is ({x}, {y}) ± ({w / 2}, {h / 2})");
        if (beside != null) Assert.NotNull(Place(store, beside));
    }

    // A mannequin wears a cape as the game does, its skinned part rebound to the figure's bones and baked.
    [Fact]
    public void MannequinWearsTheCapesSkinnedPart()
    {
        Boot.Start();
        var stand = Built("armorstand");
        Fill("1 CapeDeerHide");
        Assert.NotNull(Place(stand, "CapeDeerHide"));
        Assert.Contains("capes 1/1", Game.Hover());
    }

    // Beyond Far contents an item with a lighter last LOD draws that; an unreadable mesh is drawn instanced while GPU
    // instancing is on, one draw per copy while it is off.
    [Fact]
    public void FarStoreDrawsTheLastLodAndUnreadableCopiesAreInstancedWhileInstancingIsOn()
    {
        Boot.Start();
        Built("orebin");
        Fill("1 IronScrap");
        Built("orebin", 20f, 0f);
        Fill("1 IronScrap");
        var scrap = Drawn.Where(d => d.material.name == "IronScrap").OrderBy(d => d.matrices[0].GetPosition().x).ToList();
        Assert.True(scrap[1].mesh.vertexCount < scrap[0].mesh.vertexCount, $"{scrap[1].mesh.vertexCount} vertices afar");

        Built("arrowtubes", -4f);
        Fill("2 ArrowIron");
        int copies = Drawn.Single(d => d.by == "RenderMeshInstanced" && d.material.name == "ArrowIron").count;
        Settings.Instancing.Value = false;
        try
        {
            Engine.Frames(2);
            Assert.Equal(copies, Drawn.Count(d => d.by == "RenderMesh" && d.material.name == "ArrowIron"));
        }
        finally { Settings.Instancing.Value = true; }
    }

    // The model's own parts follow what is stored: a barrel's liquid stands as high as its stack fills it, and a
    // hide panel takes the colour of the hide it holds.
    [Fact]
    public void CoopersRowLiquidRisesWithItsStackAndTheHidePanelTakesItsHidesTint()
    {
        Boot.Start();
        var row = Built("coopersrow");
        Assert.True(row.GetComponent<Container>().Interact(Game.Player, false, false));
        InventoryGui.instance.ShiftClick(Game.Give("Tar", 10));
        Engine.Frames(2);
        float low = Place(row, "storehouse_coopersrow").Value.max.y;
        InventoryGui.instance.ShiftClick(Game.Give("Tar", 30));
        Engine.Frames(2);
        Assert.True(Place(row, "storehouse_coopersrow").Value.max.y > low + 0.05f);

        Built("hiderack", 4f);
        Fill("1 TrollHide");
        Assert.Contains(Drawn, d => d.material.name == "storehouse_hiderack tint TrollHide");
    }
}
