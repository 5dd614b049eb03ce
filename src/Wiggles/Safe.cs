/*
 * Small guards: finiteness tests for floats and vectors, and a warm-up that asks the runtime to
 * prepare the methods of given types ahead of first use.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wiggles;

internal static class Safe
{
    internal static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    /// <summary>
    /// Also rejects vectors whose squared length reaches 1e10, that is any length of 1e5 or more.
    /// </summary>
    internal static bool Finite(Vector3 v) =>
        Finite(v.x) && Finite(v.y) && Finite(v.z) && v.sqrMagnitude < 1e10f;

    internal static void Prepare(params System.Type[] types)
    {
        foreach (var t in types)
        {
            foreach (var m in t.GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.DeclaredOnly))
            {
                // Abstract and open generic methods are skipped, failures are ignored, and nested
                // types are handled by recursion.
                if (m.IsAbstract || m.ContainsGenericParameters) continue;
                try { RuntimeHelpers.PrepareMethod(m.MethodHandle); } catch { }
            }
            Prepare(t.GetNestedTypes(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.DeclaredOnly));
        }
    }
}
