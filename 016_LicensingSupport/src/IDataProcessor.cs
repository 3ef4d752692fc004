using System.Collections.Generic;
using System.ServiceModel;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Reflection;
using System.Management;
using System.Reflection.Emit;

/// <summary>
/// Only members marked OperationContract are exposed to service clients.
/// </summary>
[ServiceContract]
[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public interface IDataProcessor
{
	[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	[OperationContract]
    byte[] ProcessData(byte[] data);
}

internal class RegistryCache
{
    /// <summary>
    /// Null until some caller assigns it. It is shared across all callers.
    /// </summary>
    internal static Dictionary<string, int> Lookup;
}
