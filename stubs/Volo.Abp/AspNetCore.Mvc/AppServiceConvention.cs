// Stand-in for Volo.Abp.AspNetCore.Mvc: ABP's conventional controllers. /api/app/{service}/{id?}/{action?},
// the verb from the method name's prefix; explicit [Http*], [Route] and [From*] attributes win.
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Volo.Abp.Application.Services;

namespace Volo.Abp.AspNetCore.Mvc;

internal sealed class AppServiceControllerFeatureProvider(List<Type> appServiceTypes) : IApplicationFeatureProvider<ControllerFeature>
{
    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        foreach (var type in appServiceTypes.Select(t => t.GetTypeInfo()).Where(t => !feature.Controllers.Contains(t)))
        {
            feature.Controllers.Add(type);
        }
    }
}

internal sealed class AppServiceConvention : IApplicationModelConvention
{
    /// <summary>
    /// Unlike ABP's own table, this one has no PATCH entry for a "Patch" prefix, so such a method
    /// gets POST here, with its whole name as the segment.
    /// </summary>
    private static readonly (string Verb, string[] Prefixes)[] Verbs =
    [
        ("GET", ["GetList", "GetAll", "Get"]),
        ("PUT", ["Put", "Update"]),
        ("DELETE", ["Delete", "Remove"]),
        ("POST", ["Create", "Add", "Insert", "Post"])
    ];

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => IsAppService(c.ControllerType)))
        {
            // Only "AppService" is trimmed here; ABP also strips the "ApplicationService" and
            // "Service" suffixes.
            controller.ControllerName = TrimEnd(controller.ControllerType.Name, "AppService");
            var service = Kebab(controller.ControllerName);
            foreach (var action in controller.Actions.ToList())
            {
                // Only the methods the service classes declare are actions.
                var declaring = action.ActionMethod.DeclaringType;
                if (declaring is null || declaring == typeof(ApplicationService) || !IsAppService(declaring))
                {
                    controller.Actions.Remove(action);
                    continue;
                }

                Configure(action, service);
            }
        }
    }

    internal static bool IsAppService(Type type) => type.IsAssignableTo(typeof(ApplicationService));

    private static void Configure(ActionModel action, string service)
    {
        var name = TrimEnd(action.ActionMethod.Name, "Async");
        var verb = action.Attributes.OfType<IActionHttpMethodProvider>().SelectMany(a => a.HttpMethods).FirstOrDefault()
            ?.ToUpperInvariant()
            ?? Verbs.FirstOrDefault(v => v.Prefixes.Any(p => HasPrefix(name, p))).Verb
            ?? "POST";
        var prefix = Verbs.Where(v => v.Verb == verb).SelectMany(v => v.Prefixes).FirstOrDefault(p => HasPrefix(name, p));
        var segment = Kebab(name[(prefix?.Length ?? 0)..]);

        var parameters = action.Parameters;
        var template = $"api/app/{service}";
        if (parameters.Any(p => p.ParameterName == "id"))
        {
            template += "/{id}";
        }

        string? idParameter = null;
        if (segment.Length > 0)
        {
            template += "/" + segment;
            var ids = parameters.Where(p => p.ParameterName != "id" && p.ParameterName.EndsWith("Id", StringComparison.Ordinal) &&
                                            p.BindingInfo?.BindingSource == null && IsSimple(p.ParameterType)).ToList();
            if (ids.Count == 1)
            {
                idParameter = ids[0].ParameterName;
                template += $"/{{{idParameter}}}";
            }
        }

        foreach (var p in parameters.Where(p => p.BindingInfo?.BindingSource == null))
        {
            (p.BindingInfo ??= new BindingInfo()).BindingSource =
                p.ParameterName == "id" || p.ParameterName == idParameter ? BindingSource.Path
                : IsSimple(p.ParameterType) || verb is "GET" or "DELETE" ? BindingSource.Query
                : BindingSource.Body;
        }

        if (action.Selectors.Count == 0)
        {
            action.Selectors.Add(new SelectorModel());
        }

        foreach (var selector in action.Selectors)
        {
            selector.AttributeRouteModel ??= new AttributeRouteModel(new RouteAttribute(template));
            if (!selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
            {
                selector.ActionConstraints.Add(new HttpMethodActionConstraint([verb]));
                selector.EndpointMetadata.Add(new HttpMethodMetadata([verb]));
            }
        }
    }

    private static bool HasPrefix(string name, string prefix) =>
        name.StartsWith(prefix, StringComparison.Ordinal) && (name.Length == prefix.Length || char.IsUpper(name[prefix.Length]));

    private static bool IsSimple(Type type) => TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string));

    private static string TrimEnd(string text, string suffix) =>
        text.EndsWith(suffix, StringComparison.Ordinal) ? text[..^suffix.Length] : text;

    private static string Kebab(string text) => Regex.Replace(text, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}
