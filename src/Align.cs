namespace Calsato.Storehouse;

// The extra turn a copy gives its item before the copy's own rotation (StoreModel.Aligned).
internal enum Align { None, LongYaw, LongX, Axes }

// How a copy sizes its item: to its box, to a longest side, or by volume against the demo item.
internal enum Fit { Box, Longest, Volume }
