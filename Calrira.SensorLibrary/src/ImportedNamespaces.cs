// Files of this library import these namespaces; no type lives in them.
namespace Calrira.SensorLibrary.Core { }
namespace Calrira.SensorLibrary.Basic { }
namespace Calrira.SensorLibrary.Units { }
