// Stand-in for nopCommerce Nop.Web.Framework and the Nop.Web admin types: contexts, MVC bases, models, filters, attributes, validators, routing, widget zones
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
	/// <summary>
	/// Work context: the current customer is the first customer, the administrator
	/// </summary>
	public partial class WebWorkContext : IWorkContext
	{
		protected readonly IRepository<Customer> _customerRepository;

		public WebWorkContext(IRepository<Customer> customerRepository)
		{
			_customerRepository = customerRepository;
		}

		public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(_customerRepository.Table.OrderBy(customer => customer.Id).First());
	}

	/// <summary>
	/// Store context: the current store is the first store; the admin's store scope is kept as a generic attribute
	/// </summary>
	public partial class WebStoreContext : IStoreContext
	{
		protected const string STORE_SCOPE_ATTRIBUTE = "AdminAreaStoreScopeConfiguration";

		protected readonly IGenericAttributeService _genericAttributeService;
		protected readonly IRepository<Store> _storeRepository;
		protected readonly IWorkContext _workContext;

		public WebStoreContext(IGenericAttributeService genericAttributeService, IRepository<Store> storeRepository, IWorkContext workContext)
		{
			_genericAttributeService = genericAttributeService;
			_storeRepository = storeRepository;
			_workContext = workContext;
		}

		public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_storeRepository.Table.OrderBy(store => store.Id).FirstOrDefault());

		public async Task<int> GetActiveStoreScopeConfigurationAsync() =>
			await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(), STORE_SCOPE_ATTRIBUTE);

		public async Task SetActiveStoreScopeConfigurationAsync(int storeId) =>
			await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), STORE_SCOPE_ATTRIBUTE, storeId);
	}
}

namespace Nop.Web.Framework.Components
{
	/// <summary>
	/// Base view component
	/// </summary>
	public abstract partial class NopViewComponent : ViewComponent
	{
	}
}

namespace Nop.Web.Framework.Controllers
{
	/// <summary>
	/// Selects the action when the posted form holds one of the submit button names
	/// </summary>
	public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
	{
		protected readonly string[] _submitButtonNames;

		public FormValueRequiredAttribute(params string[] submitButtonNames)
		{
			_submitButtonNames = submitButtonNames;
		}

		public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
		{
			var request = routeContext.HttpContext.Request;
			return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
		}
	}
}

namespace Nop.Web.Framework.Infrastructure
{
	/// <summary>
	/// Admin widget zones rendered by the host
	/// </summary>
	public static partial class AdminWidgetZones
	{
		public static string OrderDetailsBlock => "admin_order_details_block";

		public static string OrderListButtons => "admin_order_list_buttons";
	}
}

namespace Nop.Web.Framework.Models
{
	/// <summary>
	/// Base model
	/// </summary>
	public abstract partial record BaseNopModel
	{
	}

	/// <summary>
	/// Base model of an entity
	/// </summary>
	public abstract partial record BaseNopEntityModel : BaseNopModel
	{
		public int Id { get; set; }
	}

	/// <summary>
	/// Base search model of a grid: Page is 1-based
	/// </summary>
	public abstract partial record BaseSearchModel : BaseNopModel
	{
		public int Page { get; set; }

		public int PageSize { get; set; }

		public void SetGridPageSize()
		{
			Page = 1;
			PageSize = 15;
		}
	}

	/// <summary>
	/// Base list model of a grid
	/// </summary>
	public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
	{
		public IEnumerable<T> Data { get; set; }

		public int RecordsFiltered { get; set; }

		public int RecordsTotal { get; set; }
	}
}

namespace Nop.Web.Framework.Models.Extensions
{
	/// <summary>
	/// Model extensions
	/// </summary>
	public static partial class ModelExtensions
	{
		/// <summary>
		/// Fills a grid list model: data and the total count of the paged list
		/// </summary>
		public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
			IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
			where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
		{
			var data = new List<TModel>();
			await foreach (var item in dataFillFunction())
				data.Add(item);

			listModel.Data = data;
			listModel.RecordsTotal = objectList.TotalCount;
			listModel.RecordsFiltered = listModel.RecordsTotal;

			return listModel;
		}
	}
}

namespace Nop.Web.Framework.Mvc.Filters
{
	/// <summary>
	/// Refuses the request (403) when the current customer lacks the permission
	/// </summary>
	public partial class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
	{
		public CheckPermissionAttribute(string permissionSystemName)
		{
			PermissionSystemName = permissionSystemName;
		}

		public string PermissionSystemName { get; }

		public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
		{
			if (!await context.HttpContext.RequestServices.GetRequiredService<IPermissionService>().AuthorizeAsync(PermissionSystemName))
				context.Result = new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = $"Access denied ({PermissionSystemName})" };
		}
	}
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
	/// <summary>
	/// Display name taken from a locale resource
	/// </summary>
	public partial class NopResourceDisplayNameAttribute : DisplayNameAttribute
	{
		public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
		{
		}

		public override string DisplayName =>
			EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).GetAwaiter().GetResult();
	}

	/// <summary>
	/// Marks a string property whose posted value is kept as typed (the stand-in trims nothing)
	/// </summary>
	public partial class NoTrimAttribute : Attribute
	{
	}
}

namespace Nop.Web.Framework.Mvc.Routing
{
	/// <summary>
	/// Route provider of a plugin
	/// </summary>
	public partial interface IRouteProvider
	{
		void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

		int Priority { get; }
	}

	public partial interface INopUrlHelper
	{
		string RouteUrl(string routeName);
	}

	/// <summary>
	/// Gives the path of a named route
	/// </summary>
	public partial class NopUrlHelper : INopUrlHelper
	{
		protected readonly LinkGenerator _linkGenerator;

		public NopUrlHelper(LinkGenerator linkGenerator)
		{
			_linkGenerator = linkGenerator;
		}

		public string RouteUrl(string routeName) => _linkGenerator.GetPathByRouteValues(routeName, null);
	}
}

namespace Nop.Web.Framework.Validators
{
	/// <summary>
	/// Base validator
	/// </summary>
	public abstract partial class BaseNopValidator<TModel> : AbstractValidator<TModel>
	{
	}

	/// <summary>
	/// Validator extensions
	/// </summary>
	public static partial class ValidatorExtensions
	{
		public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> errorMessage) =>
			rule.WithMessage(errorMessage.GetAwaiter().GetResult());
	}
}

namespace Nop.Web.Areas.Admin.Controllers
{
	/// <summary>
	/// Base controller of the admin area
	/// </summary>
	[Area("Admin")]
	public abstract partial class BaseAdminController : Controller
	{
	}
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
	/// <summary>
	/// Order model (additional data of the order details widget zone)
	/// </summary>
	public partial record OrderModel : BaseNopEntityModel
	{
	}
}

namespace Nop.Web.Areas.Admin.Models.Common
{
	public enum SystemWarningLevel { CopyrightRemovalKey }

	public partial record SystemWarningModel : BaseNopModel
	{
		public SystemWarningLevel Level { get; set; }

		public string Text { get; set; }

		public bool DontEncode { get; set; }
	}

	/// <summary>
	/// Published when the system warnings are listed
	/// </summary>
	public partial class SystemWarningCreatedEvent
	{
		public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
	}
}
