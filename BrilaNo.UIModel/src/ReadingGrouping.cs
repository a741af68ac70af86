/*
 * Groups an ordered sequence of readings and merges groups of the same shape into lists. Readings
 * are cut into runs of adjacent items whose IDs end in the same trailing number, or in no number.
 * Runs without a number are then split into one-reading groups. Groups are bucketed by their IDs
 * with the number removed, and each bucket becomes one GroupList, named from its first member and
 * placed in the order its first group appeared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    internal static class ReadingGrouping
    {
        /// <summary>
        /// Readings meant to share a group must be adjacent in the input; evaluation is deferred
        /// until the result is enumerated.
        /// </summary>
        public static IEnumerable<GroupList> FindGroups(IEnumerable<Reading> readings)
        {
            return CombineGroupLists(GroupListBuilder(readings));
        }
        
        private static IEnumerable<GroupList> CombineGroupLists(IEnumerable<GroupBuilder> allGroups)
        {
            // The key is the sequence of number-stripped IDs, so runs speed1,torque1 and
            // speed2,torque2 share the key [speed, torque]; every group without a number gets a
            // null key, so those groups all share one bucket.
            return allGroups
                .Select((GroupBuilder group, int index) => new { group, index })
                .GroupBy(groupPair => groupPair.group.IDNumber.HasValue ? groupPair.group.Readings.Select(readingPair => readingPair.Item2) : null,
                    new SequenceComparer<string>())
                .Select(groups =>
                {
                    var group = groups.First().group;
                    GroupList groupList;
                    // Example: single readings 'Left Power' (pwr1) and 'Right Power' (pwr2) share
                    // a bucket; a one-reading group's prefix is its whole name, so the common
                    // suffix is ' Power', the prefixes become 'Left' and 'Right', and ' Power' is
                    // the only reading name.
                    if (group.IDNumber.HasValue &&
                        !group.Readings.Skip(1).Any())
                    {
                        var commonSuffix = groups
                            .Select(groupPair => groupPair.group.Prefix)
                            .Aggregate(FindCommonSuffix);
                        var subGroups = groups
                            .Select(groupPair => new GroupBuilder(
                                groupPair.group.IDNumber,
                                groupPair.group.Prefix.Substring(0, groupPair.group.Prefix.Length - commonSuffix.Length).Trim(),
                                groupPair.group.Readings)
                                .ToGroup());
                        groupList = new GroupList(subGroups, new[] { commonSuffix });
                    }
                    else
                    {
                        // Reading names come from the first group only; for the bucket of groups
                        // without a number the prefix is the whole name, so this yields one empty
                        // name.
                        groupList = new GroupList(groups.Select(pair => pair.group.ToGroup()), FindGroupReadingNames(group));
                    }
                    // Each list sits at the smallest input index in its bucket.
                    return new
                    {
                        groupList,
                        index = groups.Min(pair => pair.index),
                    };
                })
                .OrderBy(pair => pair.index)
                .Select(pair => pair.groupList);
        }

        private static IEnumerable<string> FindGroupReadingNames(GroupBuilder group)
        {
            // E.g. prefix 'Motor 1 ' and name 'Motor 1 Speed' give 'Speed'.
            return group.Readings.Select(pair => pair.Item1.Name.Substring(group.Prefix.Length).Trim());
        }

        private static IEnumerable<GroupBuilder> GroupListBuilder(IEnumerable<Reading> readings)
        {
            return ReadingsToGroups(readings)
                .SelectMany(TransposeNoIDGroups);
        }
        
        /// <summary>
        /// A run ends whenever the trailing number changes, including a change to or from null; the
        /// rest of the ID is not compared, so temp1 followed by volt1 stays in one run.
        /// </summary>
        private static IEnumerable<GroupBuilder> ReadingsToGroups(IEnumerable<Reading> readings)
        {
            var readingsWithID = new List<Tuple<Reading, string>>();
            int? groupIdNum = null;
            foreach (var reading in readings)
            {
                string idNoNum;
                int? idNum;
                ExtractIDPostfixNumber(reading.ID.ID, out idNoNum, out idNum);

                if (idNum != groupIdNum &&
                    readingsWithID.Count > 0)
                {
                    yield return new GroupBuilder(groupIdNum, FindGroupPrefix(readingsWithID), readingsWithID);
                    // A new list is needed rather than Clear, since the yielded builder still
                    // holds the old one.
                    readingsWithID = new List<Tuple<Reading, string>>();
                }
                groupIdNum = idNum;
                readingsWithID.Add(Tuple.Create(reading, idNoNum));
            }
            // Flushes the last run; empty input yields nothing.
            if (readingsWithID.Count > 0)
            {
                yield return new GroupBuilder(groupIdNum, FindGroupPrefix(readingsWithID), readingsWithID);
            }
        }

        /// <summary>
        /// Numbered runs pass through unchanged; a run without a number becomes one group per
        /// reading, each with its full name as prefix.
        /// </summary>
        private static IEnumerable<GroupBuilder> TransposeNoIDGroups(GroupBuilder group)
        {
            return group.IDNumber.HasValue ?
                new[] { group } :
                group.Readings.Select(reading => new GroupBuilder(null, reading.Item1.Name, new[] { reading }));
        }

        private static void ExtractIDPostfixNumber(string id, out string idNoNum, out int? idNum)
        {
            // Only trailing digits are taken: 'temp12' gives '12' and 'temp' gives ''. An empty
            // string, or one that overflows Int32, fails TryParse, leaving the whole ID and a null
            // number.
            var numStr = new string(id.ToCharArray().Reverse().TakeWhile(Char.IsDigit).Reverse().ToArray());
            int num;
            if (Int32.TryParse(numStr, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
            {
                idNoNum = id.Substring(0, id.Length - numStr.Length);
                idNum = num;
            }
            else
            {
                idNoNum = id;
                idNum = null;
            }
        }

        private static string FindGroupPrefix(IEnumerable<Tuple<Reading, string>> readings)
        {
            return readings
                .Select(pair => pair.Item1.Name)
                .Aggregate(FindCommonPrefix);
        }

        /// <summary>
        /// Characters are matched by ordinal equality, and matching stops at the end of the shorter
        /// string.
        /// </summary>
        private static string FindCommonPrefix(string s1, string s2)
        {
            return new string(s1.ToCharArray()
                .Zip(s2.ToCharArray(), Tuple.Create)
                .TakeWhile(pair => pair.Item1 == pair.Item2)
                .Select(pair => pair.Item1)
                .ToArray());
        }

        private static string FindCommonSuffix(string s1, string s2)
        {
            return new string(FindCommonPrefix(new string(s1.ToCharArray().Reverse().ToArray()), new string(s2.ToCharArray().Reverse().ToArray())).ToCharArray().Reverse().ToArray());
        }

        /// <summary>
        /// Pairs each reading with its number-stripped ID, which feeds the bucketing key.
        /// </summary>
        private struct GroupBuilder
        {
            public GroupBuilder(int? idNumber, string prefix, IEnumerable<Tuple<Reading, string>> readings) : this()
            {
                IDNumber = idNumber;
                Prefix = prefix;
                Readings = readings;
            }

            public int? IDNumber { get; }
            public string Prefix { get; }
            public IEnumerable<Tuple<Reading, string>> Readings { get; }

            public Group ToGroup()
            {
                return new Group(IDNumber, Prefix, Readings.Select(pair => pair.Item1));
            }
        }

        public struct Group
        {
            public Group(int? idNumber, string prefix, IEnumerable<Reading> readings) : this()
            {
                IDNumber = idNumber;
                Prefix = prefix;
                Readings = readings;
            }

            public int? IDNumber { get; }
            public string Prefix { get; }
            public IEnumerable<Reading> Readings { get; }
        }

        public struct GroupList
        {
            public GroupList(IEnumerable<Group> groups, IEnumerable<string> readingNames) : this()
            {
                Groups = groups;
                ReadingNames = readingNames;
            }

            public IEnumerable<Group> Groups { get; }
            public IEnumerable<string> ReadingNames { get; }
        }

        private class SequenceComparer<T> : IEqualityComparer<IEnumerable<T>>
        {
            private readonly IEqualityComparer<T> elementComparer;

            public SequenceComparer()
            {
                elementComparer = EqualityComparer<T>.Default;
            }

            public SequenceComparer(IEqualityComparer<T> elementComparer)
            {
                this.elementComparer = elementComparer;
            }

            public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return x.SequenceEqual(y, elementComparer);
            }

            /// <summary>
            /// Every key hashes alike, so Equals alone decides bucketing; two null keys count as
            /// equal there.
            /// </summary>
            public int GetHashCode(IEnumerable<T> obj)
            {
                return 0;
            }
        }
    }
}
