/*
 * Pulse state linking onward through NestTransition to an IPulseTransition.
 */
using System.Collections.Concurrent;

namespace Calrira.SensorLibrary.PulseAnalysis
{
    public interface IPulseState
    {
        IPulseTransition NestTransition { get; }
    }
}
