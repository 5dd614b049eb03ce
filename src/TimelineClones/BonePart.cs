/*
 * Four limb identifiers, one for each arm and leg, valued 0 to 3.
 */
namespace TimelineClones
{
    /// <summary>Which limb the Broken Bones menu breaks.</summary>
    public enum BonePart
    {
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }
}
