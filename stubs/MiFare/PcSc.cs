// Stand-in for the PC/SC card-reader library's card detection result (MiFare.PcSc.IccDetection).
// The project's code only awaits and holds it, so it carries nothing.
namespace MiFare.PcSc
{
    public struct IccDetection
    {
    }
}
