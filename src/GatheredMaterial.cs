namespace Cinder
{
    /// <summary>
    /// Kinds of material that can be gathered.
    /// </summary>
    public enum GatheredMaterial
    {
        Crystal,
        Felt,
        Brine
    }
}
