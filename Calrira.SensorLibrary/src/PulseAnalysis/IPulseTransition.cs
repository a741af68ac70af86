/*
 * Transition whose NextState returns an IPulseState, so states and transitions alternate.
 */
using System.Collections.Concurrent;


namespace Calrira.SensorLibrary.PulseAnalysis
{
    public interface IPulseTransition
    {
        IPulseState NextState { get; }
    }
}
