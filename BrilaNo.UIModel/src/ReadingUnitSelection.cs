/*
 * Defines unit selection as a closed set of variants that callers handle through a visitor.
 * ReadingUnitSetting pairs a selection with a flag that marks it as the default.
 */
namespace BrilaNo.UIModel
{
	public sealed class ReadingUnitSetting
	{
		public ReadingUnitSetting( ReadingUnitSelection selection, bool isDefault)
		{
			Selection = selection;
			IsDefault = isDefault;
		}

		public ReadingUnitSelection Selection { get; }

		public bool IsDefault { get; }
	}

	public abstract class ReadingUnitSelection
	{
		/// <summary>
		/// The internal constructor keeps new variants inside this assembly, so visitors only meet
		/// the known kinds.
		/// </summary>
		internal ReadingUnitSelection() { }

		public abstract TResult Visit<TResult>( IReadingUnitSelectionVisitor<TResult> visitor );
	}

	public sealed class ReadingUnitSelectionAutomatic : ReadingUnitSelection
	{
		public ReadingUnitSelectionAutomatic() { }

		public override TResult Visit<TResult>( IReadingUnitSelectionVisitor<TResult> visitor )
		{
			return visitor.VisitAutomaticUnitSelection( this );
		}

		public override bool Equals( object obj )
		{
			// Every automatic selection equals every other, and the fixed hash code keeps equal
			// instances hashing alike.
			return obj is ReadingUnitSelectionAutomatic;
		}

		public override int GetHashCode()
		{
			return 4;
		}
	}
}
