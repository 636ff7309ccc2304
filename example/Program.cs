/*
 * Registers the RazorLight engine in a service collection, resolves it in a scope and prints one
 * e-mail rendered with a model and extra values: a plain value, a nested dictionary and a list of
 * dictionaries.
 */
using Microsoft.Extensions.DependencyInjection;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.RazorLight;

ServiceCollection services = new ServiceCollection();
services.AddRazorLightEmailTemplates();
using ServiceProvider provider = services.BuildServiceProvider();
using IServiceScope scope = provider.CreateScope();
IEmailTemplateEngine engine = scope.ServiceProvider.GetRequiredService<IEmailTemplateEngine>();

string template = """
    Hello @Model.Name,
    your order @ViewBag.OrderId from @ViewBag.Shop.Name has shipped:
    @foreach (var item in ViewBag.Items)
    {
    @:- @item.Quantity x @item.Title
    }
    """;
Dictionary<string, object> data = new Dictionary<string, object>
{
    ["OrderId"] = "A-1001",
    ["Shop"] = new Dictionary<string, object> { ["Name"] = "Talrenia Store" },
    ["Items"] = new List<Dictionary<string, object>>
    {
        new Dictionary<string, object> { ["Title"] = "Notebook", ["Quantity"] = 2 },
        new Dictionary<string, object> { ["Title"] = "Pen", ["Quantity"] = 5 },
    },
};

Console.WriteLine(await engine.RenderAsync(template, new { Name = "Ada" }, data));
