/*
 * Loads and compiles an XSL template file once in the constructor, then renders each XmlDocument
 * passed to Transform into a string, so one instance can render many documents.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Zalneza.Common.WebAppFramework.Transform
{
    /// <summary>
    /// Renders an XML document as text through an XSL template file.
    /// </summary>
    public class XSLTransformerTemplate : IDisposable
    {
        private XslCompiledTransform transform = new XslCompiledTransform();

        public XSLTransformerTemplate(string templateFilePath)
        {
            transform.Load(templateFilePath);
        }

        public string Transform(XmlDocument document)
        {
            using (StringWriter writer = new StringWriter()) {
                // No argument list is passed, so the template's parameters take their default
                // values.
                transform.Transform(document, null, writer);
                return writer.ToString();
            }
        }

        public void Dispose()
        {
            // After Dispose, Transform throws NullReferenceException.
            transform = null;
        }
    }
}
