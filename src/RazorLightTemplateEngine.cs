/*
 * Compiles and renders Razor template text with a RazorLight engine and returns the finished
 * string. RenderAsync hashes the text into a cache key with SHA-1. It then converts the extra
 * values into an ExpandoObject, recursing into nested dictionaries and lists of dictionaries, and
 * passes that as the ViewBag next to the model. Identical text always gives the same key, so the
 * engine can find a compiled template again by that key.
 */
namespace Talrenia.EmailNote.RazorLight;

using System.Collections;
using System.Dynamic;
using System.Security.Cryptography;
using System.Text;
using global::RazorLight;
using global::RazorLight.Caching;
using Talrenia.EmailNote.Helpers;

/// <summary>
/// Template engine implementation that uses RazorLight for template rendering.
/// </summary>
public class RazorLightTemplateEngine : IEmailTemplateEngine
{
    private readonly RazorLightEngine _engine;

    private readonly ICachingProvider _cachingProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="RazorLightTemplateEngine"/> class.
    /// </summary>
    /// <param name="cachingProvider">The caching provider to use for compiled templates.</param>
    public RazorLightTemplateEngine(ICachingProvider cachingProvider)
    {
        _cachingProvider = cachingProvider;
        // The engine is built with the received caching provider, and compiled templates are
        // stored there under the keys from GenerateTemplateKey.
        _engine = new RazorLightEngineBuilder()
            .UseCachingProvider(_cachingProvider)
            .Build();
    }

    /// <summary>
    /// Gets the name of this template engine.
    /// </summary>
    public string EngineName => "RazorLight";

    /// <summary>
    /// Renders a template with the specified data.
    /// </summary>
    /// <param name="template">The template content to render.</param>
    /// <param name="model">The model data to pass to the template.</param>
    /// <param name="data">Additional data dictionary to pass to the template.</param>
    /// <returns>The rendered template as a string.</returns>
    public async Task<string> RenderAsync(string template, object model, IDictionary<string, object> data)
    {
        // Null or empty text returns an empty string before any hashing or compiling, and the
        // model and values are ignored.
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        // A null dictionary is replaced by an empty one, so the template still receives a ViewBag,
        // just with no members.
        data ??= new Dictionary<string, object>();

        // Create a key for this template
        string templateKey = GenerateTemplateKey(template);

        // Convert dictionary to a format RazorLight can use as a ViewBag
        ExpandoObject viewBag = DictionaryToViewBag(data);

        // Pass the viewBag to the render method
        return await _engine.CompileRenderStringAsync(templateKey, template, model, viewBag);
    }

    /// <summary>
    /// Converts a dictionary to an ExpandoObject for use with RazorLight ViewBag.
    /// </summary>
    private ExpandoObject DictionaryToViewBag(IDictionary<string, object> data)
    {
        ExpandoObject result = new ExpandoObject();
        // ExpandoObject implements this dictionary interface, so each key added through it becomes
        // a dynamic member that the template reads as ViewBag.Key.
        IDictionary<string, object?> dict = result;

        if (data != null)
        {
            foreach (KeyValuePair<string, object> item in data)
            {
                // Handle nested dictionaries or collections
                object? value = item.Value;
                if (value is IDictionary<string, object> nestedDict)
                {
                    value = DictionaryToViewBag(nestedDict);
                }
                else if (value is IEnumerable nestedList && value is not string)
                {
                    List<ExpandoObject> list = new List<ExpandoObject>();
                    foreach (object entry in nestedList)
                    {
                        // Conversion stops at the first entry that is not a dictionary, and the
                        // entries converted so far are dropped, so a list of strings or a mixed
                        // list keeps the original enumerable whole.
                        if (entry is not IDictionary<string, object> dictionary)
                        {
                            list.Clear();
                            break;
                        }

                        list.Add(DictionaryToViewBag(dictionary));
                    }

                    if (list.Count > 0)
                    {
                        value = list;
                    }
                }

                // Values that are neither dictionaries nor converted lists, including null, are
                // stored unchanged.
                dict.Add(item.Key, value);
            }
        }

        return result;
    }

    /// <summary>
    /// Generates a unique key for a template based on its content.
    /// </summary>
    private string GenerateTemplateKey(string template)
    {
        // Create a deterministic key based on the template content
        using (SHA1 sha1 = SHA1.Create())
        {
            // SHA-1 yields 20 bytes, so the builder is sized for 40 hex characters, and the key is
            // template_ followed by 40 lowercase hex digits.
            byte[] templateHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(template));
            StringBuilder stringBuilder = new StringBuilder(templateHash.Length * 2);
            foreach (byte b in templateHash)
            {
                // The x2 format pads each byte to two lowercase hex digits, so 10 becomes 0a and
                // 255 becomes ff.
                stringBuilder.Append(b.ToString("x2"));
            }

            return $"template_{stringBuilder}";
        }
    }
}
