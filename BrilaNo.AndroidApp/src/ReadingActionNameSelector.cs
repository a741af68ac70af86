/*
 * Names a reading action by its own Name property, unchanged.
 */
using BrilaNo.UIModel;

namespace BrilaNo.AndroidApp
{
    class ReadingActionNameSelector : INameSelector<IReadingActionModel>
    {
        public string GetName(IReadingActionModel item)
        {
            return item.Name;
        }
    }
}
