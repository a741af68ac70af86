/*
 * Quality of a reading, from normal to alarm.
 */
namespace Calrira.SensorLibrary
{
    public enum ReadingStatus
    {
        /// <summary>
        /// As the first member, Normal has value 0 and so is the enum's default value.
        /// </summary>
        Normal,
        Questionable,
        Alarm
    }
}
