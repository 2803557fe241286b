/*
 * Turns an XML string into an object of type T with XmlSerializer, and returns null when the
 * result is not a T.
 */
using System.Xml.Serialization;

namespace QuaneVex.Util.UPnP_Service;

public abstract class Serializable
{	
    public static T? Deserialize<T>(string xml) where T : class
    {
        using (TextReader reader = new StringReader(xml))
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            object? result = serializer.Deserialize(reader);

            return result as T;
        }
    }
}
