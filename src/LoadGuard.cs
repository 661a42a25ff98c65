/*
 * Tracks per thread whether an Inventory load from a ZPackage is in progress. Harmony patches
 * every Inventory method named Load whose first parameter is a ZPackage. Loading reports true
 * while inside one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Calsato.Storehouse
{
    [HarmonyPatch]
    internal static class LoadGuard
    {
        [ThreadStatic] private static int depth;

        public static bool Loading { get { return depth > 0; } }

        static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(Inventory)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => m.Name == "Load" &&
                            m.GetParameters().FirstOrDefault()?.ParameterType == typeof(ZPackage));
        }

        static void Prefix() { depth++; }
        /// <summary>
        /// The finalizer runs even when Load throws, so depth is always restored; returning the
        /// exception rethrows it.
        /// </summary>
        static Exception Finalizer(Exception __exception) { depth--; return __exception; }
    }
}
