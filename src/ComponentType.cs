/*
 * Lists six component kinds as a plain enum, numbered from zero in the order written.
 */
namespace Obsaria
{
    public enum ComponentType
    {
        Field,
        Implicit,
        Implicit_2D,
        ScalarVolume,
        VectorVolume,
        General
    }
}
