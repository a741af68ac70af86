/*
 * Converts a scaling between the sensor library's Scaling cases and the session XML setting types,
 * using a visitor for each direction. Automatic and full scale carry no data; custom carries max,
 * min and a unit stored by its ID.
 */
using Calrira.SensorLibrary;
using Calrira.Sessions.Xml;

namespace BrilaNo.UIModel
{
    internal class ScalingSerializer : IScalingVisitor<ScalingSetting>
    {
        public ScalingSetting VisitAutomatic(Scaling.Automatic scaling) =>
            new Calrira.Sessions.Xml.ScalingSettingAutomatic();

        public ScalingSetting VisitFullScale(Scaling.FullScale scaling) =>
            new Calrira.Sessions.Xml.ScalingSettingFullScale();

        public ScalingSetting VisitCustom(Scaling.Custom scaling) =>
            new Calrira.Sessions.Xml.ScalingSettingCustom()
            {
                Max = scaling.Max,
                Min = scaling.Min,
                Unit = scaling.Unit.ID.ID,
            };
    }

    internal class ScalingDeserializer : IScalingSettingVisitor<Scaling>
    {
        /// <summary>
        /// Needed only to turn a stored unit ID back into a unit of this kind.
        /// </summary>
        private readonly UnitKind unitKind;

        public ScalingDeserializer(UnitKind unitKind)
        {
            this.unitKind = unitKind;
        }

        public Scaling VisitAutomaticScaling(ScalingSettingAutomatic scaling) =>
            new Scaling.Automatic();

        public Scaling VisitFullScale(ScalingSettingFullScale scaling) =>
            new Scaling.FullScale();

        /// <summary>
        /// The unit is looked up by the stored ID within the unit kind given to the constructor.
        /// </summary>
        public Scaling VisitCustomScale(ScalingSettingCustom scaling) =>
            new Scaling.Custom(
                scaling.Max, scaling.Min, this.unitKind.FindUnit(new UnitID(scaling.Unit)));
    }
}
