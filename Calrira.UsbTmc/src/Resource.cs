namespace Calrira.UsbTmc
{
    /// <summary>
    /// A resource found by <see cref="ResourceManager.FindResources"/>, opened through the
    /// manager's session.
    /// </summary>
    internal class Resource : IResource
{
	private readonly ResourceManager rm;

	public Resource(ResourceManager rm, string resourceName)
	{
		this.rm = rm;
		this.name = resourceName;
	}

	public string name { get; }

	public ISession Open()
	{
		uint id;
		int error = NativeMethods.viOpen(rm.rmSession, name, VisaConstants.VI_NO_LOCK, VisaConstants.VI_TMO_IMMEDIATE, out id);
		if (error < 0)
			throw new VisaException(error);

		// The new session starts with the library's default I/O timeout.
		uint timeout;
		NativeMethods.viGetAttributeUInt32(id, VisaAttributes.VI_ATTR_TMO_VALUE, out timeout);
		return new Session(id, timeout);
	}
}
}
