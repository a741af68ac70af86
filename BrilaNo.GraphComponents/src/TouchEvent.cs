namespace BrilaNo.GraphComponents
{
    public enum TouchEventAction
    {
        Down,
        Up,
        Move
    }

    /// <summary>
    /// One touch input: what happened, and the positions of the pointers still down, keyed by
    /// pointer id.
    /// </summary>
    public class TouchEvent
    {
        public TouchEvent(TouchEventAction action, IInputPositionDictionary positions)
        {
            Action = action;
            Positions = positions;
        }

        public TouchEventAction Action { get; }
        public IInputPositionDictionary Positions { get; }
    }
}
