using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using UnityEngine;

namespace Calsato.Storehouse {

    /// Items laid out on the boards of a shelf, measured from their own model points.
    internal static class Packing {
        private const float Gap = 0.03f;

        private const float LongTrue = 0.5f;

        private const float Saving = 0.03f;
        /// <summary>
        /// Keyed by item and by depth, clear height and display scale in thousandths, so a depth of
        /// 0.385 and one of 0.3851 share an entry; nothing here ever removes one, and null results
        /// are kept too.
        /// </summary>
        private static readonly Dictionary<
            ValueTuple<ItemVisual, int, int, int>, Orientation> cache =
                new Dictionary<ValueTuple<ItemVisual, int, int, int>, Orientation>();

        /// One pose per item in the piece's own space, or null where it is not placed; the scale
        /// carries the item's root scale, the display scale and any shrinking of its row.
        public static List<Matrix4x4?> Pack(
            List<Plank> planks, List<ItemVisual> items, List<int> plankOf, float display) {
            LogRoots();
            // Sized to the items and all null, so an item no board takes stays null.
            List<Matrix4x4?> poses = new List<Matrix4x4?>(new Matrix4x4?[items.Count]);

            // One board at a time, filled from the right end.
            for (int bn = 0; bn < planks.Count; bn++) {
                Plank pl = planks[bn];
                List<ValueTuple<int, Orientation>> picks = new List<ValueTuple<int, Orientation>>();
                for (int i = 0; i < items.Count; i++) {
                    // The board index is clamped, so an index past either end lands on the first
                    // or last board; plankOf must be at least as long as items.
                    if (items[i] != null && Mathf.Clamp(plankOf[i], 0, planks.Count - 1) == bn) {
                        Orientation pose = Orient(items[i], pl.ZFront - pl.ZBack, pl.Clear, display);
                        if (pose != null) {
                            picks.Add(new ValueTuple<int, Orientation>(i, pose));
                        }
                    }
                }
                if (picks.Count != 0) {

                    // A row too wide for the board is shrunk to fit, down to a fifth of its size.
                    float f;
                    float wide = picks.Sum(
                        (ValueTuple<int, Orientation> m) => {
                            return m.Item2.Size.x;
                        });
                    // Items and gaps: n items need n + 1 gaps of 3 cm. A 1.88 m board with 3 items
                    // leaves 1.88 - 0.12 = 1.76; a row 2.2 wide gives f = 0.8.
                    float avail = pl.X1 - pl.X0 - Gap * (picks.Count + 1);
                    // The floor of 0.2 means a very crowded row can still run past the board's
                    // ends.
                    f = wide > avail && wide > 0f ? Mathf.Max(0.2f, avail / wide) : 1f;
                    float span = picks.Sum(
                            (ValueTuple<int, Orientation> m) => {
                                return m.Item2.Size.x * f;
                            }) +
                        Gap * (picks.Count + 1);

                    // A row shorter than the board is centred on it.
                    float right = pl.X1 - Mathf.Max(0f, (pl.X1 - pl.X0 - span) / 2f);
                    foreach (ValueTuple<int, Orientation> pick in picks) {
                        int i = pick.Item1;
                        Orientation pose = pick.Item2;
                        Vector3 mn = pose.Min * f;
                        Vector3 size = pose.Size * f;
                        float cx = right - Gap - size.x / 2f;
                        float ly = 0f;
                        float pz;
                        // An upright model that fits the depth stands with its foot on Z, clamped
                        // so its box stays between ZBack and ZFront. Otherwise it goes to the
                        // back, and if it still reaches past the front it is raised to rest on the
                        // lip.
                        if (!pose.Lean && size.z <= pl.ZFront - pl.ZBack + 1E-4f) {
                            pz = Mathf.Clamp(pl.Z - pose.Foot * f, pl.ZBack - mn.z,
                                    pl.ZFront - mn.z - size.z);
                        } else {
                            pz = pl.ZBack - mn.z;
                            if (pl.ZBack + size.z > pl.ZFront + 1E-4f) {
                                ly = pl.Lip;
                            }
                        }
                        // Subtracting the scaled box minimum puts the box's left edge, bottom and
                        // back where they are aimed.
                        Vector3 pos = new Vector3(
                            (cx - (mn.x + size.x / 2f)), (pl.Y + ly - mn.y),
                            pz);
                        poses[i] = new Matrix4x4?(
                            Matrix4x4.TRS(pos, pose.Rot,
                                    items[i].RootScaleV * (display * f)));
                        // The next item's right edge is this item's left edge; the gap between
                        // them comes from cx.
                        right = cx - size.x / 2f;
                    }
                }
            }
            return poses;
        }

        /// Which board each item is on: the slots are spread over the boards in order, and each
        /// board holds the same number of them.
        public static List<int> Planks(
            IEnumerable<int> slots, int totalSlots, int planks) {
            // Each board takes per = ceil(total / boards) slots: 10 slots on 3 boards gives 4, so
            // slots 0-3, 4-7 and 8-9. The Min keeps any slot past the last board on the last
            // board.
            int per = Mathf.Max(1, Mathf.CeilToInt((float)totalSlots / Math.Max(1, (float)planks)));
            return slots.Select((int s) => Mathf.Min(planks - 1, s / per)).ToList();
        }

