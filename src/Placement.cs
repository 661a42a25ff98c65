namespace Calsato.Storehouse;

// Where a kind's piece may be built. Ground is first, so a kind that never sets it (Crib,
// Strongbox, Bin) stands on level ground or a floor.
internal enum Placement { Ground, Normal, Wall }
