/*
 * Signals a unit that could not be found and keeps only the identifier's string, taken from either
 * a UnitID or a UnitKindID. The message text is rebuilt from that string each time it is read.
 */
using System;

namespace Calrira.SensorLibrary
{
    public sealed class UnitNotFoundException : Exception
    {
        public UnitNotFoundException(UnitID id)
        {
            ID = id.ID;
        }

        /// <summary>
        /// Passing a null message to the base class still gives a readable message, because Message
        /// is overridden below.
        /// </summary>
        public UnitNotFoundException(UnitID id, Exception innerException) : base(null, innerException)
        {
            ID = id.ID;
        }

        public UnitNotFoundException(UnitKindID id)
        {
            ID = id.ID;
        }

        public UnitNotFoundException(UnitKindID id, Exception innerException) : base(null, innerException)
        {
            ID = id.ID;
        }

        public string ID
        {
            get;
        }

        public override string Message
        {
            get
            {
                // Only the string is stored, so the message does not show whether a unit ID or a
                // kind ID was missing.
                return $"Could not find unit. ID = {ID}.";
            }
        }
    }
}
