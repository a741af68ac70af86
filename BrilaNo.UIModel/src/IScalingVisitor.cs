/*
 * Visitor over three scaling kinds, automatic, full scale and custom, each returning a TResult.
 */
namespace BrilaNo.UIModel
{
    public interface IScalingVisitor<out TResult>
    {
        TResult VisitAutomatic(Scaling.Automatic scaling);

        TResult VisitFullScale(Scaling.FullScale scaling);

        TResult VisitCustom(Scaling.Custom scaling);
    }
}
