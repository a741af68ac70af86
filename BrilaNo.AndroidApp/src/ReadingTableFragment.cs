/*
 * Builds a scrollable view of reading tables from the table model, one TableLayout per entry in
 * Tables, and keeps each value cell in step with its reading model. OnCreateView builds the
 * layout, then subscribes to every reading model and to the table model, and OnDestroyView
 * unsubscribes both. The dataLabels map is the state these steps share: CreateUILayout fills it,
 * and the register, unregister and change handlers read it. When the table model reports a change
 * to "Tables", the handler unsubscribes, rebuilds into the current view and resubscribes, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;

using BrilaNo.UIModel;

namespace BrilaNo.AndroidApp
{
    public class ReadingTableFragment : MeasurementFragmentBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used; every use checks for null, and the
        /// layout is then an empty vertical list.
        /// </summary>
        private readonly IReadingTableModel readingTable;

        /// <summary>
        /// Maps each reading model to the label showing its value, so a model's change event can
        /// find its cell; rebuilt with every layout.
        /// </summary>
        private readonly Dictionary<IReadingDataModel, TextView> dataLabels = new Dictionary<IReadingDataModel, TextView>();

        public ReadingTableFragment(IReadingTableModel readingTable)
        {
            this.readingTable = readingTable;
        }

        public ReadingTableFragment()
        {

        }


        #region Fragment LifeCycle events

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Keeps this instance, with readingTable and dataLabels, across activity recreation,
            // while the view itself is still destroyed and rebuilt; hence events are removed in
            // OnDestroyView and added again in OnCreateView.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var scrollView = new ScrollView(Activity);
            // Must run before RegisterDataLabelEvents, which walks the dataLabels entries that
            // this call fills.
            CreateUILayout(scrollView);
            RegisterDataLabelEvents();

            if (readingTable != null)
            {
                readingTable.PropertyChanged += ReadingTable_PropertyChanged;
            }

            return scrollView;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Stops models from writing into labels of the view being torn down.
            UnregisterDataLabelEvents();

            if (readingTable != null)
            {
                readingTable.PropertyChanged -= ReadingTable_PropertyChanged;
            }
        }
        #endregion
        #region Private Methods
        private void RegisterDataLabelEvents()
        {
            foreach (var dataAndTextView in dataLabels)
            {
                var data = dataAndTextView.Key;
                var label = dataAndTextView.Value;

                data.PropertyChanged += Data_PropertyChanged;

                // Cells are created empty, so the current status and value are written here at
                // once rather than waiting for the first change.
                label.SetText(Helpers.ColorStringForStatus(data.ReadingStatus, data.ResultDisplay), TextView.BufferType.Spannable);
            }
        }

        private void UnregisterDataLabelEvents()
        {
            foreach (var dataAndTextView in dataLabels)
            {
                var data = dataAndTextView.Key;
                data.PropertyChanged -= Data_PropertyChanged;
            }
        }

        private void CreateUILayout (ViewGroup parent)
        {
            // Clearing first drops labels of a previous layout so they are not resubscribed and
            // their models can be added again without Add throwing.
            dataLabels.Clear();

            parent.RemoveAllViews();
            
            var layout = new LinearLayout(Activity);
            layout.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            layout.Orientation = Android.Widget.Orientation.Vertical;

            if (readingTable != null)
            {
                foreach (var readingTableData in readingTable.Tables)
                {
                    var table = new TableLayout(Activity);
                    var tableLayoutParams = new TableLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                    // ApplyDimension with Dip scales by the screen density, so on a density of
                    // 2.0, 5dp gives 10 pixels.
                    var margin = (int)dp2pixel(5);
                    tableLayoutParams.MarginStart = margin;//5dp start 
                    tableLayoutParams.MarginEnd = margin;//5dp end 
                    tableLayoutParams.TopMargin = margin;//5dp top 
                    tableLayoutParams.BottomMargin = margin;//5dp bottom 
                    table.LayoutParameters = tableLayoutParams;

                    var rowTitles = from rowIndex in Enumerable.Range(0, readingTableData.RowCount)
                                    select readingTableData.RowTitleAt(rowIndex);

                    // A row-title column is added only if at least one row title is non-empty;
                    // rows with empty titles then get a blank cell there.
                    var hasRowTitle = rowTitles.Any(title => title.Length > 0);

                    var columnTitles = from columnIndex in Enumerable.Range(0, readingTableData.ColumnCount)
                                       select readingTableData.ColumnTitleAt(columnIndex);
                    var hasColumnTitles = columnTitles.Any(title => title.Length > 0);

                    // The header row appears only if some column title is non-empty.
                    if (hasColumnTitles)
                    {
                        var headerRow = new TableRow(Activity);
                        headerRow.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

                        headerRow.SetBackgroundResource(Resource.Drawable.reading_table_border);

                        if (hasRowTitle)
                        { 
                            // Blank corner cell so column titles line up over the data columns
                            // when a row-title column is present.
                            CreateTextCell("", headerRow);
                        }

                        for (int columnIndex = 0; columnIndex < readingTableData.ColumnCount; ++columnIndex)
                        {
                            CreateTextCell(readingTableData.ColumnTitleAt(columnIndex), headerRow);
                        }

                        table.AddView(headerRow);
                    }

                    for (int rowIndex = 0; rowIndex < readingTableData.RowCount; ++rowIndex)
                    {
                        var row = new TableRow(Activity);
                        row.LayoutParameters = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        row.SetBackgroundResource(Resource.Drawable.reading_table_border);

                        if (hasRowTitle)
                        {
                            CreateTextCell(readingTableData.RowTitleAt(rowIndex), row);
                        }
                        for (int columnIndex = 0; columnIndex < readingTableData.ColumnCount; ++columnIndex)
                        {
                            var label = CreateTextCell("", row);
                            // Dictionary.Add throws if the same model is returned for two cells,
                            // so each cell needs its own model instance.
                            dataLabels.Add(readingTableData.ReadingDataAt(rowIndex, columnIndex), label);
                        }

                        table.AddView(row);
                    }

                    // Stretching and shrinking together make the columns share the table's full
                    // width.
                    table.StretchAllColumns = true;
                    table.ShrinkAllColumns = true;

                    layout.AddView(table);
                }
            }

            parent.AddView(layout);
        }

        /// <summary>
        /// Creates a padded TextView with a fixed text appearance, appends it to parent and returns
        /// it so the caller can keep a reference.
        /// </summary>
        private TextView CreateTextCell(string text, ViewGroup parent)
        {
            var cell = new TextView(Activity);
            var paddingDp = (int)dp2pixel(2) ;
            cell.SetPadding(paddingDp, paddingDp, paddingDp, paddingDp);
            TextViewCompat.SetTextAppearance(cell, 16973892);
            cell.Text = text;

            parent.AddView(cell);
            return cell;
        }

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is the model that raised the event; its label was recorded by
            // CreateUILayout.
            var data = (IReadingDataModel)sender;

            var label = dataLabels[data];
            label.SetText(Helpers.ColorStringForStatus(data.ReadingStatus, data.ResultDisplay), TextView.BufferType.Spannable);
        }

        private void ReadingTable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to "Tables" rebuilds the view; other property changes are ignored.
            if (e.PropertyName == "Tables")
            {
                UnregisterDataLabelEvents();
                // View is the ScrollView returned from OnCreateView, so the rebuild replaces its
                // content in place.
                CreateUILayout(View.JavaCast<ViewGroup>());
                RegisterDataLabelEvents();
            }
        }

        /// <summary>
        /// Converts density-independent pixels to physical pixels using the current display
        /// metrics.
        /// </summary>
        private float dp2pixel (float dp)
        {
            return TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, Resources.DisplayMetrics);
        }
        #endregion
    }
}
