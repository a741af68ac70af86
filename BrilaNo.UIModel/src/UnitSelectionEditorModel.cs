/*
 * Backs a unit selection editor. The reading unit selections are shown by name and one is picked
 * by index. The pick and a default flag are read back as a ReadingUnitSetting. Changing the index
 * revalidates it and raises PropertyChanged. UnitNameSelector names a unit by its long name.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using BrilaNo.UIModel.Properties;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    internal class UnitNameSelector : INameSelector<SensorLibrary.NumUnit>
    {
        public string GetName(SensorLibrary.NumUnit item)
        {
            return item.LongName;
        }
    }

    internal sealed class UnitSelectionEditorModel : IUnitSelectionEditorModel
    {

        private readonly IReadOnlyList<ReadingUnitSelection> selections;
        private bool isValid;
        private bool isDefault;
        private int readingSelectionSelectedIndex;

        public UnitSelectionEditorModel(IReadOnlyList<ReadingUnitSelection> selections, ReadingUnitSetting setting)
        {
            this.selections = selections;

            var selectionNameVisitor = new ReadingUnitSelectionNameVisitor();
            // Built once, in list order, so ReadingSelectionNames[i] labels selections[i].
            this.ReadingSelectionNames = selections.Select(sel => sel.Visit(selectionNameVisitor)).ToList().AsReadOnly();
            this.IsDefault = setting.IsDefault;
            this.ReadingSelectionSelectedIndex = this.selections.IndexOf(setting.Selection);

            // Needed even after the index is set. If the setting's selection sits at index 0, the
            // index setter sees no change from the field's default 0 and skips UpdateIsValid,
            // which would leave IsValid false.
            UpdateIsValid();
        }

        public string Title { get { return Resources.EditUnit; } }
        public bool IsValid { get { return isValid; }
                              set {
                                    if(isValid != value)
                                    {
                                        isValid = value;
                                        if (PropertyChanged != null)
                                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsValid)));
                                    }
                                } }
        public bool IsDefault { get { return isDefault; }
                                set {
                                    if(isDefault != value)
                                    {
                                        isDefault = value;
                                        if (PropertyChanged != null)
                                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsDefault)));
                                    }
                                } }

        public IReadOnlyList<string> ReadingSelectionNames { get; }

        public int ReadingSelectionSelectedIndex
        {
            get { return readingSelectionSelectedIndex; }
            set
            {
                if (readingSelectionSelectedIndex != value) {
                    // The index change is announced before revalidation, so listeners see
                    // ReadingSelectionSelectedIndex change before IsValid.
                    readingSelectionSelectedIndex = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ReadingSelectionSelectedIndex)));

                    UpdateIsValid();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ReadingUnitSetting Setting
        {
            get
            {
                // Indexes selections without a range check, so read this only while IsValid is
                // true.
                return new ReadingUnitSetting(selections[ReadingSelectionSelectedIndex], IsDefault);
            }
        }

        private void UpdateIsValid()
        {
            // Valid means 0 to Count - 1. For example, -1 is invalid, and so is 3 with three
            // selections.
            IsValid = ReadingSelectionSelectedIndex >= 0 && ReadingSelectionSelectedIndex < selections.Count;
        }
    }
}
