/*
 * Declares four limb values, both arms and both legs, numbered zero through three.
 */
namespace TimelineClones
{
    public enum BonePart
    {
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }
}
