/*
 * Thin subclass of XSLTransformerTemplate that only forwards the template file path to the base
 * constructor.
 */
using System;
using Zalneza;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.TextmaxxPro.Api
{
    public class UploadNotifcationTransformer : XSLTransformerTemplate
    {
        public UploadNotifcationTransformer(String templateFilePath) : base(templateFilePath)
        {
        }
    }
}
