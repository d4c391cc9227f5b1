// A stand-in for the Unity engine: the points of the stand-in's player loop where the other parts of the
// stand-in (physics, cameras, audio) do their per-frame work. A part registers from its type's static
// constructor, which runs before the first object of that type exists.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class EngineHooks
    {
        // Called after each FixedUpdate step with the fixed delta time: rigidbodies, then trigger messages.
        internal static readonly List<Action<float>> FixedSteps = new List<Action<float>>();
        // Called after LateUpdate, once a frame: the stand-in renderer (camera render events).
        internal static readonly List<Action> Renders = new List<Action>();
        // Called once a frame after Update, with the frame's scaled and unscaled delta time: audio clocks and the like.
        internal static readonly List<Action<float, float>> Frames = new List<Action<float, float>>();
    }
}
