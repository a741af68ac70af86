/*
 * Holds the state of a scale editor: a list of scale modes, the selected mode and, for the custom
 * mode, a max and a min typed as text plus a unit picked from a list. The mode, text and unit
 * setters store a value only when it differs, raise PropertyChanged for it, and then re-run the
 * subclass's UpdateIsValid, so IsValid follows every edit. The two sealed subclasses differ only
 * in their mode lists and in which index means custom. Each subclass constructor assigns its unit
 * list and texts first, then calls Initialize to apply the starting mode and compute validity.
 */
using System.Collections.Generic;
using System.Linq;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.Utilities;
using System.ComponentModel;
using BrilaNo.UIModel.Properties;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Subclasses supply the mode names, the unit list and the rules for CustomValueEnabled and
    /// IsValid; this base keeps the shared values and the change notifications.
    /// </summary>
    internal abstract class ScaleEditorModelBase : IScaleEditorModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract string Title { get; }

        public abstract IReadOnlyList<string> ScaleModeNames { get; }

        private bool isValid;
        public bool IsValid
        {
            get
            {
                return this.isValid;
            }
            // Only subclasses set this, from UpdateIsValid; raising the event only on a real
            // change stops repeated validations from flooding bound views.
            protected set
            {
                if (this.isValid != value)
                {
                    this.isValid = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
                }
            }
        }

        private int selectedScaleModeIndex;
        public int SelectedScaleModeIndex
        {
            get
            {
                return this.selectedScaleModeIndex;
            }
            // Order matters: the subclass hook runs first so CustomValueEnabled matches the new
            // mode, then validity is recomputed for it. The mode is not range-checked here; an
            // out-of-range index just makes IsValid false.
            set
            {
                if (this.selectedScaleModeIndex != value)
                {
                    this.selectedScaleModeIndex = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedScaleModeIndex)));
                    this.SelectedScaleModeIndexUpdated();
                    this.UpdateIsValid();
                }

            }
        }

        protected abstract void SelectedScaleModeIndexUpdated();

        private bool customValueEnabled;
        /// <summary>
        /// Set by the subclass hook from the selected mode; unlike the other setters it does not
        /// trigger validation.
        /// </summary>
        public bool CustomValueEnabled
        {
            get
            {
                return this.customValueEnabled;
            }
            set
            {
                if (this.customValueEnabled != value)
                {
                    this.customValueEnabled = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomValueEnabled)));
                }
            }
        }

        private string customValueMaxString;
        /// <summary>
        /// The raw text is kept as typed so the view shows exactly what was entered, while a parsed
        /// copy is kept beside it for validation.
        /// </summary>
        public string CustomValueMaxNumber
        {
            get
            {
                return this.customValueMaxString;
            }
            set
            {
                if (this.customValueMaxString != value)
                {
                    this.customValueMaxString = value;
                    decimal valueTemp;
                    // Parsing uses the current culture. Text that does not parse, such as "abc",
                    // an empty string or null, leaves the parsed value null, which makes a custom
                    // scale invalid.
                    if (decimal.TryParse(this.customValueMaxString, out valueTemp))
                    {
                        this.customValueMaxDecimal = valueTemp;
                    }
                    else
                    {
                        this.customValueMaxDecimal = null;
                    }

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomValueMaxNumber)));
                    this.UpdateIsValid();
                }
            }
        }

        private decimal? customValueMaxDecimal;
        /// <summary>
        /// Null whenever the max text does not parse as a decimal.
        /// </summary>
        public decimal? CustomValueMaxDecimal => this.customValueMaxDecimal;

        private string customValueMinString;
        public string CustomValueMinNumber
        {
            get
            {
                return this.customValueMinString;
            }
            set
            {
                if (this.customValueMinString != value)
                {
                    this.customValueMinString = value;
                    decimal valueTemp;
                    if (decimal.TryParse(this.customValueMinString, out valueTemp))
                    {
                        this.customValueMinDecimal = valueTemp;
                    }
                    else
                    {
                        this.customValueMinDecimal = null;
                    }

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CustomValueMinNumber)));
                    this.UpdateIsValid();
                }
            }
        }

        private decimal? customValueMinDecimal;
        /// <summary>
        /// Null whenever the min text does not parse as a decimal.
        /// </summary>
        public decimal? CustomValueMinDecimal => this.customValueMinDecimal;

        protected abstract IReadOnlyList<NumUnit> CustomValueUnits { get; }

        /// <summary>
        /// Builds a new list of long names on each read, in the same order as the units, so a view
        /// index maps straight to a unit.
        /// </summary>
        public IReadOnlyList<string> CustomValueUnitNames => this.CustomValueUnits.Select(unit => unit.LongName).ToList();

        private int selectedCustomValueUnitIndex;
        public int SelectedCustomValueUnitIndex
        {
            get
            {
                return this.selectedCustomValueUnitIndex;
            }
            set
            {
                if (this.selectedCustomValueUnitIndex != value)
                {
                    this.selectedCustomValueUnitIndex = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCustomValueUnitIndex)));
                    this.UpdateIsValid();
                }
            }
        }

        /// <summary>
        /// Does no range check of its own; callers should rely on IsValid having checked the index
        /// against the unit list.
        /// </summary>
        public NumUnit SelectedCustomValueUnit => this.CustomValueUnits[this.SelectedCustomValueUnitIndex];

        /// <summary>
        /// Writes the backing fields directly, so no events fire and no subclass hook runs while
        /// the subclass's own properties are still unassigned.
        /// </summary>
        public ScaleEditorModelBase(
            int selectedScaleModeIndex,
            int selectedCustomValueUnitIndex)
        {
            this.selectedScaleModeIndex = selectedScaleModeIndex;
            this.selectedCustomValueUnitIndex = selectedCustomValueUnitIndex;
        }

        /// <summary>
        /// Must be called at the end of each subclass constructor: the base constructor skipped the
        /// mode hook and validation, so without this CustomValueEnabled and IsValid would keep
        /// their defaults.
        /// </summary>
        protected void Initialize()
        {
            this.SelectedScaleModeIndexUpdated();
            this.UpdateIsValid();
        }

        protected abstract void UpdateIsValid();
    }

    /// <summary>
    /// Mode list without an automatic option: index 0 is full scale, index 1 is custom.
    /// </summary>
    internal sealed class ScaleEditorModelNoAutoScale : ScaleEditorModelBase
    {
        public const int FullScaleModeIndex = 0;
        public const int CustomModeIndex = 1;

        /// <summary>
        /// The order of names must match the index constants above.
        /// </summary>
        public override IReadOnlyList<string> ScaleModeNames { get; } = new string[]
        {
            Resources.FullScaleMode,
            Resources.CustomScaleMode
        }.AsReadOnly();

        public ScaleEditorModelNoAutoScale(
            int selectedScaleModeIndex,
            string customValueMaxNumber,
            string customValueMinNumber,
            IReadOnlyList<NumUnit> customValueUnits,
            int selectedCustomValueUnitIndex) : base(selectedScaleModeIndex, selectedCustomValueUnitIndex)
        {
            // The units are assigned before the texts because each text setter runs UpdateIsValid,
            // which can read the unit names. A null text leaves the setter unchanged, so its
            // parsed value stays null.
            this.CustomValueUnits = customValueUnits;
            this.CustomValueMaxNumber = customValueMaxNumber;
            this.CustomValueMinNumber = customValueMinNumber;

            this.Initialize();
        }

        #region implementing ScaleEditorModelBase

        public override string Title => Resources.EditMeterScale;

        protected override IReadOnlyList<NumUnit> CustomValueUnits { get; }

        protected override void SelectedScaleModeIndexUpdated()
        {
            this.CustomValueEnabled =
                this.SelectedScaleModeIndex == CustomModeIndex;
        }

        /// <summary>
        /// Example in custom mode with two units: max "10", min "0", unit index 1 gives true; max
        /// "5", min "5" gives false, as the max must be strictly greater; unit index 2 gives false.
        /// </summary>
        protected override void UpdateIsValid()
        {
            if (this.SelectedScaleModeIndex ==
                    ScaleEditorModelNoAutoScale.CustomModeIndex)
            {
                this.IsValid =
                    this.CustomValueMaxDecimal.HasValue &&
                    this.CustomValueMinDecimal.HasValue &&
                    this.CustomValueMaxDecimal > this.CustomValueMinDecimal &&
                    this.SelectedCustomValueUnitIndex >= 0 &&
                    this.SelectedCustomValueUnitIndex < this.CustomValueUnitNames.Count;
            }
            else
            {
                // Any other mode is valid if the index is within the list: with two names, 0 is
                // valid while -1 or 2 are not.
                this.IsValid =
                    this.SelectedScaleModeIndex >= 0 &&
                    this.SelectedScaleModeIndex < this.ScaleModeNames.Count;
            }
        }

        #endregion
    }

    /// <summary>
    /// Same editor with an automatic option first: index 0 is automatic, 1 is full scale, 2 is
    /// custom.
    /// </summary>
    internal sealed class ScaleEditorModelWithAutoScale : ScaleEditorModelBase
    {
        public const int AutomaticScaleModeIndex = 0;
        public const int FullScaleModeIndex = 1;
        public const int CustomModeIndex = 2;

        /// <summary>
        /// Names are in the order of the three index constants.
        /// </summary>
        public override IReadOnlyList<string> ScaleModeNames { get; } = new string[]
        {
            Resources.AutomaticScaleMode,
            Resources.FullScaleMode,
            Resources.CustomScaleMode
        }.AsReadOnly();

        public ScaleEditorModelWithAutoScale(
            int selectedScaleModeIndex,
            string customValueMaxNumber,
            string customValueMinNumber,
            IReadOnlyList<NumUnit> customValueUnits,
            int selectedCustomValueUnitIndex) : base(selectedScaleModeIndex, selectedCustomValueUnitIndex)
        {
            // Units are assigned before the texts, whose setters run validation.
            this.CustomValueUnits = customValueUnits;
            this.CustomValueMaxNumber = customValueMaxNumber;
            this.CustomValueMinNumber = customValueMinNumber;

            this.Initialize();
        }

        #region implementing ScaleEditorModelBase

        public override string Title => Resources.EditMeterScale;

        protected override IReadOnlyList<NumUnit> CustomValueUnits { get; }

        protected override void SelectedScaleModeIndexUpdated()
        {
            this.CustomValueEnabled =
                this.SelectedScaleModeIndex == CustomModeIndex;
        }

        protected override void UpdateIsValid()
        {
            // Only index 2 checks the custom values; for example max "1.5", min "-1.5" with a unit
            // index in range gives true.
            if (this.SelectedScaleModeIndex ==
                    ScaleEditorModelWithAutoScale.CustomModeIndex)
            {
                this.IsValid =
                    this.CustomValueMaxDecimal.HasValue &&
                    this.CustomValueMinDecimal.HasValue &&
                    this.CustomValueMaxDecimal > this.CustomValueMinDecimal &&
                    this.SelectedCustomValueUnitIndex >= 0 &&
                    this.SelectedCustomValueUnitIndex < this.CustomValueUnitNames.Count;
            }
            else
            {
                // Automatic and full scale are both valid once the index lies between 0 and 2.
                this.IsValid =
                    this.SelectedScaleModeIndex >= 0 &&
                    this.SelectedScaleModeIndex < this.ScaleModeNames.Count;
            }
        }

        #endregion
    }
}
