/*
 * Names the four body regions a hit can land on.
 */
using UnityEngine;

namespace Cinder
{
    public enum BodyZone
    {
        Head,
        Neck,
        Trunk,
        Tail
    }
}