        /// The pose a model takes on a board this deep and this high at this display scale,
        /// remembered once found; null where none can stand on it.
        private static Orientation Orient(
            ItemVisual item, float d, float h, float display) {
            ValueTuple<ItemVisual, int, int, int> key = new ValueTuple<ItemVisual, int, int, int>(
                    item,
                    Mathf.RoundToInt(
                    d * 1000f), Mathf.RoundToInt(h * 1000f), Mathf.RoundToInt(display * 1000f));
            if (cache.TryGetValue(key, out Orientation hit)) {
                return hit;
            }
            bool Fits(Orientation pose) {
                // 0.1 mm of slack, so a model exactly as deep or tall as the space still fits.
                return pose.Size.z <= d + 1E-4f && pose.Size.y <= h + 1E-4f;
            }

            Vector3[] points = item.Points();
            Orientation narrowest = null;
            Orientation flat = null;
            float narrowestWidth = float.MaxValue;
            float narrowestDev = float.MaxValue;
            int flatTurn = 0;
            List<ValueTuple<int, int, Orientation>> measured =
                    new List<ValueTuple<int, int, Orientation>>();

            // Every turn in 5 degree steps, upright and leaning forward up to 80 degrees, is
            // measured once; the foot is the middle, front to back, of the lowest quarter of the
            // model. The upright turn with the least depth is the flat one.
            for (int turn = 0; turn < 180; turn += 5) {
                // Leans are 0, then 10 to 80 in steps of 5: 16 leans over 36 turns, 576 poses per
                // model. The turn about Y comes first, then the lean about X.
                for (int lean = 0; lean < 85; lean += lean == 0 ? 10 : 5) {
                    Quaternion rot = Quaternion.Euler(lean, 0f, 0f) *
                        Quaternion.Euler(0f, turn, 0f);
                    Vector3 boxMin = Vector3.positiveInfinity;
                    Vector3 boxMax = Vector3.negativeInfinity;
                    for (int j = 0; j < points.Length; j++) {
                        Vector3 p = rot *
                            (points[j] * display);
                        boxMin = Vector3.Min(boxMin, p);
                        boxMax = Vector3.Max(boxMax, p);
                    }
                    // The lowest point is always at or below this height, so min and max are set
                    // whenever the model has points.
                    float lowQuarterTop = boxMin.y + (boxMax.y - boxMin.y) * 0.25f;
                    float min = float.MaxValue;
                    float max = float.MinValue;
                    for (int j = 0; j < points.Length; j++) {
                        Vector3 e = rot *
                            (points[j] * display);
                        if (e.y <= lowQuarterTop) {
                            min = Mathf.Min(min, e.z);
                            max = Mathf.Max(max, e.z);
                        }
                    }
                    Orientation pose =
                            new Orientation {Rot = rot, Min = boxMin, Size = boxMax - boxMin, Lean = lean > 0, Foot = (min + max) / 2f};
                    measured.Add(new ValueTuple<int, int, Orientation>(turn, lean, pose));
                    // A new upright pose must be shallower by more than 1e-5, so among near-equal
                    // depths the lowest turn wins.
                    if (lean == 0 && (flat == null || pose.Size.z < flat.Size.z - 1E-05f)) {
                        flat = pose;
                        flatTurn = turn;
                    }
                }
            }

            // The narrowest pose that fits, and among equals the one leaning least and turned
            // closest to the flat one.
            foreach (ValueTuple<int, int, Orientation> entry in measured) {
                int turn = entry.Item1;
                int lean = entry.Item2;
                Orientation p = entry.Item3;
                if (Fits(p)) {
                    // Widths are rounded to 0.1 mm so near-equal widths tie and the tie goes to
                    // the smaller deviation.
                    float w = Mathf.Round(
                        p.Size.x * 10000f);
                    // A lean costs 1000 per degree and outweighs any turn distance, which wraps at
                    // 180: turns 175 and 5 are 10 apart.
                    float dev = lean * 1000f +
                        Mathf.Min(Mathf.Abs(turn - flatTurn), 180 - Mathf.Abs(turn - flatTurn));
                    if (w < narrowestWidth || (w == narrowestWidth && dev < narrowestDev)) {
                        narrowest = p;
                        narrowestWidth = w;
                        narrowestDev = dev;
                    }
                }
            }

            // The flat pose where it fits, unless it is wide and the narrowest saves 3 cm;
            // otherwise the narrowest, or the flat one standing over the front if it is low
            // enough.
            Orientation res =
                    Fits(flat) ? flat.Size.x > LongTrue * display && narrowest !=
                    null && narrowest.Size.x < flat.Size.x - Saving ? narrowest : flat : narrowest != null
                    ? narrowest : flat.Size.y <= h + 1E-4f ? flat : null;
            cache[key] = res;
            return res;
        }

        private static bool rootsLogged;

        /// Logs the root scale of a few item prefabs, once.
        private static void LogRoots() {
            // With no ObjectDB yet, the flag stays unset and the next Pack tries again.
            if (rootsLogged || !ObjectDB.instance) {
                return;
            }
            rootsLogged = true;
            StringBuilder sb = new StringBuilder(
        "Shelf: item prefab root scale (true size = model x this):");
            foreach (string name in new string[] {"Bread",
        "LoxPie", "MeadHealthMinor", "Turnip", "MeatPlatter",
        "MeadTrollPheromones"})
 {
    GameObject pr = ObjectDB.instance.GetItemPrefab(name);
    sb.Append(
                    " " + name + " " +
                    (pr ? pr.transform.localScale.ToString("F3") : "missing") + ";");
}
            Plugin.Log.LogInfo(
                    sb.ToString());
        }

        /// One measured pose: its turn, its bounds at that turn, and where it stands.
        private sealed class Orientation {
            public Quaternion Rot;
            public Vector3 Min;
            public Vector3 Size;

            /// Whether the model leans forward.
            public bool Lean;

            /// The middle, front to back, of the lowest quarter of the model at this turn.
            public float Foot;
        }
    }
}
