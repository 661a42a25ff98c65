using System.Linq;
using UnityEngine;
using Xunit;

namespace Calsato.Storehouse.Tests;

public class PlacementTests
{
    [Fact]
    public void GroundStoreStandsOnFlatGroundButNotBalancedOnAChestAndAShelfNeedsAWall()
    {
        Boot.Start();

        var (crib, refusal) = Game.Build("piece_storehouse_timbercrib", 0, 0);
        Assert.True(crib, refusal);

        // A chest is smaller than the crib: the ray lands on its lid, but no corner of the crib has anything under it.
        Assert.True(Game.Build("piece_chest_wood", 10, 0).piece);
        var (balanced, why) = Game.Build("piece_storehouse_timbercrib", 10, 0);
        Assert.False(balanced);
        Assert.Equal(nameof(Player.PlacementStatus.Invalid), why);

        Assert.False(Game.Build("piece_storehouse_emergencyshelf_1", 20, 0).piece);

        // On a wall's face it stands, and what it holds rests on its plank (y 0.15 in shelf_anchors.json).
        Assert.True(Game.Build("woodwall", 30, 0).piece);
        var (shelf, onWall) = Game.Build("piece_storehouse_emergencyshelf_1", 30, 0);
        Assert.True(shelf, onWall);
        Game.Look(shelf);
        ContentsTests.Fill("1 Wood");
        Assert.Equal(0.15f, ContentsTests.Local(shelf, Graphics.Drawn.Single(d => d.material.name == "Wood")).min.y, 1);
    }
}
