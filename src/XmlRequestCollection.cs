using System.Collections.Generic;
using System.Xml.Linq;

namespace WebService
{
    /// <summary>
    /// The requests of an XML body: &lt;Requests&gt;&lt;Request&gt;, each with sections (Attributes holding
    /// Category and Command, Parameters) of &lt;Item Name Type IsNull IsTable&gt;value&lt;/Item&gt; pairs.
    /// </summary>
    internal class XmlRequestCollection : List<XmlRequest>
    {
        public static XmlRequestCollection FromXml(string xml)
        {
            var result = new XmlRequestCollection();

            foreach (XElement element in XElement.Parse(xml).Elements())
            {
                var request = new XmlRequest();

                foreach (XElement section in element.Elements())
                {
                    foreach (XElement item in section.Elements())
                    {
                        request[section.Name.LocalName].Add(new NameValuePair
                        {
                            Name = (string)item.Attribute("Name") ?? "",
                            Type = (string)item.Attribute("Type") ?? "",
                            IsNull = (bool?)item.Attribute("IsNull") ?? false,
                            IsTable = (bool?)item.Attribute("IsTable") ?? false,
                            Value = item.Value
                        });
                    }
                }

                result.Add(request);
            }

            return result;
        }
    }
}
