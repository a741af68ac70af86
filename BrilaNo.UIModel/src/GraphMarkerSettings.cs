namespace BrilaNo.UIModel
{
    /// <summary>
    /// One saved graph marker: its position on the x axis.
    /// </summary>
    public sealed class GraphMarkerSettings
    {
        public GraphMarkerSettings(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static GraphMarkerSettings FromSession(Sessions.Xml.GraphMarker marker)
        {
            return new GraphMarkerSettings(marker.Value);
        }

        public Sessions.Xml.GraphMarker ToSession()
        {
            return new Sessions.Xml.GraphMarker { Value = Value };
        }
    }
}
