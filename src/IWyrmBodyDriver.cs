/*
 * Read-only wyrm values for body driving: exertion, stage scale, jaw opening, charge and rings
 * lost.
 */
namespace Cinder
{
    public interface IWyrmBodyDriver
    {
        float Exertion01 { get; }
        float StageScale01 { get; }
        float JawOpen01 { get; }
        float Charge01 { get; }
        int BodyRingsLost { get; }
    }
}
