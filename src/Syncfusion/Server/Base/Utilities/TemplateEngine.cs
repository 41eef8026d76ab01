using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Syncfusion.Server.Base.Utilities
{
    /// <summary>Fills each {{PropertyName}} of a template file with the HTML-encoded property value of the model.</summary>
    public static class TemplateEngine<T>
    {
        private static readonly Regex Placeholder = new Regex(@"\{\{\s*(\w+)\s*\}\}");

        public static string BuildHtmlUsingTemplate(string templatePath, T model)
        {
            return Placeholder.Replace(File.ReadAllText(templatePath), match =>
            {
                var value = typeof(T).GetProperty(match.Groups[1].Value)?.GetValue(model);
                return WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
            });
        }
    }
}
