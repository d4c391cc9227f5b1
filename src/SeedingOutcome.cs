/*
 * Plain result holder: a water share plus soil and water cell lists that start empty rather than
 * null.
 */
using System.Collections.Generic;

namespace Cinder
{
    public sealed class SeedingOutcome
    {
        public float WaterShare01;
        public List<RunPersistence.SoilCell> Soil = new List<RunPersistence.SoilCell>();
        public List<RunPersistence.WaterCell> Water = new List<RunPersistence.WaterCell>();
    }
}
