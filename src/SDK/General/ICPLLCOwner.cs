/*
 * The owner of a button list: it gives the cover type the list is drawn with.
 */
namespace SOLNOTEC.SDK.General
{
    public interface ICPLLCOwner
    {
        int coverType { get; }
    }
}
