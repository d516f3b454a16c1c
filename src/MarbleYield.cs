/*
 * Multiplies Black Marble from natural rocks, cliffs, destroyed objects and natural pieces by the
 * configured yield. Transpilers on three drop methods insert ScaleRoll right after each one calls
 * DropTable.GetDropList. A transpiler on Piece.DropResources inserts ScalePiece where each
 * requirement's amount is held in a local. Both paths use Count, which rounds fractional totals up
 * at random. If the expected IL pattern is missing, the rewriters throw, so the patch fails
 * instead of applying partly.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace MistlandsControl
{
    // Scales natural Black Marble in the drop roll made by the owning peer.
    // Player-built pieces and all other materials keep their native amounts.
    internal static class MarbleYield
    {
        /// <summary>
        /// Cached per ZNetScene instance. When the scene object changes, the cached prefab is
        /// dropped and looked up again.
        /// </summary>
        private static ZNetScene scene;
        private static GameObject marble;

        /// <summary>
        /// Returns 1, which turns every scaler into a no-op, when no config exists, a client still
        /// waits for server values, or the mod or its Black Marble section is off.
        /// </summary>
        private static float Multiplier
        {
            get
            {
                LiveConfig live = LiveConfig.Instance;
                if (live == null || !live.Ready || !live.Current.Enabled ||
                    !live.Current.MarbleSection)
                {
                    return 1f;
                }
                return live.Current.MarbleYield;
            }
        }

        /// <summary>
        /// Matches the cached prefab itself or any object whose normalized name is BlackMarble. The
        /// prefab comes from ZNetScene, with ObjectDB as the fallback.
        /// </summary>
        private static bool IsMarble(GameObject item)
        {
            if (!item)
            {
                return false;
            }
            if (scene != ZNetScene.instance)
            {
                scene = ZNetScene.instance;
                marble = null;
            }
            if (!marble)
            {
                marble = scene != null ? scene.GetPrefab("BlackMarble") : null;
                if (marble == null && ObjectDB.instance != null)
                {
                    marble = ObjectDB.instance.GetItemPrefab("BlackMarble");
                }
            }
            return item == marble ||
                DropPolicy.Normalize(item.name) == "BlackMarble";
        }

        /// <summary>
        /// Keeps the expected total equal to native × multiplier. The whole part is always given,
        /// and the fraction becomes one extra item with that probability. For example, 3 at 1.5
        /// gives exact 4.5, so the result is 4 or 5 with even odds. Totals reaching int.MaxValue
        /// are clamped, and zero or negative input is returned unchanged.
        /// </summary>
        internal static int Count(int native, float multiplier)
        {
            if (native <= 0 || multiplier == 1f)
            {
                return native;
            }
            double exact = native * (double)multiplier;
            if (exact >= int.MaxValue)
            {
                return int.MaxValue;
            }
            int whole = (int)Math.Floor(exact);
            double fraction = exact - whole;
            return whole + (fraction > 0.0 && UnityEngine.Random.value < fraction ? 1 : 0);
        }

        /// <summary>
        /// The list holds one entry per dropped item, so marble is counted by entries. All marble
        /// entries are replaced by the scaled number of copies, placed where the first one was, and
        /// other drops keep their order. For example, [Stone, Marble, Marble] at 2.5 gives 5
        /// marble: [Stone, Marble×5]. The original list is returned whenever nothing changes.
        /// </summary>
        internal static List<GameObject> ScaleRoll(
            List<GameObject> drops, Component source)
        {
            float multiplier = Multiplier;
            if (multiplier == 1f || drops == null || drops.Count == 0 ||
                !source)
            {
                return drops;
            }
            ZNetView view = source.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner())
            {
                return drops;
            }
            // Pieces placed by a player are skipped, even when the drop source is a child object
            // of the piece.
            Piece piece = source.GetComponentInParent<Piece>();
            if (piece && piece.IsPlacedByPlayer())
            {
                return drops;
            }
            int natural = 0;
            GameObject item = null;
            for (int index = 0; index < drops.Count; index++)
            {
                if (IsMarble(drops[index]))
                {
                    natural++;
                    item = drops[index];
                }
            }
            if (natural == 0)
            {
                return drops;
            }
            // Scaling the total once, rather than each entry, applies the random rounding once to
            // the whole roll.
            int scaled = Count(natural, multiplier);
            if (scaled == natural)
            {
                return drops;
            }
            List<GameObject> result = new List<GameObject>(
                drops.Count - natural + scaled);
            bool added = false;
            for (int index = 0; index < drops.Count; index++)
            {
                if (!IsMarble(drops[index]))
                {
                    result.Add(drops[index]);
                    continue;
                }
                if (!added)
                {
                    for (int copy = 0; copy < scaled; copy++)
                    {
                        // item is the last marble entry found, and it is reused for every copy.
                        result.Add(item);
                    }
                    added = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Called by the rewritten DropResources for each requirement. It returns the scaled amount
        /// only for marble from a natural piece on its owning peer; otherwise it returns the amount
        /// as given.
        /// </summary>
        internal static int ScalePiece(Piece source,
            GameObject item, int amount)
        {
            float multiplier = Multiplier;
            if (multiplier == 1f || amount <= 0 || !source ||
                source.IsPlacedByPlayer() || !IsMarble(item))
            {
                return amount;
            }
            ZNetView view = source.GetComponent<ZNetView>();
            return view && view.IsValid() && view.IsOwner() ? Count(amount, multiplier) : amount;
        }

        /// <summary>
        /// Resolved once by name. Both methods are internal, which is why the NonPublic flag is
        /// used.
        /// </summary>
        private static readonly MethodInfo ScaleList = typeof(MarbleYield)
            .GetMethod(nameof(ScaleRoll), BindingFlags.Static |
                       BindingFlags.NonPublic);
        private static readonly MethodInfo ScaleAmount = typeof(MarbleYield)
            .GetMethod(nameof(ScalePiece), BindingFlags.Static |
                       BindingFlags.NonPublic);

        /// <summary>
        /// After each call to the parameterless DropTable.GetDropList, pushes this and calls
        /// ScaleRoll, which consumes the returned list and leaves its replacement on the stack.
        /// Exactly one such call must be found; zero or several make Harmony fail the patch, with
        /// the count in the message.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewriteRoll(
            IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = new List<CodeInstruction>();
            int rewritten = 0;
            foreach (CodeInstruction instruction in input)
            {
                code.Add(instruction);
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(DropTable) &&
                    method.Name == "GetDropList" &&
                    method.GetParameters().Length == 0)
                {
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Call, ScaleList));
                    rewritten++;
                }
            }
            if (rewritten != 1)
            {
                throw new InvalidOperationException(
                    "Native mining/destruction drop roll changed; Black " +
                    "Marble Yield expected one roll, found " +
                    rewritten + ".");
            }
            return code;
        }

        private static bool Store(CodeInstruction code)
        {
            OpCode op = code.opcode;
            return op == OpCodes.Stloc || op == OpCodes.Stloc_S ||
                op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 ||
                op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3;
        }

        /// <summary>
        /// Maps each store to the matching load. Stloc and Stloc_S both become Ldloc with the same
        /// operand.
        /// </summary>
        private static CodeInstruction Load(CodeInstruction store)
        {
            OpCode op = store.opcode;
            return new CodeInstruction(
                op == OpCodes.Stloc_0 ? OpCodes.Ldloc_0 :
                op == OpCodes.Stloc_1 ? OpCodes.Ldloc_1 :
                op == OpCodes.Stloc_2 ? OpCodes.Ldloc_2 :
                op == OpCodes.Stloc_3 ? OpCodes.Ldloc_3 : OpCodes.Ldloc,
                store.operand);
        }

        /// <summary>
        /// Finds the locals holding a requirement's amount and its item prefab, taking the last
        /// store found for each. It also finds the first read of m_destroyedLootPrefab, which must
        /// be preceded by ldarg.0. The scaling is inserted at that ldarg.0, so later uses of the
        /// amount local see the scaled value.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewritePiece(
            IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            CodeInstruction amountStore = null;
            CodeInstruction prefabStore = null;
            int insert = -1;
            for (int index = 0; index + 1 < code.Count; index++)
            {
                FieldInfo amount = code[index].operand as FieldInfo;
                if (amount != null && amount.DeclaringType == typeof(Piece.Requirement) &&
                    amount.Name == "m_amount" && Store(code[index + 1]))
                {
                    amountStore = code[index + 1];
                }
                MethodInfo prefab = code[index].operand as MethodInfo;
                if (prefab != null && prefab.DeclaringType == typeof(ObjectDB) &&
                    prefab.Name == "GetItemPrefab" && Store(code[index + 1]))
                {
                    prefabStore = code[index + 1];
                }
                if (insert < 0)
                {
                    FieldInfo destroyed = code[index].operand as FieldInfo;
                    if (destroyed != null && destroyed.DeclaringType == typeof(Piece) &&
                        destroyed.Name == "m_destroyedLootPrefab")
                    {
                        insert = index - 1;
                    }
                }
            }
            if (amountStore == null || prefabStore == null || insert < 0 ||
                code[insert].opcode != OpCodes.Ldarg_0)
            {
                throw new InvalidOperationException(
                    "Native Piece.DropResources amount/split pattern " +
                    "changed; Black Marble Yield cannot apply.");
            }
            List<CodeInstruction> output = new List<CodeInstruction>();
            for (int index = 0; index < code.Count; index++)
            {
                if (index == insert)
                {
                    // The copy keeps the original instruction's labels, so jumps to this point
                    // also run the scaling. Its this, together with the prefab and amount, feeds
                    // ScalePiece. The result is stored back into the amount local, and a fresh
                    // ldarg.0 restores the stack the original code expects.
                    output.Add(new CodeInstruction(code[index]));
                    output.Add(Load(prefabStore));
                    output.Add(Load(amountStore));
                    output.Add(new CodeInstruction(OpCodes.Call, ScaleAmount));
                    output.Add(new CodeInstruction(amountStore.opcode,
                        amountStore.operand));
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                }
                else
                {
                    output.Add(code[index]);
                }
            }
            return output;
        }
    }

    /// <summary>
    /// Targets the DamageArea overload taking an int and a HitData. Like the next two patches, it
    /// relies on RewriteRoll finding exactly one drop roll.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "DamageArea",
        new Type[] { typeof(int), typeof(HitData) })]
    internal static class MarbleSectionYield
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return MarbleYield.RewriteRoll(instructions);
        }
    }

    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    internal static class MarbleLegacyYield
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return MarbleYield.RewriteRoll(instructions);
        }
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class MarbleDestroyedYield
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return MarbleYield.RewriteRoll(instructions);
        }
    }

    /// <summary>
    /// Applies ScalePiece to each requirement amount handled by DropResources.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class MarbleStructureYield
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return MarbleYield.RewritePiece(instructions);
        }
    }
}
