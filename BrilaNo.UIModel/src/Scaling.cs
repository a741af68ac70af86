/*
 * Models a closed set of scaling choices: automatic, full scale, or a custom max and min in a
 * given unit. Callers branch on the kind through Visit, and each subclass calls its own method on
 * the IScalingVisitor.
 */
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    public abstract class Scaling
    {
        public sealed class Automatic : Scaling
        {
            public override TResult Visit<TResult>(IScalingVisitor<TResult> visitor)
            {
                return visitor.VisitAutomatic(this);
            }
        }

        public sealed class FullScale : Scaling
        {
            public override TResult Visit<TResult>(IScalingVisitor<TResult> visitor)
            {
                return visitor.VisitFullScale(this);
            }
        }

        public sealed class Custom : Scaling
        {
            /// <summary>
            /// The bounds are kept exactly as given, together with the unit they are in.
            /// </summary>
            public Custom(decimal max, decimal min, NumUnit unit)
            {
                Max = max;
                Min = min;
                Unit = unit;
            }

            public decimal Max { get; }
            public decimal Min { get; }
            public NumUnit Unit { get; }

            public override TResult Visit<TResult>(IScalingVisitor<TResult> visitor)
            {
                return visitor.VisitCustom(this);
            }
        }

        /// <summary>
        /// The private constructor means only the nested classes can derive, so a visitor has
        /// exactly three kinds to handle.
        /// </summary>
        private Scaling(){}

        public abstract TResult Visit<TResult>(IScalingVisitor<TResult> visitor);
    }
}
