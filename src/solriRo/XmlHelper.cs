/*
 * Reads single values out of an XML string by a slash-separated element path. It returns 0, 0d or
 * an empty string when the path or attribute is missing or the value will not convert. Every call
 * builds its own XmlReader over the whole string, so reading several values parses from the start
 * each time. All six readers share MoveToPath, which walks forward through the document rather
 * than down a tree.
 */
namespace solriRo
{

using System;
using System.Globalization;
using Crestron.SimplSharp.CrestronXml;


internal static class XmlHelper
{
    
    /// <summary>
    /// Returns 0 for a missing element or attribute, and logs and returns 0 for text that int.Parse
    /// rejects, so a real 0 and a failure look the same.
    /// </summary>
    public static int ReadIntAttribute(string xml, string path, string attribute)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            if (reader.MoveToAttribute(attribute))
            {
                try
                {
                    return int.Parse(reader.Value);
                }
                catch
                {
                    Crestron.SimplSharp.ErrorLog.Error("XmlHelper: Attribute is not an int - '" + path + ", " + attribute + "'");
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
        else
        {
            return 0;
        }
    }
    
    public static double ReadDoubleAttribute(string xml, string path, string attribute)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            if (reader.MoveToAttribute(attribute))
            {
                try
                {
                    // XML numbers use a point, whatever the processor's culture.
                    return double.Parse(reader.Value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    Crestron.SimplSharp.ErrorLog.Error("XmlHelper: Attribute is not a double - '" + path + ", " + attribute + "'");
                    return 0d;
                }
            }
            else
            {
                return 0d;
            }
        }
        else
        {
            return 0d;
        }
    }
    
    /// <summary>
    /// No conversion takes place, so the only failure value is string.Empty, which also stands for
    /// an attribute that is present but empty.
    /// </summary>
    public static string ReadStringAttribute(string xml, string path, string attribute)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            if (reader.MoveToAttribute(attribute))
            {
                return reader.Value;
            }
            else
            {
                return string.Empty;
            }
        }
        else
        {
            return string.Empty;
        }
    }
    
    public static int ReadIntElement(string xml, string path)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            try
            {
                // Content with child elements throws XmlException, not FormatException; both give 0.
                return reader.ReadElementContentAsInt();
            }
            catch (Exception)
            {
                Crestron.SimplSharp.ErrorLog.Error("XmlHelper: Element is not an int - '" + path + "'");
                return 0;
            }
        }
        else
        {
            return 0;
        }
    }
    
    /// <summary>
    /// A missing path gives 0d silently; only content that cannot be read as a double is logged.
    /// </summary>
    public static double ReadDoubleElement(string xml, string path)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            try
            {
                return reader.ReadElementContentAsDouble();
            }
            catch (Exception)
            {
                Crestron.SimplSharp.ErrorLog.Error("XmlHelper: Element is not a double - '" + path + "'");
                return 0d;
            }
        }
        else
        {
            return 0d;
        }
    }
    
    /// <summary>
    /// Returns string.Empty for a missing path or a read error, and logs only the read error.
    /// </summary>
    public static string ReadStringElement(string xml, string path)
    {
        XmlReader reader = new XmlReader(xml);
        if (XmlHelper.MoveToPath(reader, path))
        {
            try
            {
                return reader.ReadElementContentAsString();
            }
            catch (Exception)
            {
                Crestron.SimplSharp.ErrorLog.Error("XmlHelper: Element is not text - '" + path + "'");
                return string.Empty;
            }
        }
        else
        {
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Splits path on '/' and, for each part, reads forward to the next element with that name at
    /// any depth, so a later part need not lie inside an earlier one. The do-while always reads at
    /// least once, so a/a finds the second a element. If the document ends first, the final check
    /// fails and false is returned.
    /// </summary>
    private static bool MoveToPath(XmlReader reader, string path)
    {
        string[] parts = path.Split('/');
        foreach (string part in parts)
        {
            do
            {
            }
            while (reader.Read()
                        && (reader.NodeType != XmlNodeType.Element || reader.Name != part));
        }
        if (reader.NodeType == XmlNodeType.Element && reader.Name == parts[parts.Length - 1])
        {
            return true;
        }
        else
        {
            return false;
        }
    }
}
}
