/*
 * Holds the meter scaling for one reading and converts it to and from its session XML form. The
 * constructor deserializes the stored scale through a visitor. It falls back to full scale when
 * none is stored, or when deserialization throws, in which case the exception is logged. Updating
 * the scale stores it first and then notifies the session data. ToSession rebuilds the XML record
 * from the live reading plus the current scale.
 */
using System;
using System.Threading.Tasks;
using Calrira.Sessions.Xml;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    public class ReadingSetting
    {
        /// <summary>
        /// The creator is stateless, so one instance is shared by all settings.
        /// </summary>
        private static readonly ReadingTypeCreator readingTypeCreator = new ReadingTypeCreator();
        private readonly SessionData sessionData;
        private Scaling scaling;

        public ReadingSetting(SessionData sessionData, UnitKind unitKind, Calrira.Sessions.Xml.ReadingSetting settings)
        {
            this.sessionData = sessionData;
            if (settings.MeterScale != null)
            {
                try
                {
                    scaling = settings.MeterScale.Visit(new ScalingDeserializer(unitKind));
                }
                catch (Exception ex)
                {
                    sessionData.SessionModel.Manager.SystemData.LogHandler.LogException(ex);
                    scaling = new Scaling.FullScale();
                }
            }
            else
            {
                scaling = new Scaling.FullScale();
            }
        }

        public Scaling Scaling => scaling;

        public async Task UpdateMeterScale(Scaling scaling)
        {
            this.scaling = scaling;
            // The field is assigned before notifying so handlers reading Scaling see the new
            // value.
            await sessionData.NotifyReadingScalingChanged(this);
        }
        
        public Calrira.Sessions.Xml.ReadingSetting ToSession(SensorBase sensor, SensorMode mode, Reading reading)
        {
            // XUnit and XUnitKind are set only for array readings and are null otherwise; Type is
            // picked from the reading's subtype through ReadingTypeCreator.
            return new Calrira.Sessions.Xml.ReadingSetting
            {
                ReadingID = reading.ID.ID,
                ReadingName = reading.Name,
                Unit = reading.Unit.ID.ID,
                UnitKind = reading.Unit.UnitKind.ID.ID,
                XUnit = (reading as Reading.DoubleArrayReading)?.XUnit.ID.ID,
                XUnitKind = (reading as Reading.DoubleArrayReading)?.XUnit.UnitKind.ID.ID,
                Type = reading.Visit(readingTypeCreator),
                MeterScale = scaling.Visit(new ScalingSerializer()),
            };
        }

        /// <summary>
        /// Maps each reading subtype to its setting type enum.
        /// </summary>
        private sealed class ReadingTypeCreator : IReadingVisitor<ReadingSettingType>
        {
            public ReadingSettingType VisitDoubleReading(Reading.DoubleReading reading)
            {
                return ReadingSettingType.Double;
            }

            public ReadingSettingType VisitDoubleArrayReading(Reading.DoubleArrayReading reading)
            {
                return ReadingSettingType.DoubleArray;
            }

            public ReadingSettingType VisitStringReading(Reading.StringReading reading)
            {
                return ReadingSettingType.String;
            }
        }
    }
}
