/*
 * Holds an ordering of reading IDs, loaded from session strings and replaceable at runtime, and
 * answers position lookups so readings can be sorted. Replacing the order notifies the session
 * data. ToSession writes back only the IDs present in a given mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    public class ReadingOrder
    {
        private readonly List<ReadingID> readingIDs = new List<ReadingID>();
        private readonly Dictionary<ReadingID, int> readingIDIndexes = new Dictionary<ReadingID, int>(ReadingIDComparer.Instance);
        private readonly SessionData sessionData;

        public ReadingOrder(SessionData sessionData, List<string> sessionReadingOrder)
        {
            this.sessionData = sessionData;
            readingIDs.AddRange(sessionReadingOrder.Select(readingStr => new ReadingID(readingStr)));
            for (int i = 0; i < readingIDs.Count; i++)
            {
                // Add throws on an ID that repeats under ReadingIDComparer, so the session list
                // must not contain duplicates.
                readingIDIndexes.Add(readingIDs[i], i);
            }
        }

        public int FindReadingOrder(ReadingID reading)
        {
            var order = readingIDs.FindIndex(reading.Equals);
            // Unknown IDs get Int32.MaxValue so they sort after every listed one.
            if (order < 0)
            {
                order = Int32.MaxValue;
            }
            return order;
        }

        public async Task UpdateReadingOrder(IEnumerable<ReadingID> readings)
        {
            readingIDs.Clear();
            readingIDIndexes.Clear();
            readingIDs.AddRange(readings);
            for (var i = 0; i < readingIDs.Count; i++)
            {
                readingIDIndexes.Add(readingIDs[i],i);
            }
            // The notification follows the rebuild so listeners see the new order.
            await sessionData.NotifySessionReadingOrderChanged(readingIDs);
        }

        public List<string> ToSession(SensorBase sensor, SensorMode mode)
        {
            // Keeps the list order and drops IDs that match none of the mode's readings.
            return readingIDs.Where(id => mode.Readings.Any(reading => reading.ID == id)).Select(id => id.ID).ToList();
        }
    }
}
