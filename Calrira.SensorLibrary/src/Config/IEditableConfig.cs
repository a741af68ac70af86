/*
 * Extends IConfig so the value can be written to and read from a string in a given unit, with
 * visitor dispatch.
 */
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Config
{
    public interface IEditableConfig : IConfig
    {
        string SerializeValue(NumUnit unit);
        Task DeserializeValue(string value, NumUnit unit);
        T Visit<T>(IEditableConfigVisitor<T> visitor);
    }
}
