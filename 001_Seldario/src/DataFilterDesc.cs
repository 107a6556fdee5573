/*
 * Base filter description with only an id and a class name.
 */
namespace Seldario
{
    public class DataFilterDesc
    {
        public int id;

        public string className;
    }
}
