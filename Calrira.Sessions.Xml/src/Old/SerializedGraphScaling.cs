/*
 * Picks a ScalingSetting from the class-name string in the loader attribute: automatic, full-scale
 * or custom. Any other or missing loader falls back to automatic.
 */
using System.Xml.Serialization;

namespace Calrira.Sessions.Xml.Old
{
    public sealed class SerializedGraphScaling
    {
        [XmlAttribute("loader")]
        public string Loader { get; set; }

        [XmlElement("maximum")]
        public double? Maximum { get; set; }

        public ScalingSetting Upgrade(string graphUnit)
        {
            switch (Loader)
            {
                case "com.velnoria.brilano.android.graphing.GraphScaling$Automatic$":
                    return new ScalingSettingAutomatic();
                case "com.velnoria.brilano.android.graphing.GraphScaling$FullScale$":
                    return new ScalingSettingFullScale();
                case "com.velnoria.brilano.android.graphing.GraphScaling$Custom$":
                    // Custom scaling runs from 0 up to the stored maximum, in the unit the caller
                    // passes in; Maximum.Value throws InvalidOperationException when the maximum
                    // element was absent.
                    return new ScalingSettingCustom
                    {
                        Unit = graphUnit,
                        Max = (decimal) Maximum.Value,
                        Min = 0m,
                    };
                default:
                    return new ScalingSettingAutomatic();
            }
        }
    }
}
