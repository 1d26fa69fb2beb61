/*
 * Records salvage incidents by wrapping game methods with Harmony prefix and postfix pairs. Each
 * prefix takes a snapshot before the original runs and passes it through Harmony's __state. The
 * postfix compares that snapshot with the state afterwards and reports to the shift in
 * Plugin.Instance.Active. Damage and shatter hooks report item value lost, death and revive hooks
 * report changes to the down flag, run-stat hooks report haul credited, and level-change hooks
 * close the shift. A report is dropped when no shift is active, and Install must run before any
 * hook fires, since the hooks read private game fields through the references it sets.
 */
using System;
using HarmonyLib;
using Photon.Pun;

namespace ShiftSlip;

internal static class GameHooks
{
    /// <summary>
    /// References into private game fields, bound by name in Install; every hook reads through
    /// them, so they stay null until Install has run.
    /// </summary>
    private static AccessTools.FieldRef<ValuableObject, float> dollarValue;
    private static AccessTools.FieldRef<ValuableObject, bool> committed;
    private static AccessTools.FieldRef<PlayerAvatar, bool> isDown;

    internal static void Install(Harmony harmony)
    {
        // Bound before any patch is applied, so no hook can fire while these are still null.
        dollarValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        committed = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");
        isDown = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

        Patch<PhysGrabObjectImpactDetector>(harmony, nameof(PhysGrabObjectImpactDetector.BreakRPC),
            nameof(DamageBefore), nameof(DamageAfter));
        Patch<PhysGrabObjectImpactDetector>(harmony, nameof(PhysGrabObjectImpactDetector.DestroyObjectRPC),
            nameof(ShatterBefore), nameof(ShatterAfter));
        // Death and revive share one prefix and postfix pair; the postfix works out the transition
        // from the before and after values of the same flag.
        Patch<PlayerAvatar>(harmony, nameof(PlayerAvatar.PlayerDeathRPC), nameof(CrewBefore), nameof(CrewAfter));
        Patch<PlayerAvatar>(harmony, nameof(PlayerAvatar.ReviveRPC), nameof(CrewBefore), nameof(CrewAfter));
        Patch<PunManager>(harmony, nameof(PunManager.SetRunStatSet), nameof(BankBefore), nameof(BankAfter));
        Patch<PunManager>(harmony, nameof(PunManager.SetRunStatRPC), nameof(BankBefore), nameof(BankAfter));
        Patch<RunManager>(harmony, nameof(RunManager.ChangeLevel), nameof(LevelBefore), nameof(LevelAfter));
        // UpdateLevel shares the prefix with ChangeLevel but uses a postfix that has no
        // master-client check.
        Patch<RunManager>(harmony, nameof(RunManager.UpdateLevel), nameof(LevelBefore), nameof(RemoteLevelAfter));
    }

    /// <summary>
    /// Throws MissingMethodException when the type itself declares no method by that name;
    /// AccessTools.DeclaredMethod ignores inherited methods. Plugin.Awake catches the exception and
    /// removes every patch applied so far.
    /// </summary>
    private static void Patch<T>(Harmony harmony, string target, string prefix, string postfix)
    {
        var original = AccessTools.DeclaredMethod(typeof(T), target);
        if (original == null)
        {
            throw new MissingMethodException(typeof(T).Name, target);
        }

        harmony.Patch(
            original,
            prefix: new HarmonyMethod(typeof(GameHooks), prefix),
            postfix: new HarmonyMethod(typeof(GameHooks), postfix));
    }

    /// <summary>
    /// Converts a game dollar float to whole dollars: NaN and non-positive values become 0, and
    /// other values are truncated toward zero and capped at int.MaxValue. For example, 1234.9 gives
    /// 1234, -5 gives 0 and 3e10 gives 2147483647.
    /// </summary>
    private static int Dollars(float value)
    {
        return float.IsNaN(value) || value <= 0 ? 0 : (int)Math.Min(int.MaxValue, (double)value);
    }

    /// <summary>
    /// A prefix's snapshot of an item's value, identity and label. A default instance has a null
    /// Shift, which every postfix treats as nothing to report.
    /// </summary>
    private readonly struct LossState
    {
        internal LossState(Shift shift, ValuableObject item)
        {
            Shift = shift;
            Item = item;
            // Read here, before the original method runs, so the postfix can compare it with the
            // value afterwards.
            Value = Dollars(dollarValue(item));
            Key = item.GetInstanceID();
            Label = ReceiptText.ItemName(item.name);
        }

        internal Shift Shift { get; }
        internal ValuableObject Item { get; }
        internal int Value { get; }
        internal int Key { get; }
        internal string Label { get; }
    }

    /// <summary>
    /// Returns default when there is no active shift, the component has no ValuableObject, or the
    /// item is already committed to extraction, so such items never count as losses. The item check
    /// uses Unity's bool conversion, which is also false for destroyed objects.
    /// </summary>
    private static LossState CaptureLoss(PhysGrabObjectImpactDetector detector)
    {
        var shift = Plugin.Instance?.Active;
        if (shift == null)
        {
            return default;
        }

        var item = detector.GetComponent<ValuableObject>();
        return item && !committed(item) ? new LossState(shift, item) : default;
    }

