using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace Calsato.Storehouse {

    /// One shelf of a piece: a board from X0 to X1 across, with its top at Y.
    internal sealed class Plank {
        public float Y;
        public float Z;
        public float X0;
        public float X1;

        /// Where the board's usable depth begins and ends, and how high its lip stands.
        public float ZBack;
        public float ZFront;
        public float Lip;

        /// How much height the board leaves free above it.
        public float Clear;

        /// The boards of a piece as the data lists them, or null for a piece with none.
        public static List<Plank> Parse(Dictionary<string, object> doc, string piece) {
            // A null piece gives null, the same as a piece the data does not list; a listed piece
            // whose entries are all malformed gives an empty list.
            Dictionary<string, object> table = piece == null ? null : Json.Obj(doc, "pieces");
            if (table == null) {
                return null;
            }
            Dictionary<string, object> entry = Json.Obj(table, piece);
            object found;
            if (entry == null || !entry.TryGetValue("planks", out found)) {
                return null;
            }
            List<object> list = found as List<object>;
            if (list == null) {
                return null;
            }
            List<Plank> planks = new List<Plank>();
            foreach (object raw in list) {
                Dictionary<string, object> d = raw as Dictionary<string, object>;
                if (d == null) {
                    continue;
                }

                // One number off a plank, or the default.
                float N(string p, float dflt) {
                    object v;
                    // Only a double counts as a number here; a missing key or any other value type
                    // takes the default.
                    if (!d.TryGetValue(p, out v) || !(v is double)) {
                        return dflt;
                    }
                    return (float)(double)v;
                }

                ValueTuple<float, float> rng;
                object o;
                List<object> r;
                double lo;
                double hi;
                // The two ends may come in either order and are sorted so X0 <= X1; anything but
                // exactly two numbers gives the -0.94 to 0.94 default.
                rng = (d.TryGetValue("x", out o) &&
                    (r = o as List<object>) != null && r.Count == 2 &&
                    r[0] is double && r[1] is double)
                    ? new ValueTuple<float, float>(Mathf.Min((float)(lo = (double)r[0]), (float)(hi = (double)r[1])), Mathf.Max((float)lo, (float)hi))
                    : new ValueTuple<float, float>(-0.94f, 0.94f);
                planks.Add(
                    new Plank {
                            Y = N("y", 0f), Z = N("z", 0.22f), X0 = rng.Item1, X1 = rng.Item2, ZBack = N("z_back", 0.01f),
                        ZFront = N("z_front", 0.4f), Lip = N("lip_top", 0f),
                        Clear = N("clear_height", 0.4f)});
            }
            return planks;
        }
    }
}
