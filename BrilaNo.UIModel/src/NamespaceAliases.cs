// Several files were written inside a Calrira namespace and name types relative to it, as in
// Sessions.Xml.BarGraphSettings or SensorLibrary.UnitKind; these aliases keep those names.
global using Sessions = Calrira.Sessions;
global using SensorLibrary = Calrira.SensorLibrary;