    /// <summary>
    /// Captures only when BreakRPC's fourth argument is true. The snapshot is dropped again when
    /// the object has no PhysGrabObject or is already dead, so damage to a dead object is not
    /// counted.
    /// </summary>
    private static void DamageBefore(PhysGrabObjectImpactDetector __instance, bool __3, out LossState __state)
    {
        __state = __3 ? CaptureLoss(__instance) : default;
        if (__state.Shift != null)
        {
            var physics = __instance.GetComponent<PhysGrabObject>();
            if (!physics || physics.dead)
            {
                __state = default;
            }
        }
    }

    private static void DamageAfter(LossState __state)
    {
        if (__state.Shift == null)
        {
            return;
        }

        // The loss is the drop in value across the call: 500 before and 380 after reports 120,
        // with the shattered flag false.
        var remaining = Dollars(dollarValue(__state.Item));
        __state.Shift.Loss(__state.Key, __state.Label, __state.Value - remaining, false, Plugin.Now);
    }

    private static void ShatterBefore(
        PhysGrabObjectImpactDetector __instance,
        PhotonMessageInfo __1,
        out LossState __state)
    {
        // In multiplayer the destroy counts only when the second argument's Sender is the master
        // client; in single player it always counts.
        __state = !SemiFunc.IsMultiplayer() || __1.Sender == PhotonNetwork.MasterClient
            ? CaptureLoss(__instance)
            : default;
    }

    private static void ShatterAfter(PhysGrabObjectImpactDetector __instance, LossState __state)
    {
        if (__state.Shift == null)
        {
            return;
        }

        var physics = __instance.GetComponent<PhysGrabObject>();
        // The full value captured before the call is reported as a shattered loss, and only when
        // the object ended up dead.
        if (physics && physics.dead)
        {
            __state.Shift.Loss(__state.Key, __state.Label, __state.Value, true, Plugin.Now);
        }
    }

    /// <summary>
    /// Serves both death and revive: the prefix keeps the down flag from before the call, and the
    /// postfix passes the new and old flags to Crew, keyed by the avatar's instance id.
    /// </summary>
    private static void CrewBefore(PlayerAvatar __instance, out bool __state)
    {
        __state = isDown(__instance);
    }

    private static void CrewAfter(PlayerAvatar __instance, bool __state)
    {
        Plugin.Instance?.Active?.Crew(__instance.GetInstanceID(), isDown(__instance), __state, Plugin.Now);
    }

    private readonly struct BankState
    {
        internal BankState(Shift shift, int before)
        {
            Shift = shift;
            Before = before;
        }

        internal Shift Shift { get; }
        internal int Before { get; }
    }

    /// <summary>
    /// Tracks only the "totalHaul" stat, and only when a shift is active and StatsManager exists,
    /// because the haul total is read from it before and after the call.
    /// </summary>
    private static void BankBefore(string __0, out BankState __state)
    {
        var shift = Plugin.Instance?.Active;
        __state = __0 == "totalHaul" && shift != null && StatsManager.instance
            ? new BankState(shift, SemiFunc.StatGetRunTotalHaul())
            : default;
    }

    private static void BankAfter(BankState __state)
    {
        if (__state.Shift == null)
        {
            return;
        }

        // Shift.CreditDollars turns the before and after haul totals into the amount credited,
        // which is then banked at the current time.
        var paid = Shift.CreditDollars(__state.Before, SemiFunc.StatGetRunTotalHaul());
        __state.Shift.Bank(paid, Plugin.Now);
    }

    /// <summary>
    /// Shared by ChangeLevel and UpdateLevel; it remembers which shift was active when the level
    /// change began.
    /// </summary>
    private static void LevelBefore(out Shift __state)
    {
        __state = Plugin.Instance?.Active;
    }

    private static void LevelAfter(RunManager __instance, bool __0, bool __1, Shift __state)
    {
        var plugin = Plugin.Instance;
        // Skipped when the remembered shift is no longer the active one, so a newer shift started
        // during the call is not finished by mistake. Only the master client or single player
        // decides the outcome here.
        if (__state == null || plugin?.Active != __state || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // A true second argument always ends Wiped. Otherwise a true first argument with
        // levelsCompleted at least the shift's floor ends Cleared: floor 3 with levelsCompleted 3
        // is Cleared, while levelsCompleted 2 ends Interrupted.
        if (__1)
        {
            plugin.Finish(ShiftEnd.Wiped);
        }
        else if (__instance.levelsCompleted >= __state.Floor && __0)
        {
            plugin.Finish(ShiftEnd.Cleared);
        }
        else
        {
            plugin.Finish(ShiftEnd.Interrupted);
        }
    }

    /// <summary>
    /// Runs on any client, since there is no master-client check. Shift.RemoteOutcome picks the end
    /// from the floor, the second and third arguments, and whether the new current level is an
    /// arena.
    /// </summary>
    private static void RemoteLevelAfter(RunManager __instance, int __1, bool __2, Shift __state)
    {
        var plugin = Plugin.Instance;
        if (__state == null || plugin?.Active != __state)
        {
            return;
        }

        var arena = SemiFunc.IsLevelArena(__instance.levelCurrent);
        plugin.Finish(Shift.RemoteOutcome(__state.Floor, __1, __2, arena));
    }
}
