// Stand-in for the Unity engine: animation curves and colour gradients. The client only hands
// them to renderers and particle systems, which draw nothing here, so they keep no keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    [Serializable]
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve();
    }

    [Serializable]
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    [Serializable]
    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }
}
