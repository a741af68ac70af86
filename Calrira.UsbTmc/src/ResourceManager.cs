using System;
using System.Collections.Generic;
using System.Text;

namespace Calrira.UsbTmc
{
    /// <summary>
    /// Wraps a VISA default resource manager session; Dispose and the finalizer both close that
    /// session.
    /// </summary>
    public class ResourceManager : IResourceManager
{
	private static IResourceManager instance;
	
	internal readonly uint rmSession;

	/// <summary>
	/// Creates the resource manager.
	/// </summary>
	/// <returns>The resource manager interface.</returns>
	public static IResourceManager Create()
	{
        try
        {
            uint session;
            // Only negative VISA codes are errors; non-negative completion and warning codes are
            // accepted.
            int status = NativeMethods.viOpenDefaultRM(out session);
            if (status < 0)
                throw new VisaException(status);

            return new ResourceManager(session);
        }
        catch (DllNotFoundException e)
        {
            // P/Invoke raises DllNotFoundException when the VISA library is absent; it is rethrown
            // with an install hint.
            throw new VisaLoadException(
                "VISA Libraries could not be loaded. " +
                "Please install a VISA implementation such as National Instruments Visa.",
                e);
        }
	}
	
	/// <summary>
	/// Gets the resource manager singleton.
	/// </summary>
	/// <returns>The resource manager singleton.</returns>
	public static IResourceManager Get()
	{
		// The first call opens the default manager; later calls return that same instance.
		if (instance == null)
			instance = Create();
		
		return instance;
	}

	private ResourceManager(uint rmSession)
	{
		this.rmSession = rmSession;
	}
	
	~ResourceManager()
	{
		Dispose();
	}

	/// <summary>
	/// Finds all resources that match a given name and returns a enumerator
	/// to iterate over the list.
	/// </summary>
	/// <param name="name">The pattern to match against.</param>
	/// <returns>An enumerator for the resources.</returns>
	public IEnumerable<IResource> FindResources(string name)
	{
		var resName = new StringBuilder(VisaConstants.VI_FIND_BUFLEN);

		uint findList;
		uint retCnt;
		int error = NativeMethods.viFindRsrc(rmSession, name, out findList, out retCnt, resName);
		if (error < 0)
			throw new VisaException(error);
		
		// viFindRsrc already filled resName with the first match, so viFindNext runs only from the
		// second match onward. Errors surface while enumerating, not when this method is called.
		try
		{
			for (uint i = 0; i < retCnt; i++)
			{
				if (i > 0)
				{
					error = NativeMethods.viFindNext(findList, resName);
					if (error < 0)
						throw new VisaException(error);
				}

				yield return new Resource(this, resName.ToString());
			}
		}
		finally
		{
			NativeMethods.viClose(findList);
		}
	}

	/// <summary>
	/// Closes the resource manager and all sessions associated with it.
	/// </summary>
	public void Dispose()
	{
		NativeMethods.viClose(rmSession);
		GC.SuppressFinalize(this);
	}
}
}
