/*
 * Terrain queries by world XZ: rock height, ash depth and surface, normalized elevation, plus the
 * ash material and world bounds.
 */
using UnityEngine;

namespace Cinder
{
    public interface ITerrain
    {
        float SampleRockHeight(float x, float z);
        float SampleAshDepth(float x, float z);
        float SampleAshSurface(float x, float z);
        float SampleElevation01(float x, float z);
        Material AshMaterial { get; }
        Bounds WorldBounds { get; }
    }
}
