namespace Cinder
{
    /// <summary>
    /// Kinds of material that can be gathered.
    /// </summary>
    public enum GatheredMaterial
    {
        Crystal,
        Felt,
        Brine,
        /// <summary>No material: a slot with no gathering site behind it. Last, so the three kinds
        /// keep their values.</summary>
        None
    }
}
