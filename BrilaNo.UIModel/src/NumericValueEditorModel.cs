/*
 * Backs an editor for a decimal config value that has a range and a unit. It shows the value in
 * the data's unit and lets the user pick another unit. Each edit of the text reparses it and
 * rechecks validity against the config's own unit. IsValid raises PropertyChanged so the view can
 * enable or disable confirmation.
 */
using BrilaNo.CommonResources;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Utilities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BrilaNo.UIModel
{
	internal class NumericValueEditorModel : INumericValueEditorModel
	{
		public NumericValueEditorModel( EditableConfig<decimal, RangedConfigMetadata> config, IConfigData data )
		{
			this.config = config;
			Title = string.Format( Properties.Resources.EditConfig, config.Name );
			var maxString = ReadingFormatter.Format( " ", config.Metadata.Unit, config.Metadata.Max );
			var minString = ReadingFormatter.Format( " ", config.Metadata.Unit, config.Metadata.Min );

			Description = config.Description + " " + string.Format( Properties.Resources.EditConfigRangeMessage, maxString, minString );
			units = config.Unit.UnitKind.Units;
			UnitNames = units.Select( unit => unit.LongName ).ToList().AsReadOnly();

			// The stored value is kept in the config's unit but shown in the data's unit, and that
			// unit is preselected; if the unit is not in the list, the index is -1 and the model
			// starts invalid.
			NumericValue = config.Unit.ConvertTo( config.Value, data.Unit ).ToString();
			UnitsVisible = config.Unit.UnitKind != UnitKind.NoneUnitKind;
			SelectedUnitIndex = units.IndexOf( data.Unit );
			UpdateIsValid();
		}

		public string Title { get; }

		public string Description { get; }

		/// <summary>
		/// PropertyChanged is raised only when the value actually flips.
		/// </summary>
		public bool IsValid { get { return isValid; } protected set { if (isValid != value) { isValid = value; if ( PropertyChanged != null ) { PropertyChanged( this, new PropertyChangedEventArgs( nameof( IsValid ) ) ); } } } }

		public string NumericValue
		{
			get
			{
				return numericValueString;
			}
			set
			{
				if ( numericValueString != value )
				{
					numericValueString = value;

					decimal parsedResult;
					// Text that does not parse, under the current culture, leaves
					// NumericValueDecimal null, which UpdateIsValid treats as invalid.
					if ( decimal.TryParse( numericValueString, out parsedResult ) )
					{
						numericValueDecimal = parsedResult;
					}
					else
					{
						numericValueDecimal = null;
					}

					if ( PropertyChanged != null ) { PropertyChanged( this, new PropertyChangedEventArgs( nameof( NumericValue ) ) ); }
					UpdateIsValid();
				}
			}
		}

		public decimal? NumericValueDecimal { get { return numericValueDecimal; } }

		public bool UnitsVisible { get; }

		public IReadOnlyList<string> UnitNames { get; }

		public int SelectedUnitIndex { get; set; }

		public NumUnit SelectedUnit
		{
			get
			{
				return units[SelectedUnitIndex];
			}
		}

		private void UpdateIsValid()
		{
			// For example, text "abc" or a selected index of -1 gives false without calling
			// ValidateValue.
			if ( !numericValueDecimal.HasValue || SelectedUnitIndex < 0 || SelectedUnitIndex >= units.Count )
			{
				IsValid = false;
				return;
			}

			try
			{
				// The entered value is converted back into the config's unit before the range
				// check, and any exception from the conversion or the validation counts as
				// invalid.
				IsValid = config.ValidateValue( SelectedUnit.ConvertTo( numericValueDecimal.Value, config.Unit ) );
			}
			catch
			{
				IsValid = false;
			}
		}

		private readonly EditableConfig<decimal, RangedConfigMetadata> config;
		private readonly IReadOnlyList<NumUnit> units;

		private bool isValid;
		private string numericValueString;
		private decimal? numericValueDecimal;

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
