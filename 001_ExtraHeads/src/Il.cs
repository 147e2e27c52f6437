/*
 * Shared plumbing for the transpilers. Swap scans a method's IL with a caller-given predicate and,
 * only when the hit count equals the expected count, replaces each hit with instructions freshly
 * built by a factory. The predicates here recognise a constant 4 used as an array length or as a
 * loop bound. Slots and LastSlot build the replacement call to the matching LobbySize getter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ExtraHeads
{
    /// <summary>
    /// Plumbing for the transpilers. A patch checks the count of matches it expects;
    /// when a game update changes the count, it stands down instead of editing.
    /// </summary>
    internal static class Il
    {
        /// <remarks>A game-update change lands in the log instead of the patch mangling the game.</remarks>
        internal static IEnumerable<CodeInstruction> Swap(
            IEnumerable<CodeInstruction> instructions, string where, int expected,
            System.Func<List<CodeInstruction>, int, bool> isPlayerCount, System.Func<CodeInstruction[]> replacement)
        {
            // Materialised into a list so predicates can inspect neighbours by index and edits can
            // be made in place.
            List<CodeInstruction> code = instructions.ToList();
            List<int> found = new();
            for (int i = 0; i < code.Count; i++)
            {
                if (isPlayerCount(code, i))
                    found.Add(i);
            }
            // On a mismatch the unedited list comes back whole. A method expecting 2 hits that now
            // yields 3 is patched nowhere, not partly.
            if (found.Count != expected)
            {
                Plugin.Logger.LogWarning($"{where}: expected {expected} player count(s), found {found.Count}; left unchanged (game update?).");
                return code;
            }
            // Works from the last hit backwards, so inserting longer replacements never shifts
            // hits still to be done. With hits at 5 and 12 and a two-instruction replacement, 12
            // is done first and index 5 stays valid.
            for (int n = found.Count - 1; n >= 0; n--)
            {
                int i = found[n];
                // Built per hit so each site gets its own CodeInstruction objects; a shared one
                // would collect the labels of every site.
                var replacementCode = replacement();
                // Labels and exception-block markers move to the first new instruction, so jumps
                // and try/catch boundaries that pointed at the replaced one still land there.
                replacementCode[0].labels.AddRange(code[i].labels);
                replacementCode[0].blocks.AddRange(code[i].blocks);
                code.RemoveAt(i);
                code.InsertRange(i, replacementCode);
            }
            return code;
        }

        internal static bool IsConst(CodeInstruction ci, int value) => ci.LoadsConstant(value);

        internal static bool Loads(CodeInstruction ci, string field)
            => (ci.opcode == OpCodes.Ldfld || ci.opcode == OpCodes.Ldsfld) && ci.operand is FieldInfo f && f.Name == field;

        internal static bool Calls(CodeInstruction ci, string method)
            => (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && ci.operand is MethodBase m && m.Name == method;

        /// <summary>
        /// Matches by opcode name, which covers ldloc, ldloc.s and ldloc.0 to ldloc.3, and also the
        /// ldloca forms, since they share that prefix.
        /// </summary>
        internal static bool LoadsLocal(CodeInstruction ci) => ci.opcode.Name.StartsWith("ldloc");

        internal static bool NewArrayOf4(List<CodeInstruction> c, int i)
            => IsConst(c[i], 4) && i + 1 < c.Count && c[i + 1].opcode == OpCodes.Newarr;

        /// <summary>
        /// The shape a `for (...; i &lt; 4; ...)` compiles to: load the local, load 4, then branch.
        /// </summary>
        internal static bool LoopTo4(List<CodeInstruction> c, int i)
            => IsConst(c[i], 4) && i > 0 && LoadsLocal(c[i - 1])
               && i + 1 < c.Count && c[i + 1].Branches(out _);

        internal static CodeInstruction[] Slots() => new[]
        {
            new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(LobbySize), nameof(LobbySize.Slots))),
        };

        internal static CodeInstruction[] LastSlot() => new[]
        {
            new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(LobbySize), nameof(LobbySize.LastSlot))),
        };
    }
}
