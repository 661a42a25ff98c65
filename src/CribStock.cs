using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse
{
    /// <summary>
    /// The crib's log pile following how full its chest is, recounted once a second.
    /// </summary>
    internal sealed class CribFill : MonoBehaviour
    {
        private Container container;
        private MeshFilter filter;
        private Mesh mesh;
        private float next;
        private int shown = -1;

        private void Start()
        {
            // The chest is looked for in children first, then in parents.
            container = GetComponentInChildren<Container>() ?? GetComponentInParent<Container>();
            filter = transform.Find("storehouse_crib/logs")?.GetComponent<MeshFilter>()
                     ?? transform.Find("logs")?.GetComponent<MeshFilter>();
            // Without a log mesh or log counts the component switches itself off, and Update never
            // runs.
            if (!filter || CribModel.LogEnds == null) { enabled = false; return; }
            Rebind();
        }

        /// <summary>
        /// Gives this crib its own copy of the log mesh and shows it empty until the next count.
        /// </summary>
        public void Rebind()
        {
            if (!filter) return;
            // The previous copy is destroyed so that rebinding does not leak meshes.
            if (mesh) Destroy(mesh);
            mesh = Instantiate(CribModel.Logs);
            filter.sharedMesh = mesh;
            // Setting shown to -1 makes Show(0) apply. Setting next to 0 makes the next Update
            // recount at once.
            shown = -1;
            next = 0;
            Show(0);
        }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            Inventory inv = container ? container.GetInventory() : null;
            if (inv == null) return;
            float held = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                held += it.m_shared.m_maxStackSize > 0 ? (float)it.m_stack / it.m_shared.m_maxStackSize : 1f;
            // For example, 8 full stacks in an 8×4 chest give 8 / 32 = 0.25. A zero-slot chest
            // divides by 1.
            float frac = Mathf.Clamp01(held / Mathf.Max(1, inv.GetWidth() * inv.GetHeight()));
            int total = CribModel.LogEnds.Length;
            // Adding 0.999 nearly rounds up, and the minimum of 1 shows a log for any content.
            // With frac 0.25 and 10 logs, floor(3.499) gives 3.
            int logs = held > 0 ? Mathf.Clamp(Mathf.FloorToInt(frac * total + 0.999f), 1, total) : 0;
            Show(logs);
        }

        /// <summary>Draws only the first <paramref name="logs"/> logs' triangles.</summary>
        private void Show(int logs)
        {
            if (logs == shown || !mesh) return;
            shown = logs;
            // LogEnds is cumulative, so entry n−1 is the index count of the first n logs.
            int first = logs == 0 ? 0 : CribModel.LogEnds[Mathf.Min(logs, CribModel.LogEnds.Length) - 1];
            // Bounds are not recalculated, so the mesh keeps the full pile's bounds.
            mesh.SetTriangles(CribModel.LogTris, 0, first, 0, false);
        }

        /// <summary>
        /// A pile's instance, destroyed with its piece; the shared mesh is never touched.
        /// </summary>
        private void OnDestroy() { if (mesh) Destroy(mesh); }
    }

    /// <summary>
    /// Watches the model folder so changed model files are picked up: a change reports once, and once more
    /// two seconds later; without a watcher every look reports one.
    /// </summary>
    internal static class ModelWatch
    {
        private static FileSystemWatcher watcher;
        private static string folder;
        private static float again;
        /// <summary>
        /// The field is volatile because watcher events arrive on other threads. It starts true so
        /// the first look reports a change.
        /// </summary>
        private static volatile bool dirty = true;

        /// <summary>Makes the next look report a change.</summary>
        public static void Poke() => dirty = true;

        /// <summary>True when the folder's contents changed since the last look, or on the second look after one.</summary>
        public static bool Changed()
        {
            string f = string.IsNullOrWhiteSpace(Settings.ModelFolder.Value)
                ? Path.Combine(Plugin.Dir, "assets") : Settings.ModelFolder.Value.Trim();
            // A new folder drops the old watcher and reports a change.
            if (f != folder)
            {
                Stop();
                folder = f;
                dirty = true;
                // A missing folder leaves the watcher null, which falls back to polling.
                if (Directory.Exists(folder))
                    try
                    {
                        watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
                        watcher.Changed += (_, _) => dirty = true; watcher.Created += (_, _) => dirty = true;
                        watcher.Renamed += (_, _) => dirty = true; watcher.Deleted += (_, _) => dirty = true;
                        watcher.EnableRaisingEvents = true;
                    }
                    catch (System.Exception ex)
                    { Plugin.Log.LogWarning($"Live models: can't watch {folder} ({ex.Message}); checking every second."); watcher = null; }
            }
            // Without a watcher every call reports a change.
            if (watcher == null) return true;   // the poll fallback
            if (dirty)
            {
                // The flag is cleared before returning, so an event arriving after this point is
                // reported on the next look.
                dirty = false;
                // Look again two seconds later, for a save that lands in steps.
                again = Time.time + 2f;
                return true;
            }
            // A value of 0 means no second look is pending.
            if (again > 0 && Time.time >= again) { again = 0; return true; }
            return false;
        }

        public static void Stop()
        {
            // Calling Stop more than once does nothing further.
            if (watcher == null) return;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            watcher = null;
        }
    }

}
