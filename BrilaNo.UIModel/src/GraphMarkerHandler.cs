/*
 * Keeps a set of graph markers, each at an X position, and under each marker one row per selected
 * reading showing that reading's Y value at the marker's X. Markers and their reading rows are
 * exposed to the UI as one flat observable list in which each marker is followed by its reading
 * rows. Init loads markers from Settings, the add action appends one at NewMarkerPosition, and
 * each marker's delete action removes it; after an add or delete the marker positions are written
 * back through UpdateMarkerSettings. Moving a marker recomputes its rows and raises
 * MarkerValuesUpdated, while structural changes raise MarkersUpdated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    using IGraphMarker = IGraphXYMarker;
    using System.Collections.ObjectModel;
    using Calrira.Utilities;

    internal abstract class GraphMarkerHandler
    {
        /// <summary>
        /// A single marker acts both as a row in the flat list and as the X marker drawn on the
        /// graph.
        /// </summary>
        public sealed class MarkerListEntry : IListEntry<ISensorView>, IGraphMarker, INotifyPropertyChanged
        {
            private readonly GraphMarkerHandler parent;
            /// <summary>
            /// This is set once at creation to the marker count plus one, so the third marker added
            /// to an empty list gets 3, and it is not renumbered afterwards.
            /// </summary>
            private readonly int markerId;
            private double value;

            /// <summary>
            /// The list holds one entry per selected reading, in selectedReadings order, and it is
            /// refilled by RebuildMarkerReadings.
            /// </summary>
            public List<MarkerValueListEntry> ReadingEntries { get; } = new List<MarkerValueListEntry>();

            public MarkerListEntry(GraphMarkerHandler parent, int markerId, double value)
            {
                this.parent = parent;
                this.markerId = markerId;
                this.value = value;

                // Deleting the marker is the only row action it offers.
                Actions = new IListEntryActionModel<ISensorView>[]
                {
                    new DeleteMarkerAction(this)
                };
            }

            public double Value {
                get => value;
                // The setter does nothing when the value is unchanged. Name is announced because
                // the label includes the formatted X value. Every reading row is then recomputed
                // at the new X, and each changed row raises MarkerValuesUpdated again. The new
                // position is not saved to Settings here; that happens only through
                // UpdateMarkerSettings.
                set {
                    if (this.value != value) {
                        this.value = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                        parent.MarkerValuesUpdated?.Invoke(parent, new EventArgs());
                        foreach (var entry in ReadingEntries) {
                            entry.Value = parent.GetYValueForReadingXValue(entry.Reading, value);
                        }
                    }
                }
            }

            /// <summary>
            /// Each call returns a new snapshot that holds only the current X value.
            /// </summary>
            public GraphMarkerSettings MarkerSettings => new GraphMarkerSettings(Value);

            /// <summary>
            /// This sets the first row whose Reading is equal by object.Equals. It does nothing if
            /// the reading has no row under this marker, for example when it was not selected when
            /// the rows were built.
            /// </summary>
            public void UpdateReadingValue(Reading reading, double value)
            {
                foreach (var entry in ReadingEntries) {
                    if (object.Equals(entry.Reading, reading)) {
                        entry.Value = value;
                        return;
                    }
                }
            }

            /// <summary>
            /// The label comes from a resource format string filled with the marker number and the
            /// X label formatted by the subclass.
            /// </summary>
            public string Name => string.Format(Properties.Resources.MarkerEntryLabel, markerId, parent.FormatXValueLabel(Value));
            public bool IsEnabled => true;
            /// <summary>
            /// There is no default action, so this returns an already completed task.
            /// </summary>
            public Task DefaultAction(ISensorView view) => Task.FromResult(0);
            public IReadOnlyList<IListEntryActionModel<ISensorView>> Actions { get; }

            public event PropertyChangedEventHandler PropertyChanged;

            private sealed class DeleteMarkerAction : IListEntryActionModel<ISensorView>
            {
                private readonly MarkerListEntry entry;

                public DeleteMarkerAction(MarkerListEntry entry)
                {
                    this.entry = entry;
                }

                public string Name => Properties.Resources.DeleteMarker;
                public bool IsDestructive => true;

                /// <summary>
                /// Remove returns false if the marker is already gone, such as on a second run, and
                /// then nothing happens. The flat list is refreshed without recomputing any
                /// readings, then the remaining positions are saved, then the subclass refreshes
                /// its list. MarkersUpdated fires once inside ReloadMarkerDataEntries and once more
                /// at the end.
                /// </summary>
                public async Task Run(ISensorView view)
                {
                    var parent = entry.parent;
                    if (parent.markers.Remove(entry)) {
                        parent.ReloadMarkerDataEntries();
                        await parent.UpdateMarkerSettings();
                        parent.UpdateMarkerList();
                        parent.MarkersUpdated?.Invoke(parent, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// A read-only row that shows one reading's Y value at its marker's X position; it has no
        /// actions.
        /// </summary>
        public sealed class MarkerValueListEntry : IListEntry<ISensorView>, INotifyPropertyChanged
        {
            private readonly GraphMarkerHandler parent;
            private double value;

            public IReadOnlyList<IListEntryActionModel<ISensorView>> Actions { get; } =
                new IListEntryActionModel<ISensorView>[0];

            public MarkerValueListEntry(GraphMarkerHandler parent, Reading reading, double value)
            {
                this.parent = parent;
                Reading = reading;
                this.value = value;
            }

            public string Name => string.Format(Properties.Resources.MarkerReadingEntryLabel, Reading.Name, parent.FormatYValueLabel(Value, Reading.Unit));
            public Reading Reading { get; }
            public double Value {
                get => value;
                // Both Value and Name are announced because the label embeds the value together
                // with the reading's unit.
                set {
                    if (this.value != value) {
                        this.value = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                        parent.MarkerValuesUpdated?.Invoke(parent, new EventArgs());
                    }
                }
            }

            public bool IsEnabled => true;
            public Task DefaultAction(ISensorView view) => Task.FromResult(0);

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// These are the readings that get a row under each marker; UpdateSelectedReadings replaces
        /// the whole list.
        /// </summary>
        private readonly List<Reading> selectedReadings = new List<Reading>();
        private readonly List<MarkerListEntry> markers = new List<MarkerListEntry>();
        /// <summary>
        /// Each marker appears followed by its reading rows, so two markers and three selected
        /// readings give eight rows.
        /// </summary>
        private readonly ObservableCollection<IListEntry<ISensorView>> markerDataEntries = new ObservableCollection<IListEntry<ISensorView>>();

        public GraphMarkerHandler()
        {
            // This is a read-only view over the live list, so it reflects later adds and removes.
            Markers = markers.AsReadOnly();
        }

        public event EventHandler MarkersUpdated;
        public event EventHandler MarkerValuesUpdated;

        /// <summary>
        /// Any existing markers are discarded and numbering restarts at 1 in Settings order. When
        /// Settings is null, the list ends up empty. Reading rows are built by
        /// RebuildMarkerDataEntries after the subclass list has been refreshed.
        /// </summary>
        public void Init()
        {
            markers.Clear();
            if (Settings != null) {
                foreach (var entry in Settings.Markers) {
                    var markerEntry = new MarkerListEntry(this, markers.Count + 1, entry.Value);
                    markers.Add(markerEntry);
                }
            }

            UpdateMarkerList();
            RebuildMarkerDataEntries();
        }

        /// <summary>
        /// Every marker's reading rows are recreated for the new selection.
        /// </summary>
        public void UpdateSelectedReadings(IEnumerable<Reading> readings)
        {
            selectedReadings.Clear();
            selectedReadings.AddRange(readings);
            RebuildMarkerDataEntries();
        }

        public IReadOnlyList<MarkerListEntry> Markers { get; }

        /// <summary>
        /// This is the X position given to a marker created by the add action.
        /// </summary>
        protected abstract double NewMarkerPosition { get; }
        protected abstract IGraphSettingsWithMarkers Settings { get; }

        protected abstract void ShowMarkerListChanged();
        protected abstract void UpdateMarkerList();
        protected abstract double GetYValueForReadingXValue(Reading reading, double xValue);
        protected abstract string FormatXValueLabel(double value);
        protected abstract string FormatYValueLabel(double value, NumUnit unit);

        #region UI handling

        public ObservableCollection<IListEntry<ISensorView>> MarkerDataEntries => markerDataEntries;

        private bool showMarkerList = false;
        /// <summary>
        /// Only the toggle action changes this, and the subclass is told only on an actual change.
        /// </summary>
        public bool ShowMarkerList {
            get { return showMarkerList; }
            private set {
                if (showMarkerList != value) {
                    showMarkerList = value;
                    ShowMarkerListChanged();
                }
            }
        }

        private sealed class AddMarkerActionClass : IUIAction<ISensorView>
        {
            private readonly GraphMarkerHandler parent;

            public AddMarkerActionClass(GraphMarkerHandler parent)
            {
                this.parent = parent;
            }

            public string Name => Properties.Resources.AddMarker;
            public string ShortName => Properties.Resources.AddMarker;

            /// <summary>
            /// Rows are built only for the new marker. ReloadMarkerDataEntries, rather than a full
            /// rebuild, then keeps the existing markers' row objects. Positions are saved after the
            /// list has been rebuilt.
            /// </summary>
            public async Task Run(ISensorView view)
            {
                var marker = new MarkerListEntry(parent, parent.markers.Count + 1, parent.NewMarkerPosition);
                parent.markers.Add(marker);
                parent.RebuildMarkerReadings(marker);
                parent.ReloadMarkerDataEntries();
                await parent.UpdateMarkerSettings();
                parent.UpdateMarkerList();
                parent.MarkersUpdated?.Invoke(parent, new EventArgs());
            }
        }

        private sealed class ToggleMarkerListActionClass : IUIAction<ISensorView>
        {
            private readonly GraphMarkerHandler parent;

            public ToggleMarkerListActionClass(GraphMarkerHandler parent)
            {
                this.parent = parent;
            }

            public string Name => Properties.Resources.MarkerList;
            public string ShortName => Properties.Resources.MarkerList;

            public Task Run(ISensorView view)
            {
                parent.ShowMarkerList = !parent.ShowMarkerList;
                return Task.FromResult(0);
            }
        }

        public IUIAction<ISensorView> CreateAddMarkerAction() => new AddMarkerActionClass(this);

        public IUIAction<ISensorView> CreateToggleMarkerAction() => new ToggleMarkerListActionClass(this);

        /// <summary>
        /// The current X of every marker is sent in list order, and nothing is sent when Settings
        /// is null. Markers moved through Value stay unsaved until this is called.
        /// </summary>
        public async Task UpdateMarkerSettings()
        {
            if (Settings != null) {
                await Settings.UpdateMarkers(markers.Select(marker => marker.MarkerSettings).ToList());
            }
        }

        /// <summary>
        /// Items are removed one at a time from the end, so observers receive individual Remove
        /// notifications instead of the single Reset that Clear raises. Every marker then gets new
        /// reading rows computed at its current X.
        /// </summary>
        private void RebuildMarkerDataEntries()
        {
            while (markerDataEntries.Count > 0) {
                markerDataEntries.RemoveAt(markerDataEntries.Count - 1);
            }

            foreach (var marker in markers) {
                markerDataEntries.Add(marker);
                RebuildMarkerReadings(marker);
                foreach (var entry in marker.ReadingEntries) {
                    markerDataEntries.Add(entry);
                }
            }

            MarkersUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// This works like RebuildMarkerDataEntries but reuses each marker's existing
        /// ReadingEntries objects instead of recomputing them.
        /// </summary>
        private void ReloadMarkerDataEntries()
        {
            while (markerDataEntries.Count > 0) {
                markerDataEntries.RemoveAt(markerDataEntries.Count - 1);
            }

            foreach (var marker in markers) {
                markerDataEntries.Add(marker);
                foreach (var entry in marker.ReadingEntries) {
                    markerDataEntries.Add(entry);
                }
            }

            MarkersUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Old rows are dropped and replaced with new ones, with each Y value computed at the
        /// marker's current X. If no readings are selected, the marker has no rows.
        /// </summary>
        private void RebuildMarkerReadings(MarkerListEntry marker)
        {
            marker.ReadingEntries.Clear();
            foreach (var reading in selectedReadings) {
                marker.ReadingEntries.Add(new MarkerValueListEntry(
                    this, reading, GetYValueForReadingXValue(reading, marker.Value)
                ));
            }
        }
        #endregion
    }
}
