/*
 * Registers the RazorLight engine as the scoped IEmailTemplateEngine, together with a scoped
 * RazorLight caching provider that the engine's constructor receives. The parameterless overload
 * adds the built-in memory provider only if no provider is registered yet. The generic overload
 * always adds the given provider type.
 */
namespace Talrenia.EmailNote.RazorLight;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrenia.EmailNote.Helpers;

/// <summary>
/// Extension methods for registering RazorLight email templates.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the RazorLight template engine in the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddRazorLightEmailTemplates(this IServiceCollection services)
    {
        // Register the caching provider as scoped
        services.TryAddScoped<global::RazorLight.Caching.ICachingProvider, global::RazorLight.Caching.MemoryCachingProvider>();

        // Register our template engine as scoped
        services.AddScoped<IEmailTemplateEngine, RazorLightTemplateEngine>();

        // The engine is added with AddScoped rather than TryAdd, so calling this twice registers
        // it twice, and a single resolve returns the last registration.
        return services;
    }

    /// <summary>
    /// Registers the RazorLight template engine with a custom caching provider.
    /// </summary>
    /// <typeparam name="TCachingProvider">Custom caching provider type.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddRazorLightEmailTemplates<TCachingProvider>(this IServiceCollection services)
        where TCachingProvider : class, global::RazorLight.Caching.ICachingProvider
    {
        // Register the custom caching provider as scoped
        services.AddScoped<global::RazorLight.Caching.ICachingProvider, TCachingProvider>();

        // Register our template engine as scoped
        services.AddScoped<IEmailTemplateEngine, RazorLightTemplateEngine>();

        // Because this overload adds the provider unconditionally, it comes after any earlier
        // registration and is the one a single resolve returns.
        return services;
    }
}
