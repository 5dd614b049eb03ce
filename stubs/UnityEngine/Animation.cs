// Stand-in for UnityEngine: Animator, whose humanoid bones are the descendant transforms named after the
// HumanBodyBones values ("Hips", "LeftUpperArm", ...). It plays no animation.
using System;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55,
    }

    public class Animator : Behaviour
    {
        /// <summary>A humanoid rig: one with a "Hips" bone below it.</summary>
        public bool isHuman => FindBone(transform, nameof(HumanBodyBones.Hips)) != null;

        /// <summary>The first descendant (inactive ones included, depth-first) named as the bone; null when none is.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < HumanBodyBones.Hips || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            // In this stub a bone is whichever descendant carries the bone's name, unlike Unity,
            // where GetBoneTransform resolves bones through the Animator's humanoid Avatar mapping
            // and returns null when the Animator is not humanoid, whatever its children are named.
            return FindBone(transform, humanBoneId.ToString());
        }

        private static Transform FindBone(Transform t, string name)
        {
            if (t == null) return null;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.gameObject.name == name) return child;
                Transform found = FindBone(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
