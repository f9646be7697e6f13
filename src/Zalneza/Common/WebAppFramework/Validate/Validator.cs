/*
 * Validates strings against a fixed table of named regular expressions that all validators share.
 * The factory returns a new ExpressionValidator whatever kind is asked for.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalneza.Common.WebAppFramework.Validate
{
    public interface IValidate
    {
        bool IsValid(string expressionName, string value);
    }

    public class ValidatorFactory
    {
        private static readonly ValidatorFactory instance = new ValidatorFactory();

        public static ValidatorFactory DefaultInstance()
        {
            return instance;
        }

        /// <summary>
        /// The kind is not used; every caller gets the same expressions.
        /// </summary>
        public IValidate AcquireValidator(string kind)
        {
            return new ExpressionValidator();
        }
    }

    /// <summary>
    /// Checks a value against one of the named regular expressions.
    /// </summary>
    public class ExpressionValidator : IValidate
    {
        /// <summary>
        /// One address pattern is shared, so single addresses and list entries follow the same
        /// rule.
        /// </summary>
        private const string EMAIL = @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}";
        private static readonly Dictionary<string, Regex> expressions = new Dictionary<string, Regex> {
            { "VRE_EMAIL", new Regex("^" + EMAIL + "$") },
            { "VRE_EMAIL_LIST", new Regex(@"^" + EMAIL + @"(\s*[,;]\s*" + EMAIL + @")*$") },
            { "VRE_URL", new Regex(@"^https?://[A-Za-z0-9.\-]+(:[0-9]+)?(/\S*)?$", RegexOptions.IgnoreCase) },
            { "VRE_ALPHA_NUMERIC_OR_LIST", new Regex(@"^[A-Za-z0-9]+(\|[A-Za-z0-9]+)*$") },
        };

        public bool IsValid(string expressionName, string value)
        {
            Regex expression;
            // A null value or an unknown expression name gives false rather than an exception,
            // though a null name makes TryGetValue throw ArgumentNullException.
            return value != null && expressions.TryGetValue(expressionName, out expression) && expression.IsMatch(value);
        }
    }
}
