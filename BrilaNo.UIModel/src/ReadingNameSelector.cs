/*
 * Returns each reading's Name as its name for INameSelector.
 */
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    internal class ReadingNameSelector : INameSelector<Reading>
    {
        public string GetName(Reading item)
        {
            return item.Name;
        }
    }
}
