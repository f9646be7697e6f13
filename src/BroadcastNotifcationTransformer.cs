/*
 * Passes a template file path to the XSLTransformerTemplate base; all transform behaviour is
 * inherited, as only a constructor is declared.
 */
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.TextmaxxPro.Api
{
    public class BroadcastNotifcationTransformer :
        XSLTransformerTemplate
    {
        /// <summary>
        /// The class constructor.
        /// </summary>
        /// <param name="templateFilePath"></param>
        public BroadcastNotifcationTransformer(string templateFilePath) :
            base(templateFilePath)
        {
        }
    }
}
