namespace Calrira.UsbTmc
{
    /// <summary>
    /// A VISA resource found by a resource manager; it can be opened as a session.
    /// </summary>
    public interface IResource
{
	/// <summary>
	/// The VISA resource name, e.g. USB0::0x1422::0x5020::1234::INSTR.
	/// </summary>
	string name { get; }

	/// <summary>
	/// Opens a session to the resource.
	/// </summary>
	ISession Open();
}
}
