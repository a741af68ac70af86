/*
 * Visitor that yields a result for each scaling setting: automatic scaling, full-scale scaling or
 * custom scaling.
 */
namespace Calrira.Sessions.Xml
{
    public interface IScalingSettingVisitor<out TResult>
    {
        TResult VisitAutomaticScaling(ScalingSettingAutomatic scaling);
        TResult VisitFullScale(ScalingSettingFullScale scaling);
        TResult VisitCustomScale(ScalingSettingCustom scaling);
    }
}
