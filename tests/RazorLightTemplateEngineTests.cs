/*
 * Tests the RazorLight engine as the service registrations join it: rendering with a model and
 * extra values, the empty inputs, and which caching provider receives the compiled templates.
 */
namespace Talrenia.EmailNote.RazorLight.Tests;

using System.Security.Cryptography;
using System.Text;
using global::RazorLight;
using global::RazorLight.Caching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Talrenia.EmailNote.Helpers;
using Xunit;

/// <summary>
/// Each test builds its own container, so registrations and cached templates never carry over from
/// one test to another.
/// </summary>
public class RazorLightTemplateEngineTests
{
    /// <summary>
    /// Passes each call on to a memory provider and records the keys of the templates it caches.
    /// </summary>
    private sealed class RecordingCachingProvider : ICachingProvider
    {
        /// <summary>
        /// Lookups, checks and removals go straight to an in-memory provider, so caching behaves as
        /// usual while this class only watches which keys get stored.
        /// </summary>
        private readonly MemoryCachingProvider _inner = new MemoryCachingProvider();

        public List<string> CachedKeys { get; } = new List<string>();

        public TemplateCacheLookupResult RetrieveTemplate(string key) => _inner.RetrieveTemplate(key);

        public void CacheTemplate(string key, Func<ITemplatePage> pageFactory, IChangeToken expirationToken)
        {
            // Keys are added in call order and duplicates are kept, so the list also shows whether
            // a template was compiled and stored more than once.
            CachedKeys.Add(key);
            _inner.CacheTemplate(key, pageFactory, expirationToken);
        }

        public bool Contains(string key) => _inner.Contains(key);

        public void Remove(string key) => _inner.Remove(key);
    }

    private static IServiceScope CreateScope(IServiceCollection services)
    {
        return services.BuildServiceProvider().CreateScope();
    }

    [Fact]
    public async Task RenderAsync_RendersModelAndValuesAsViewBag()
    {
        IServiceScope scope = CreateScope(new ServiceCollection().AddRazorLightEmailTemplates());
        IEmailTemplateEngine engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();
        Dictionary<string, object> data = new Dictionary<string, object>
        {
            ["A"] = new Dictionary<string, object> { ["B"] = "nested" },
            ["Rows"] = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["N"] = 1 },
                new Dictionary<string, object> { ["N"] = 2 },
            },
            ["Tags"] = new List<string> { "x", "y" },
        };

        // The foreach prints each row's N with no separator, and the Join follows it with no
        // space, which is why the output reads 12x,y.
        string result = await engine.RenderAsync(
            "@Model.Name @ViewBag.A.B @foreach (var r in ViewBag.Rows) {@r.N}@string.Join(\",\", ViewBag.Tags)",
            new { Name = "Ada" },
            data);

        Assert.Equal("RazorLight", engine.EngineName);
        // Traced: Ada, a space, ViewBag.A.B gives nested, a space, then 1 and 2 from the rows,
        // then x,y. This shows that a nested dictionary is read by member access and a list of
        // dictionaries can be iterated.
        Assert.Equal("Ada nested 12x,y", result);
    }

    [Fact]
    public async Task RenderAsync_HandlesEmptyTemplateAndNullData()
    {
        IServiceScope scope = CreateScope(new ServiceCollection().AddRazorLightEmailTemplates());
        IEmailTemplateEngine engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();

        // A null template and an empty template both give an empty string, and null data does not
        // stop the model from being rendered.
        Assert.Equal(string.Empty, await engine.RenderAsync(null!, new { Name = "Ada" }, null!));
        Assert.Equal(string.Empty, await engine.RenderAsync(string.Empty, new { Name = "Ada" }, null!));
        Assert.Equal("Hi Ada", await engine.RenderAsync("Hi @Model.Name", new { Name = "Ada" }, null!));
    }

    [Fact]
    public async Task CustomProvider_ReceivesOneKeyPerDistinctText()
    {
        IServiceScope scope = CreateScope(
            new ServiceCollection().AddRazorLightEmailTemplates<RecordingCachingProvider>());
        IEmailTemplateEngine engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();
        string first = "Hi @Model.Name";
        string second = "Bye @Model.Name";

        // Rendering the same text again with a different model must reuse the cached page, so only
        // the first and third calls should store a key.
        Assert.Equal("Hi Ada", await engine.RenderAsync(first, new { Name = "Ada" }, null!));
        Assert.Equal("Hi Bob", await engine.RenderAsync(first, new { Name = "Bob" }, null!));
        Assert.Equal("Bye Ada", await engine.RenderAsync(second, new { Name = "Ada" }, null!));

        // The cast works only if the registration resolves ICachingProvider as the type argument.
        // The assertion also needs this scope to return the same instance the engine wrote to.
        RecordingCachingProvider provider = (RecordingCachingProvider)scope.ServiceProvider.GetRequiredService<ICachingProvider>();
        // The expected keys follow the order of first use. The repeated text adds no second entry.
        Assert.Equal(new[] { ExpectedKey(first), ExpectedKey(second) }, provider.CachedKeys);
    }

    [Fact]
    public async Task AddRazorLightEmailTemplates_KeepsProviderRegisteredBefore()
    {
        ServiceCollection services = new ServiceCollection();
        // A provider registered before the engine's own registration must still be the one that
        // gets resolved afterwards.
        services.AddScoped<ICachingProvider, RecordingCachingProvider>();
        IServiceScope scope = CreateScope(services.AddRazorLightEmailTemplates());
        IEmailTemplateEngine engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();

        await engine.RenderAsync("Hi @Model.Name", new { Name = "Ada" }, null!);

        RecordingCachingProvider provider = Assert.IsType<RecordingCachingProvider>(
            scope.ServiceProvider.GetRequiredService<ICachingProvider>());
        Assert.Single(provider.CachedKeys);
    }

    private static string ExpectedKey(string template)
    {
        // The engine is expected to name each cached template with this prefix followed by the
        // lower-case hex SHA-1 of the text's UTF-8 bytes, so identical text maps to one key.
        return "template_" + Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(template)));
    }
}
