using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	/// <summary>
	/// Shows each table of a reading table model (the DataContext) as a grid: column titles on
	/// top, row titles on the left, and the readings' values, which update through their bindings.
	/// The grids are rebuilt when the model replaces its tables.
	/// </summary>
	sealed class ReadingTableControl : ScrollViewer
	{
		private IReadingTableModel model;

		public ReadingTableControl()
		{
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			DataContextChanged += ReadingTableControl_DataContextChanged;
		}

		private void ReadingTableControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (model != null)
				model.PropertyChanged -= Model_PropertyChanged;
			model = DataContext as IReadingTableModel;
			if (model != null)
				model.PropertyChanged += Model_PropertyChanged;
			Rebuild();
		}

		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Dispatcher.InvokeAsync(Rebuild);
		}

		private void Rebuild()
		{
			var panel = new StackPanel();
			foreach (var table in model?.Tables ?? Array.Empty<IReadingTableData>())
			{
				var grid = new Grid { Margin = new Thickness(4, 4, 4, 12) };
				for (int column = 0; column <= table.ColumnCount; column++)
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				for (int row = 0; row <= table.RowCount; row++)
					grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				for (int column = 0; column < table.ColumnCount; column++)
					AddCell(grid, 0, column + 1, new TextBlock { Text = table.ColumnTitleAt(column), FontWeight = FontWeights.Bold });
				for (int row = 0; row < table.RowCount; row++)
				{
					AddCell(grid, row + 1, 0, new TextBlock { Text = table.RowTitleAt(row), FontWeight = FontWeights.Bold });
					for (int column = 0; column < table.ColumnCount; column++)
					{
						// A cell where no reading falls stays empty.
						var data = table.ReadingDataAt(row, column);
						if (data == null)
							continue;
						var text = new TextBlock();
						text.SetBinding(TextBlock.TextProperty, new Binding(nameof(data.ResultDisplay)) { Source = data });
						AddCell(grid, row + 1, column + 1, text);
					}
				}
				panel.Children.Add(grid);
			}
			Content = panel;
		}

		private static void AddCell(Grid grid, int row, int column, TextBlock cell)
		{
			Grid.SetRow(cell, row);
			Grid.SetColumn(cell, column);
			cell.Margin = new Thickness(6, 2, 6, 2);
			grid.Children.Add(cell);
		}
	}
}
