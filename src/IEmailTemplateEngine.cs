/*
 * The contract an e-mail template engine fulfils: it has a name and renders template text with a
 * model and extra values into the finished string. The RazorLight engine implements it, and the
 * service registrations hand it out under this type.
 */
namespace Talrenia.EmailNote.Helpers;

/// <summary>
/// Renders e-mail templates.
/// </summary>
public interface IEmailTemplateEngine
{
    /// <summary>
    /// Gets the name of this template engine.
    /// </summary>
    string EngineName { get; }

    /// <summary>
    /// Renders a template with the specified data.
    /// </summary>
    /// <param name="template">The template content to render.</param>
    /// <param name="model">The model data to pass to the template.</param>
    /// <param name="data">Additional data dictionary to pass to the template.</param>
    /// <returns>The rendered template as a string.</returns>
    Task<string> RenderAsync(string template, object model, IDictionary<string, object> data);
}
