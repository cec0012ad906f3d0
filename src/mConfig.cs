using System;
using System.IO;
using System.Xml.Serialization;
using UniLib.Logger;

namespace UniLib.Common;
/// <summary>
/// Reads and writes a module's config file with XmlSerializer.
/// </summary>
public static class mConfig
{
    /// <summary>
    /// Reads path as a T. With throwOnError false a failure is logged and default(T) returned.
    /// </summary>
    public static T XmlRead<T>(string path, bool throwOnError)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
        catch (Exception e) when (!throwOnError)
        {
            Log.Error(e);
            return default;
        }
    }

    public static void XmlWrite<T>(string path, T value, XmlSerializerNamespaces namespaces)
    {
        using var stream = File.Create(path);
        new XmlSerializer(typeof(T)).Serialize(stream, value, namespaces);
    }
}
