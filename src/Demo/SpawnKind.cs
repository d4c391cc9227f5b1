/*
 * Seven kinds of demo spawn, each a case in DemoSpawns.Spawn.
 */
using UnityEngine;

namespace Cinder.Demo
{
    public enum SpawnKind
    {
        CrawlerCrew,
        Flyer,
        Rig,
        Convoy,
        LakePlatform,
        RivalAtStage,
        Turrets
    }
}
