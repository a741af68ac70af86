using System.Collections.Generic;

namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// A pointer position in canvas pixels.
    /// </summary>
    public readonly record struct InputPosition(float X, float Y);

    /// <summary>
    /// Pointer positions keyed by pointer id; GetKeyAt/GetValueAt read them in pointer order.
    /// </summary>
    public interface IInputPositionDictionary : IReadOnlyDictionary<int, InputPosition>
    {
        int GetKeyAt(int index);
        InputPosition GetValueAt(int index);
    }
}
