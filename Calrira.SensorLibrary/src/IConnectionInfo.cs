/*
 * Describes connection details entered as fields. A factory lists its fields, builds an
 * IConnectionInfo from values keyed by those field objects, and names the stream factory to use,
 * while ToFieldValues gives back such a map.
 */
using System.Collections.Generic;

namespace Calrira.SensorLibrary {
    public interface IConnectionInfoField {
        string ID { get; }
        string Name { get; }
        bool IsValidValue(string value);
    }

    public interface IConnectionInfo : IRemoteDeviceInfo {
        IConnectionInfoFactory Factory { get; }

        IReadOnlyDictionary<IConnectionInfoField, string> ToFieldValues();
    }

    public interface IConnectionInfoFactory {
        string ID { get; }
        string Name { get; }

        IReadOnlyList<IConnectionInfoField> Fields { get; }

        ISensorStreamFactory StreamFactory { get; }

        IConnectionInfo Create(IReadOnlyDictionary<IConnectionInfoField, string> values);
    }
}
