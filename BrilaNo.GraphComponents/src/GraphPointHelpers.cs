namespace BrilaNo.GraphComponents
{
    /// <summary>
    /// Maps axis values to pixels inside the graph rect and back. X grows to the right from Start;
    /// Y is measured down from the top, where End lies.
    /// </summary>
    public static class GraphPointHelpers
    {
        public static double PointXValue(double value, AxisRange range, double width)
        {
            return (value - range.Start) / (range.End - range.Start) * width;
        }

        public static double PointYValue(double value, AxisRange range, double height)
        {
            return (range.End - value) / (range.End - range.Start) * height;
        }

        public static double ValueFromPointX(double px, AxisRange range, double width)
        {
            return range.Start + px / width * (range.End - range.Start);
        }

        public static double ValueFromPointY(double py, AxisRange range, double height)
        {
            return range.End - py / height * (range.End - range.Start);
        }
    }
}
