/*
 * Loads one storehouse model from three files: the frame mesh at files[0], the colour image at
 * files[1] and a JSON description at files[2]. Load reads both data files, parses the description
 * into units or planks, glass parts, bands, straw, snap points, families, bindings, vessels,
 * panels, labels and liquids, and then separately into floor cells, mannequin forms and equipment
 * places. It then loads the frame, optionally splits arms and straw out of it, builds the atlas
 * texture and glass materials, and finally publishes Frame, Units, Planks and the version stamp.
 * Any failed step reports through Fail and returns false. ParseForms turns the description's
 * mannequins and spares into forms and spares for Load.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Calsato.Storehouse
{
    internal sealed partial class StoreModel
    {
        /// <summary>
        /// Returns true only after every step has passed; each failure returns false at once, and
        /// collections already cleared or fields already assigned by earlier steps keep that state.
        /// </summary>
        private bool Load(string[] files)
        {
            // the shared material has a donor to clone as soon as the prefab list is built.
            if (!mat)
            {
                // The material is cloned from the wooden chest prefab only once; later reloads
                // reuse it.
                mat = Atlas.Material(PrefabManager.Instance.GetPrefab("piece_chest_wood"), "storehouse_" + Key, Title);
            }

            // A headless run continues with no material, so the texture, straw shade and glass
            // steps below are skipped for it.
            if (!mat && !Plugin.Headless)
            {
                return false;
            }

            byte[] colors; string json;
            // Both files are read before any parsing; an IOException returns false without calling
            // Fail.
            try { colors = File.ReadAllBytes(files[1]); json = File.ReadAllText(files[2]); }
            catch (IOException) { return false; }

            // Transparent parts gathered from the description; a null family means the part
            // belongs to the frame itself.
            var glass = new List<(string Family, Mesh Mesh, Dictionary<string, object> Mat)>();
            // Loads each entry's "obj" mesh relative to the description's folder. A missing mesh
            // throws, and the surrounding catch turns that into a failed load. Entries without
            // "obj" are skipped, and "material" is optional.
            void GlassOf(string family, List<object> list)
            {
                foreach (var g in list.OfType<Dictionary<string, object>>())
                {
                    if (g.TryGetValue("obj", out var p) && p is string glassFile)
                    {
                        var glassMesh = ObjMesh.Load(Path.Combine(Path.GetDirectoryName(files[2]), glassFile));
                        if (!glassMesh)
                        {
                            throw new FileNotFoundException("its glass mesh " + glassFile + " is missing");
                        }
                        glass.Add((family, glassMesh, g.TryGetValue("material", out var mr) ? mr as Dictionary<string, object> : null));
                    }
                }
            }
            List<StoreUnit> units; List<Plank> arrangedPlanks;
            try
            {
                // If the JSON root is not an object, doc is null and every section below is
                // skipped.
                var doc = Json.Parse(json) as Dictionary<string, object>;
                if (doc != null && doc.TryGetValue("transparent_parts", out var tp) && tp is List<object> tl) GlassOf(null, tl);
                if (doc != null && doc.TryGetValue("transparent_parts_by_family", out var tpf) && tpf is Dictionary<string, object> tfd)
                    foreach (var kv in tfd) if (kv.Value is List<object> fl) GlassOf(kv.Key, fl);
                // Planks take precedence: when Plank.Parse returns a list, units are not parsed
                // and become an empty list.
                arrangedPlanks = doc != null ? Plank.Parse(doc, Piece) : null;
                units = doc != null && arrangedPlanks == null ? Anchors.Parse(doc, Piece) : new List<StoreUnit>();
                crops = doc != null ? Anchors.ParseCrops(doc, out crateFloors, out crateTurns) : null;
                // These collections are cleared before refilling so a reload does not append to
                // the previous model's entries; their meshes are destroyed first, as the bands' are.
                foreach (var m in Bindings.Values.Concat(VesselMeshes.Values).Concat(Panels.Select(p => p.Mesh)).Concat(Liquids.Select(l => l.Mesh)))
                    if (m) UnityEngine.Object.Destroy(m);
                Liquids.Clear(); Labels.Clear(); Panels.Clear(); Places.Clear(); VesselMeshes.Clear();
                Bindings.Clear();
                foreach (var m in Bands.Values) if (m) UnityEngine.Object.Destroy(m);
                Bands.Clear();
                // Bands are looked up in the frame's folder, not the description's.
                LoadBands(Path.GetDirectoryName(files[0]));
                if (Straw) UnityEngine.Object.Destroy(Straw);
                var strawObj = Path.Combine(Path.GetDirectoryName(files[0]), "Straw.obj");
                // Straw is nulled after destroying it, so the checks below and the later split
                // from the frame see no straw.
                Straw = null;
                StrawSurface.Clear();
                var strawEnds = new List<int>();
                var strawIds = new List<string>();
                if (File.Exists(strawObj))
                {
                    // With grouping on, strawEnds receives each group's end index and strawIds its
                    // name.
                    var whole = ObjMesh.Load(strawObj, true, strawEnds, strawIds);
                    if (whole)
                    {
                        // Group k spans from the previous group's end to its own, e.g. ends [30,
                        // 90] give (a, 0, 30) and (b, 30, 90); unnamed groups become "straw". If
                        // Roughen returns null, the whole mesh is kept.
                        Straw = Roughen(whole.vertices, whole.uv, whole.triangles, strawIds.Select((n, k) => (n ?? "straw", k > 0 ? strawEnds[k - 1] : 0, strawEnds[k])).ToList(), out _) ?? whole;
                        // The cast to object compares references rather than going through Unity's
                        // overloaded ==, so the source mesh is destroyed only when Roughen built a
                        // new one.
                        if ((object)Straw != (object)whole) UnityEngine.Object.Destroy(whole);
                    }
                }
                KitSnaps.Clear();
                // Entries without "position_unity" or with fewer than three numbers are skipped;
                // values past the third are ignored.
                if (doc != null && doc.TryGetValue("snap_points", out var snaps) && snaps is List<object> snapList)
                {
                    foreach (var v in snapList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("position_unity", out var q) && q is List<object> cp && cp.Count >= 3)
                        {
                            KitSnaps.Add(new Vector3(Convert.ToSingle(cp[0]), Convert.ToSingle(cp[1]), Convert.ToSingle(cp[2])));
                        }
                    }
                }
                StrawTops.Clear();
                ReadStraw(files[0]);
                ItemFamily.Clear(); FamilyOrder.Clear();
                if (doc != null && doc.TryGetValue("item_family", out var fam) && fam is Dictionary<string, object> fd)
                {
                    // Only string values are kept.
                    foreach (var kv in fd) if (kv.Value is string s) ItemFamily[kv.Key] = s;
                }
                if (doc != null && doc.TryGetValue("families", out var fams) && fams is List<object> famList)
                {
                    foreach (var f in famList) if (f is string s) FamilyOrder.Add(s);
                }
                // bindings: the model's per-unit mesh variants, each its own obj.
                if (doc != null && doc.TryGetValue("bindings", out var bnd) && bnd is List<object> bndList)
                {
                    foreach (var v in bndList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("unit", out var iv) && v.TryGetValue("obj", out var fv) && fv is string file)
                        {
                            var bound = ObjMesh.Load(Path.Combine(Path.GetDirectoryName(files[2]), file));
                            // The unit index goes through float then int, so 2.0 and 2 both give
                            // unit 2 and fractions truncate. A later entry for the same unit
                            // replaces the earlier one, and a mesh that fails to load is skipped
                            // silently.
                            if (bound) Bindings[(int)Convert.ToSingle(iv)] = bound;
                        }
                    }
                }
                if (doc != null && doc.TryGetValue("vessel_meshes", out var vm) && vm is Dictionary<string, object> vmd)
                {
                    foreach (var kv in vmd)
                    {
                        var file = kv.Value as string;
                        if (file != null)
                        {
                            var vesselMesh = ObjMesh.Load(Path.Combine(Path.GetDirectoryName(files[2]), file));
                            if (vesselMesh) VesselMeshes[kv.Key] = vesselMesh;
                        }
                    }
                }
                // Vessel places are read only when at least one vessel mesh has loaded.
                if (doc != null && VesselMeshes.Count > 0 && doc.TryGetValue("vessels", out var vsl) && vsl is List<object> vslList)
                {
                    foreach (var v in vslList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("at", out var pv) && pv is List<object> pp && pp.Count >= 3)
                        {
                            // The group is "position", else "bay", else -1.
                            Places.Add(new VesselPlace {
                                Group = (int)Convert.ToSingle(v.TryGetValue("position", out var iv) ? iv : (v.TryGetValue("bay", out var nv) ? nv : -1)),
                                At = new Vector3(Convert.ToSingle(pp[0]), Convert.ToSingle(pp[1]), Convert.ToSingle(pp[2])),
                                Default = v.TryGetValue("default", out var dv) ? dv as string : null
                            });
                        }
                    }
                }
                // COMPARTMENTS: the per-compartment door panels.
                if (doc != null && doc.TryGetValue("panels", out var pnl) && pnl is List<object> pnlList)
                {
                    foreach (var v in pnlList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("obj", out var fv) && fv is string file)
                        {
                            var panelMesh = ObjMesh.Load(Path.Combine(Path.GetDirectoryName(files[2]), file));
                            // Panels take "bay" before "compartment", the reverse of labels, and
                            // their normals are smoothed.
                            if (panelMesh) Panels.Add(new Panel {
                                Group = (int)Convert.ToSingle(v.TryGetValue("bay", out var iv) ? iv : (v.TryGetValue("compartment", out var mv) ? mv : -1)),
                                Mesh = Geometry.SmoothNormals(panelMesh)
                            });
                        }
                    }
                }
                if (doc != null && doc.TryGetValue("labels", out var labs) && labs is List<object> labList)
                {
                    foreach (var v in labList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("position", out var pv) && pv is List<object> pp && pp.Count >= 3)
                        {
                            // The quaternion is normalized; a missing or short rotation gives
                            // identity.
                            var rot = v.TryGetValue("rot_quat_xyzw", out var rv) && rv is List<object> rq && rq.Count >= 4
                                ? new Quaternion(Convert.ToSingle(rq[0]), Convert.ToSingle(rq[1]), Convert.ToSingle(rq[2]), Convert.ToSingle(rq[3])).normalized
                                : Quaternion.identity;
                            // Longest defaults to 0.22 when "fit_longest_m" is absent.
                            Labels.Add(new Label {
                                Group = (int)Convert.ToSingle(v.TryGetValue("compartment", out var iv) ? iv : (v.TryGetValue("bay", out var nv) ? nv : -1)),
                                Pos = new Vector3(Convert.ToSingle(pp[0]), Convert.ToSingle(pp[1]), Convert.ToSingle(pp[2])),
                                Rot = rot,
                                Longest = v.TryGetValue("fit_longest_m", out var fv) ? Convert.ToSingle(fv) : 0.22f
                            });
                        }
                    }
                }
                if (doc != null && doc.TryGetValue("liquids", out var liqs) && liqs is List<object> liqList)
                {
                    foreach (var v in liqList.OfType<Dictionary<string, object>>())
                    {
                        if (v.TryGetValue("obj", out var fv) && fv is string file)
                        {
                            var liquidMesh = ObjMesh.Load(Path.Combine(Path.GetDirectoryName(files[2]), file));
                            // A liquid needs a loaded mesh, a floor of at least three numbers and
                            // a "top_y"; otherwise it is skipped.
                            if (liquidMesh && v.TryGetValue("floor", out var fl) && fl is List<object> fpt && fpt.Count >= 3 && v.TryGetValue("top_y", out var tv))
                            {
                                // The group is "compartment", then "bay", then "position", else
                                // -1.
                                Liquids.Add(new Liquid {
                                    Group = (int)Convert.ToSingle(v.TryGetValue("compartment", out var cv) ? cv : (v.TryGetValue("bay", out var nv) ? nv : (v.TryGetValue("position", out var pv) ? pv : -1))),
                                    Item = v.TryGetValue("item", out var iv) ? iv as string : null,
                                    Mesh = liquidMesh,
                                    Floor = new Vector3(Convert.ToSingle(fpt[0]), Convert.ToSingle(fpt[1]), Convert.ToSingle(fpt[2])),
                                    TopY = Convert.ToSingle(tv)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Fail(files, "could not read " + files[2] + " (" + ex.Message + ")"); return false; }
            // FLETCHER: the floor/supply cells, their items and stocked markers: a half-read set is no
            // FLETCHER structure, so a parse failure stops the load exactly like the checks above.
            FletcherCells cells = null;
            // Each section reparses the JSON text, so its own try reports which part failed. A
            // null result from Parse leaves cells null.
            try { cells = FletcherCells.Parse(Json.Parse(json) as Dictionary<string, object>); }
            catch (Exception ex) { Fail(files, "could not read the cells in " + files[2] + " (" + ex.Message + ")"); return false; }
            // the mannequins' armour forms and the spares (both null where the doc records no
            // mannequins); the same stop when the record is malformed.
            List<Form> forms = null; List<Spare> spares = null;
            try
            {
                var parsedForms = ParseForms(Json.Parse(json) as Dictionary<string, object>);
                forms = parsedForms.Item1;
                spares = parsedForms.Item2;
                // Forms are reordered against the frame file.
                if (forms != null) forms = OrderForms(forms, files[0]);
            }
            catch (Exception ex) { Fail(files, "could not read the mannequins in " + files[2] + " (" + ex.Message + ")"); return false; }
            // a store with no units, planks, cells or mannequins must never load.
            if ((units == null || units.Count == 0) && (arrangedPlanks == null || arrangedPlanks.Count == 0) && cells == null && forms == null) { Fail(files, "no units or planks in " + files[2]); return false; }
            // the floor piles layout beside the doc, read only where the doc has no cells.
            FloorPiles piles = null;
            // The layouts file name comes from the Slug and sits beside the description.
            var layoutsFile = Path.Combine(Path.GetDirectoryName(files[2]), Slug + "_layouts.json");

            if (cells == null && File.Exists(layoutsFile))
            {
                try { piles = FloorPiles.Parse(Json.Parse(File.ReadAllText(layoutsFile)) as Dictionary<string, object>); }
                catch (Exception ex) { Fail(files, "could not read " + layoutsFile + " (" + ex.Message + ")"); return false; }
                // A layouts file that exists but parses to null is a failure, not an absence.
                if (piles == null) { Fail(files, layoutsFile + " is no floor_piles.v1 layout"); return false; }
            }

            // PileLook is reset so it is rebuilt for the new piles.
            Piles = piles; PileLook = null;
            Cells = cells; Forms = forms; Spares = spares;
            // ARMORCOFFER / ARMORCABINET: the equipment places (null where the doc records none).
            Equip = null;

            try
            {
                Equip = ParseEquip(Json.Parse(json) as Dictionary<string, object>);
                // the arsenals' places that take one-handed weapons take tools too.
                if (Equip != null && (Slug == "arsenal" || Slug == "arsenalb"))
                    foreach (var e in Equip) if (e.Types.Contains("OneHandedWeapon")) e.Types.Add("Tool");
                // the armour coffer's and cabinet's helmet places take trinkets too.
                if (Equip != null && (Slug == "armorcoffer" || Slug == "armorcabinet"))
                    foreach (var e in Equip) if (e.Types.Contains("Helmet")) e.Types.Add("Trinket");
                // The pose table is loaded only when the description has equipment places.
                Table = Equip != null ? PoseTable.Load(Path.GetDirectoryName(files[2]), files[2], Title) : null;
                // Classify runs after Equip and Table have been set.
                Classify();
            }
            catch (Exception ex) { Fail(files, "could not read the equipment places in " + files[2] + " (" + ex.Message + ")"); return false; }
            // Arms are split only when at least one form names arm objects.
            var armature = forms != null && forms.Any(f => f.ArmNames.Count > 0);
            // Group boundaries are requested only when arms must be split or straw must come out
            // of the frame, meaning straw tops were found but there is no Straw.obj. Otherwise
            // null lists load the frame without groups.
            List<int> groupEnds = armature || (StrawTops.Count > 0 && !Straw) ? new List<int>() : null;
            var groupIds = groupEnds != null ? new List<string>() : null;
            var frameMesh = ObjMesh.Load(files[0], true, groupEnds, groupIds);

            // An empty colour file fails the load the same way a missing frame does.
            if (!frameMesh || colors.Length == 0)
            {
                Fail(files, "no frame in " + files[0]);
                // A frame mesh that did load is destroyed here so it is not left behind on
                // failure.
                if (frameMesh) UnityEngine.Object.Destroy(frameMesh);
                return false;
            }

            // the frame's own faces, before the arms are split off.
            var frameTriangles = groupEnds != null ? frameMesh.triangles : null;

            // ARMOR ARMS: the re-skinnable arm parts are split into their own meshes.
            if (armature) SplitArms(frameMesh, forms, groupEnds, groupIds);

            // BY THE BALE: a structure with no Straw.obj of its own has its straw split out of the frame.
            if (groupEnds != null && !Straw) Straw = SplitStraw(frameMesh, frameTriangles, groupEnds, groupIds);

            // colour atlas pipeline: the colour file IS the material's texture.
            if (mat)
            {
                // A 2x2 placeholder with mipmaps; LoadImage resizes it to the image, and the
                // texture is reused across reloads.
                if (!tex) tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "storehouse_" + Key + "_atlas" };

                // LoadImage returns false when the bytes are not a decodable image.
                if (!tex.LoadImage(colors))
                {
                    Fail(files, "could not read " + files[1]);
                    UnityEngine.Object.Destroy(frameMesh);
                    return false;
                }

                // pixel art: linear filtering would smooth it to a blur.
                tex.filterMode = FilterMode.Point;
                // Repeat wrapping lets UVs outside 0..1 tile the atlas.
                tex.wrapMode = TextureWrapMode.Repeat;
                mat.SetTexture("_MainTex", tex);
                // BY THE BALE: the straw's shades and its ring's.
                if (Straw && StrawShades == null)
                {
                    // Built only once: the base material plus 0.88 and 0.76 shades, with a 0.6
                    // shade for the ring.
                    StrawShades = new[]
                    {
                        mat,
                        Atlas.Shade(mat, 0.88f, "storehouse_" + Key + "_straw88"),
                        Atlas.Shade(mat, 0.76f, "storehouse_" + Key + "_straw76"),
                    };
                    StrawRingMat = Atlas.Shade(mat, 0.6f, "storehouse_" + Key + "_strawring");
                }
            }

            if (StrawRing) UnityEngine.Object.Destroy(StrawRing);
            // A ring is made only when there is straw and some straw surface key starts with
            // "straw_u".
            StrawRing = Straw && StrawSurface.Keys.Any(k => k.StartsWith("straw_u", StringComparison.Ordinal))
                ? Ring(strawUv, "storehouse_" + Key + "_strawring") : null;
            // transparent parts: the material record's shading and colour, keyed by what wears it:
            // the frame, or one mannequin family.
            DropGlass();
            // Glass materials need the atlas material, so a headless load adds no glass parts.
            if (mat) for (var gi = 0; gi < glass.Count; gi++)
            {
                var g = new GlassPart { Mesh = glass[gi].Mesh };
                // The kind's glass colour keeps its RGB but gets at least 0.04 alpha, e.g. alpha 0
                // becomes 0.04; without one, null is passed.
                g.Mat = Glass.Make(glass[gi].Mat, tex, mat, "storehouse_" + Key + "_glass" + gi, Title, Kind?.GlassColour?.Value is Color fg ? new Color(fg.r, fg.g, fg.b, Mathf.Max(fg.a, 0.04f)) : (Color?)null);
                if (glass[gi].Family == null) FrameGlass.Add(g);
                else
                {
                    // A family's list is created the first time that family has a glass part.
                    if (!FamilyGlass.TryGetValue(glass[gi].Family, out var fs)) fs = FamilyGlass[glass[gi].Family] = new List<GlassPart>();
                    fs.Add(g);
                }
            }
            // The frame, units and planks are published only after every check above has passed.
            Frame = frameMesh;
            Units = units ?? new List<StoreUnit>();
            extents.Clear();
            Planks = arrangedPlanks ?? new List<Plank>();
            // The stamp is the newest write time of the three files.
            loaded = files; stamp = files.Max(File.GetLastWriteTimeUtc);
            // Version rises by one on each successful load.
            Version++;
            // The summary reports planks when there are any, otherwise units and their total item
            // copies.
            Plugin.Log.LogInfo(Title + ": model from " + Path.GetDirectoryName(files[0]) + " (" + Path.GetFileName(files[0])
                + ", " + frameMesh.triangles.Length / 3 + " triangles, "
                + frameMesh.bounds.size.ToString("F2") + " m; "
                + (Planks.Count > 0
                    ? Planks.Count + " plank(s) packed at runtime"
                    : Units.Count + " units, " + Units.Sum(x => x.Copies.Count) + " item copies when full")
                + ", from " + Path.GetFileName(files[2]) + ").");
            return true;
        }

        /// <summary>
        /// The doc's mannequins (the piece-local armour forms) and spares (the loose armour pieces,
        /// <see cref="Spare"/>), or (<c>null</c>, <c>null</c>) where the doc records no mannequins.
        /// </summary>
        private static (List<Form> Forms, List<Spare> Spares) ParseForms(Dictionary<string, object> doc)
        {
            // No "mannequins" list gives (null, null), which Load reads as a store without
            // mannequins.
            if (doc == null || !doc.TryGetValue("mannequins", out var m) || !(m is List<object> mannequins))
            {
                return (null, null);
            }
            var forms = mannequins.OfType<Dictionary<string, object>>().Select(mr =>
            {
                var poseName = mr.TryGetValue("pose_name", out var pv) && pv is string pl ? pl : "";
                // All digits in the pose name are joined and parsed, e.g. "Pose3" gives 3. A name
                // with no digits, or too many to fit an int, gives 1.
                var pose = int.TryParse(new string(poseName.Where(char.IsDigit).ToArray()), out var pd) ? pd : 1;
                var yaw = mr.TryGetValue("yaw", out var yv) ? Convert.ToSingle(yv) : 0f;
                // Front is set only for a Unity -Z front axis: a positive cosine of the yaw gives
                // -1 (yaw 0), otherwise 1 (yaw 180). Any other axis gives 0.
                var front = mr.TryGetValue("front_axis", out var fv) && fv is string ff && ff.Contains("Unity") && ff.Contains("-Z")
                    ? Mathf.Cos(yaw * Mathf.Deg2Rad) > 0f ? -1 : 1 : 0;
                // A mannequin without "position" throws here, and Load reports it as unreadable
                // mannequins. Pose maps 1 to 0, 2 to 1, 3 to 2 and 4 back to 0.
                return new Form
                {
                    Pos = ToVector(mr["position"]), Yaw = yaw, Front = front, Pose = Math.Max(0, pose - 1) % 3,
                    // the arm names: the hand objects and the arm parts among the form objects.
                    ArmNames = (mr.TryGetValue("hand_objects", out var ho) && ho is List<object> ha ? ha.OfType<string>() : Enumerable.Empty<string>())
                        .Concat(mr.TryGetValue("form_objects", out var fo) && fo is List<object> fa ? fa.OfType<string>().Where(x => armPart.IsMatch(x)) : Enumerable.Empty<string>())
                        .Distinct().ToList()
                };
            }).ToList();
            // Spares are always a list, possibly empty, whenever the mannequins list exists.
            var spares = new List<Spare>();
            if (doc.TryGetValue("spares", out var sp) && sp is List<object> sa)
            {
                foreach (var v in sa.OfType<Dictionary<string, object>>())
                {
                    // A missing, non-string or unknown kind gives Slot.None.
                    var slot = (v.TryGetValue("kind", out var kv) ? kv as string : "") switch
                    {
                        "helmet" => Outfits.Slot.Helmet,
                        "chest" => Outfits.Slot.Chest,
                        "legs" => Outfits.Slot.Legs,
                        "cape" => Outfits.Slot.Cape,
                        _ => Outfits.Slot.None
                    };
                    spares.Add(new Spare {
                        Slot = slot,
                        Pos = ToVector(v["position"]),
                        Rot = v.TryGetValue("rotation", out var rq) ? Quaternion.Euler(ToVector(rq)) : Quaternion.identity,
                    });
                }
            }
            // An empty mannequins list gives null forms but still returns the spares.
            return (forms.Count > 0 ? forms : null, spares);
        }
    }
}
