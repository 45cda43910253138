/*
 * Rewrites two EnemyAI line-of-sight checks at the IL level so that their player loop skips any
 * player that Protection reports as protected. TargetMethods names the two methods. Transpiler
 * copies their instructions and hands them to TryInsertSkip, which finds the first
 * StartOfRound.Instance.allPlayerScripts[i].gameplayCamera read, learns which local holds i, finds
 * that local's i++ and puts a protection check in front of the read. IsInstanceGetter and
 * LocalIndex recognise the instruction shapes this match relies on. If any shape is missing, the
 * method stays unpatched and a warning is logged.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CaptainsHat
{
    [HarmonyPatch]
    internal static class LineOfSightPatch
    {
        /// <summary>
        /// These handles serve two purposes: they match operands by reference equality and they
        /// give the emitted call its target. IsProtected is internal, which reflection counts as
        /// non-public, hence the NonPublic flag.
        /// </summary>
        private static readonly FieldInfo AllPlayers = typeof(StartOfRound).GetField("allPlayerScripts");
        private static readonly FieldInfo Camera = typeof(GameNetcodeStuff.PlayerControllerB).GetField("gameplayCamera");
        private static readonly MethodInfo IsProtected = typeof(Protection).GetMethod("IsProtected", BindingFlags.NonPublic | BindingFlags.Static);

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return typeof(EnemyAI).GetMethod("CheckLineOfSightForPlayer");
            yield return typeof(EnemyAI).GetMethod("CheckLineOfSightForClosestPlayer");
        }

        // Both methods loop over StartOfRound.allPlayerScripts. A protected player is skipped by
        // branching to the loop's "i++" before allPlayerScripts[i] is first read, which needs the
        // loop variable only as the method itself loads it.
        [HarmonyTranspiler]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var code = new List<CodeInstruction>(instructions);

            // TryInsertSkip makes every check before it touches the list, so a failed attempt
            // leaves nothing half-inserted. Returning the untouched input keeps the game method as
            // it was.
            if (!TryInsertSkip(code, generator))
            {
                Plugin.Log.LogWarning("Could not patch " + original.Name + "; enemies using it can still see hat wearers. The game may have been updated.");
                return instructions;
            }
            return code;
        }

        internal static bool TryInsertSkip(List<CodeInstruction> code, ILGenerator generator)
        {
            // allPlayerScripts[i].gameplayCamera
            int camera = code.FindIndex(c => c.opcode == OpCodes.Ldfld && Equals(c.operand, Camera));
            // Expects the exact five-instruction shape: call get_Instance, ldfld allPlayerScripts,
            // load of the index local, ldelem.ref, and then this ldfld gameplayCamera. The camera
            // < 4 test also rejects the -1 that FindIndex returns when nothing matches.
            if (camera < 4 || code[camera - 1].opcode != OpCodes.Ldelem_Ref ||
                code[camera - 3].opcode != OpCodes.Ldfld || !Equals(code[camera - 3].operand, AllPlayers) ||
                !IsInstanceGetter(code[camera - 4]))
                return false;
            // The index local is taken from the load just before ldelem.ref. For example, ldloc.2
            // there gives reference 2.
            int? reference = LocalIndex(code[camera - 2], true);
            if (reference == null)
                return false;

            // The first "i++" of that loop variable after the camera access
            int increment = -1;
            // Looks for ldloc i, ldc.i4.1, add, stloc i with the same local found above. With
            // reference 2, that is ldloc.2, ldc.i4.1, add, stloc.2. The i + 3 bound keeps all four
            // reads inside the list.
            for (int i = camera; i + 3 < code.Count; i++)
            {
                if (LocalIndex(code[i], true) == reference && code[i + 1].opcode == OpCodes.Ldc_I4_1 &&
                    code[i + 2].opcode == OpCodes.Add && LocalIndex(code[i + 3], false) == reference)
                {
                    increment = i;
                    break;
                }
            }
            if (increment < 0)
                return false;

            // if (Protection.IsProtected(StartOfRound.Instance.allPlayerScripts[i])) goto increment;
            Label next = generator.DefineLabel();
            // The label goes on the increment's first instruction, so jumping to it skips the rest
            // of the loop body for this player.
            code[increment].labels.Add(next);

            int entry = camera - 4;
            // Rebuilds StartOfRound.Instance.allPlayerScripts[i] from copies of the method's own
            // first three instructions, so the same local is loaded. It then passes the element to
            // IsProtected and branches to the increment when the result is true.
            var insert = new List<CodeInstruction>
            {
                new CodeInstruction(code[entry].opcode, code[entry].operand),
                new CodeInstruction(code[entry + 1].opcode, code[entry + 1].operand),
                new CodeInstruction(code[entry + 2].opcode, code[entry + 2].operand),
                new CodeInstruction(OpCodes.Ldelem_Ref),
                new CodeInstruction(OpCodes.Call, IsProtected),
                new CodeInstruction(OpCodes.Brtrue, next)
            };

            // Keep any branch target that already points at this element
            insert[0].labels.AddRange(code[entry].labels);
            // Without this move, a branch that targeted the original element read would land after
            // the inserted check and bypass it.
            code[entry].labels.Clear();

            code.InsertRange(entry, insert);
            return true;
        }

        private static bool IsInstanceGetter(CodeInstruction instruction)
        {
            if (instruction.opcode != OpCodes.Call || !(instruction.operand is MethodInfo method))
                return false;
            return method.DeclaringType == typeof(StartOfRound) && method.Name == "get_Instance";
        }

        /// <summary>
        /// Returns the local slot number that a load (load true) or store (load false) uses, or
        /// null for any other opcode. Short and long forms take the number from an operand that may
        /// be a LocalBuilder, a byte or an int. A null never equals the found reference, so such
        /// instructions cannot match.
        /// </summary>
        private static int? LocalIndex(CodeInstruction instruction, bool load)
        {
            OpCode op = instruction.opcode;
            if (load)
            {
                if (op == OpCodes.Ldloc_0) return 0;
                if (op == OpCodes.Ldloc_1) return 1;
                if (op == OpCodes.Ldloc_2) return 2;
                if (op == OpCodes.Ldloc_3) return 3;
                if (op != OpCodes.Ldloc_S && op != OpCodes.Ldloc) return null;
            }
            else
            {
                if (op == OpCodes.Stloc_0) return 0;
                if (op == OpCodes.Stloc_1) return 1;
                if (op == OpCodes.Stloc_2) return 2;
                if (op == OpCodes.Stloc_3) return 3;
                if (op != OpCodes.Stloc_S && op != OpCodes.Stloc) return null;
            }

            object operand = instruction.operand;
            if (operand is LocalBuilder builder)
                return builder.LocalIndex;
            if (operand is byte b)
                return b;
            if (operand is int i)
                return i;
            return null;
        }
    }
}
