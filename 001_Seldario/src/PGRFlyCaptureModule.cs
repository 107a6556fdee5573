/*
 * Declares an empty internal class, PGRFlyCaptureModule, without members.
 */
namespace Seldario
{
    class PGRFlyCaptureModule
    {
    }
}
