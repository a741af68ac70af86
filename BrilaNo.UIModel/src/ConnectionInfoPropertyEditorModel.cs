/*
 * Keeps one editable string per field of a connection-info factory and reports whether every
 * field's value is currently accepted by that field. The constructor seeds the values from an
 * optional dictionary, and a null dictionary marks the editor as adding a new connection rather
 * than editing one. Each nested property model writes into the shared value dictionary and then
 * triggers a revalidation of all fields. IsValid raises PropertyChanged only when its result
 * flips.
 */
using Calrira.SensorLibrary;
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BrilaNo.UIModel
{
	internal class ConnectionInfoPropertyEditorModel : IPropertyEditorModel
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public ConnectionInfoPropertyEditorModel(IConnectionInfoFactory factory,
			IReadOnlyDictionary<IConnectionInfoField, string> fieldValues = null)
		{
			this.factory        = factory;
			this.isNew          = fieldValues == null;
			this.propertyValues = factory.Fields.ToDictionary(
				field => field,
				field => {
					var value = string.Empty;
					// With a null dictionary the null-conditional makes the comparison false, so
					// value stays string.Empty; a missing key makes TryGetValue false, which
					// yields string.Empty; only a found key yields the stored value. Keys not
					// among the factory's fields are ignored.
					return !fieldValues?.TryGetValue(field, out value) == true ?
						string.Empty : value;
				});

			// Each property model stores only a position and looks up factory.Fields[index] on
			// every access, so its name and value follow whatever field sits at that position.
			Properties = Enumerable.Range(0, factory.Fields.Count)
				.Select(i => new PropertyModel(this, i))
				.ToList()
				.AsReadOnly();

			UpdateIsValid();
		}

		/// <summary>
		/// Builds a new dictionary on each call, so later edits do not change a result already
		/// returned.
		/// </summary>
		public IReadOnlyDictionary<IConnectionInfoField, string> ToFieldValues()
		{
			return factory.Fields.ToDictionary(
				field => field,
				field => propertyValues[field]);
		}

		public string Title => isNew ?
			string.Format(BrilaNo.UIModel.Properties.Resources.AddConnectionOfType, factory.Name) :
			string.Format(BrilaNo.UIModel.Properties.Resources.EditConnectionOfType, factory.Name);

		public IReadOnlyList<IPropertyEditorPropertyModel> Properties { get; }

		public bool IsValid
		{
			get { return isValid; }
			private set
			{
				if (isValid != value)
				{
					isValid = value;
					PropertyChanged?.Invoke(this,
						new PropertyChangedEventArgs(nameof(IsValid)));
				}
			}
		}

		private void UpdateIsValid()
		{
			// Computed once at construction and recomputed on every field edit.
			IsValid = factory.Fields.All(field =>
				field.IsValidValue(propertyValues[field]));
		}

		private readonly IConnectionInfoFactory factory;
		private readonly bool isNew;
		private bool isValid;

		private readonly Dictionary<IConnectionInfoField, string> propertyValues;

		private sealed class PropertyModel : IPropertyEditorPropertyModel
		{
			public PropertyModel(ConnectionInfoPropertyEditorModel parent, int index)
			{
				this.parent = parent;
				this.index  = index;
			}

			public string Name => parent.factory.Fields[index].Name;

			public string Value
			{
				get { return parent.propertyValues[parent.factory.Fields[index]]; }
				set
				{
					parent.propertyValues[parent.factory.Fields[index]] = value;
					// Runs after every assignment, even when the value is unchanged, and checks
					// all fields, not just this one.
					parent.UpdateIsValid();
				}
			}

			private readonly ConnectionInfoPropertyEditorModel parent;
			private readonly int index;
		}
	}
}
