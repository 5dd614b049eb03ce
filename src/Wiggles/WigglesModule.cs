using HarmonyLib;
using MelonLoader;

namespace Wiggles;

/// <summary>
/// What a Wiggles module is: a feature that the host mod starts and drives through the
/// same lifecycle calls a MelonMod gets.
/// </summary>
public abstract class WigglesModule
{
    /// <summary>The name used for the module's logger and menu page.</summary>
    public abstract string Name { get; }

    /// <summary>
    /// The host sets these before OnInitializeMelon, so modules share the host's logger and Harmony
    /// instance.
    /// </summary>
    public MelonLogger.Instance LoggerInstance { get; internal set; }

    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

    /// <summary>The mods the loader has loaded so far.</summary>
    public static System.Collections.Generic.IReadOnlyList<MelonBase> RegisteredMelons => MelonBase.RegisteredMelons;

    /// <summary>
    /// Called in the same order as the host's own MelonMod callbacks; every override is optional.
    /// </summary>
    public virtual void OnInitializeMelon() { }

    public virtual void OnLateInitializeMelon() { }

    public virtual void OnUpdate() { }

    public virtual void OnFixedUpdate() { }

    public virtual void OnLateUpdate() { }

    protected WigglesModule() { }
}
