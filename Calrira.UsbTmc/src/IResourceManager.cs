using System;
using System.Collections.Generic;

namespace Calrira.UsbTmc
{
    /// <summary>
    /// A VISA resource manager session that can search for resources.
    /// </summary>
    public interface IResourceManager : IDisposable
{
	/// <summary>
	/// Finds all resources whose names match a VISA search pattern.
	/// </summary>
	IEnumerable<IResource> FindResources(string name);
}
}
