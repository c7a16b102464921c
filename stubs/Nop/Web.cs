// Stand-in for nopCommerce's Nop.Web.Framework and the admin area's shared parts (models, base controllers, filters,
// validators, menu, mapping, model events): the members that the TrackingCodeManager plug-in and the stand-in store use.
using System.Reflection;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string HeadHtmlTag => "head_html_tag";
        public static string BodyStartHtmlTagAfter => "body_start_html_tag_after";
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.UI
{
    public enum ResourceLocation
    {
        Head,
        Footer
    }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
    }

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>Paging of a data tables grid</summary>
    public abstract partial record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = 10;

        public void SetGridPageSize(int pageSize = 15)
        {
            Start = 0;
            Length = pageSize;
        }
    }

    /// <summary>A data tables grid's page of models</summary>
    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Events
{
    public class ModelPreparedEvent<T>
    {
        public ModelPreparedEvent(T model) => Model = model;
        public T Model { get; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin : Nop.Services.Plugins.IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Admin pages: the current customer needs the "access admin panel" right, here the Administrators role; others get the access denied page</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
        {
        }

        private class AuthorizeAdminFilter : IAsyncAuthorizationFilter
        {
            private readonly IWorkContext _workContext;
            private readonly Nop.Services.Customers.ICustomerService _customerService;

            public AuthorizeAdminFilter(IWorkContext workContext, Nop.Services.Customers.ICustomerService customerService)
            {
                _workContext = workContext;
                _customerService = customerService;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (!await _customerService.IsAdminAsync(await _workContext.GetCurrentCustomerAsync()))
                    context.Result = new RedirectToActionResult("AccessDenied", "Security", new { pageUrl = context.HttpContext.Request.Path.Value, area = "" });
            }
        }
    }

    /// <summary>Sets an action parameter to true when the form holds a button of the given name</summary>
    public class ParameterBasedOnFormNameAttribute : TypeFilterAttribute
    {
        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : base(typeof(ParameterBasedOnFormNameFilter))
        {
            Arguments = new object[] { formKeyName, actionParameterName };
        }

        private class ParameterBasedOnFormNameFilter : IActionFilter
        {
            private readonly string _formKeyName;
            private readonly string _actionParameterName;

            public ParameterBasedOnFormNameFilter(string formKeyName, string actionParameterName)
            {
                _formKeyName = formKeyName;
                _actionParameterName = actionParameterName;
            }

            public void OnActionExecuting(ActionExecutingContext context)
            {
                var request = context.HttpContext.Request;
                context.ActionArguments[_actionParameterName] = request.HasFormContentType
                    && request.Form.Keys.Any(key => key.Equals(_formKeyName, StringComparison.InvariantCultureIgnoreCase));
            }

            public void OnActionExecuted(ActionExecutedContext context)
            {
            }
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>The access denied page</summary>
        protected virtual IActionResult AccessDeniedView() =>
            RedirectToAction("AccessDenied", "Security", new { pageUrl = HttpContext.Request.Path.Value, area = "" });

        /// <summary>The data tables answer for a denied request</summary>
        protected virtual async Task<IActionResult> AccessDeniedDataTablesJson()
        {
            var localizationService = EngineContext.Current.Resolve<Nop.Services.Localization.ILocalizationService>();
            return Json(new { error = await localizationService.GetResourceAsync("Admin.AccessDenied.Description") });
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.Admin)]
    [Nop.Web.Framework.Mvc.Filters.AuthorizeAdmin]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    /// <summary>Copies same-named properties between entities or settings and their models</summary>
    public static class MappingExtensions
    {
        /// <summary>
        /// Unlike nopCommerce, whose mapping extensions run AutoMapper with configured profiles,
        /// this copies by reflection and applies no per-map settings such as ignored members or
        /// conversions. Each writable public property of the destination takes the value of the
        /// same-named public property of the source's runtime type. A destination property is left
        /// unchanged when that source property is missing or unreadable, or when its type can't be
        /// assigned to the destination's, for example an int source into a string target.
        /// </summary>
        private static TDestination Copy<TSource, TDestination>(TSource source, TDestination destination)
        {
            foreach (var target in typeof(TDestination).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var property = source.GetType().GetProperty(target.Name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.CanRead && target.PropertyType.IsAssignableFrom(property.PropertyType))
                    target.SetValue(destination, property.GetValue(source));
            }
            return destination;
        }

        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, new() =>
            Copy(settings, new TModel());

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings)
            where TSettings : class, ISettings, new() where TModel : BaseNopModel =>
            Copy(model, settings);

        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : BaseNopEntityModel, new() =>
            Copy(entity, new TModel());

        public static TEntity ToEntity<TEntity, TModel>(this TModel model, TEntity entity)
            where TEntity : BaseEntity where TModel : BaseNopEntityModel =>
            Copy(model, entity);
    }
}

namespace Nop.Web.Framework.Validators
{
    /// <summary>Validator of a model; database rules check string lengths against the entity's table</summary>
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
        protected virtual void SetDatabaseValidationRules<TEntity>(INopDataProvider dataProvider, params string[] filterStringPropertyNames)
            where TEntity : BaseEntity
        {
            var lengths = dataProvider.GetColumnsMaxLength<TEntity>();
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(TModel));
            foreach (var property in typeof(TModel).GetProperties().Where(p => p.PropertyType == typeof(string) && !filterStringPropertyNames.Contains(p.Name)))
            {
                if (!lengths.TryGetValue(property.Name, out var maxLength))
                    continue;
                var expression = System.Linq.Expressions.Expression.Lambda<Func<TModel, string>>(
                    System.Linq.Expressions.Expression.Property(parameter, property), parameter);
                RuleFor(expression).Length(0, maxLength);
            }
        }
    }

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
            rule.WithMessage(message.GetAwaiter().GetResult());
    }
}
