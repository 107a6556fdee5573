/*
 * Adds an integer value count to the data filter description.
 */
namespace Seldario
{
    public class AverageFilterDesc : DataFilterDesc
    {
        public int numOfValues;
    }
}
