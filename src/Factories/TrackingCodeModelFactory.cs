/*
 * Builds the admin view models for tracking codes from the tracking code service and the store
 * list. A grid page comes from the service's paged list, with the grid's page number turned into a
 * zero-based index. The create and edit forms get their dropdowns from GetEnumItems, which marks
 * every option whose integer value is in a selected set, and from GetStoresAsync, which puts an
 * "All stores" option with value 0 first. An edit form is built from the entity on first display;
 * a posted model keeps its values and only gets its lists refilled.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Factories;

/// <summary>
/// Represents the tracking code model factory.
/// </summary>
public class TrackingCodeModelFactory : ITrackingCodeModelFactory
{
    #region Fields

    private readonly ITrackingCodeService _trackingCodeService;
    private readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public TrackingCodeModelFactory(ITrackingCodeService trackingCodeService, IStoreService storeService)
    {
        _trackingCodeService = trackingCodeService;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Makes one option per enum value, with the value's name as text and its integer as value,
    /// selected when that integer is in selectedIds: for ProductKey with selectedIds {1}, only the
    /// Sku option (value "1") is selected. Several options can be selected at once, as page types
    /// need.
    /// </summary>
    private static IList<SelectListItem> GetEnumItems<TEnum>(IEnumerable<int> selectedIds) where TEnum : struct, Enum
    {
        return Enum.GetValues<TEnum>()
            .Select(value => new SelectListItem(value.ToString(), Convert.ToInt32(value).ToString(), selectedIds.Contains(Convert.ToInt32(value))))
            .ToList();
    }

    private async Task<IList<SelectListItem>> GetStoresAsync(int selectedStoreId)
    {
        // Store id 0 stands for all stores, so that option comes first and is selected when the
        // model's store id is 0; the real stores follow in the order the store service returns
        // them.
        var items = new List<SelectListItem> { new("All stores", "0", selectedStoreId == 0) };
        items.AddRange((await _storeService.GetAllStoresAsync())
            .Select(store => new SelectListItem(store.Name, store.Id.ToString(), store.Id == selectedStoreId)));
        return items;
    }

    #endregion

    #region Methods

    public Task<TrackingCodeSearchModel> PrepareTrackingCodeSearchModelAsync(TrackingCodeSearchModel searchModel)
    {
        searchModel.SetGridPageSize();
        return Task.FromResult(searchModel);
    }

    public async Task<TrackingCodeListModel> PrepareTrackingCodeListModelAsync(TrackingCodeSearchModel searchModel)
    {
        // The grid's Page is one-based while the service takes a zero-based index, so page 1 with
        // size 15 asks for index 0. Store 0 with showHidden true asks for the codes of all stores,
        // hidden ones included.
        var trackingCodes = await _trackingCodeService.GetAllTrackingCodesAsync(0, searchModel.Page - 1, searchModel.PageSize, showHidden: true);

        // Each row is the mapped model copied by the with expression with TypeTagName set to the
        // name of the code's TypeTag value; total and filtered counts match because no filter is
        // applied.
        return new TrackingCodeListModel
        {
            Data = trackingCodes.Select(trackingCode => trackingCode.ToModel<TrackingCodeModel>() with { TypeTagName = trackingCode.TypeTag.ToString() }).ToList(),
            Draw = searchModel.Draw,
            RecordsTotal = trackingCodes.TotalCount,
            RecordsFiltered = trackingCodes.TotalCount
        };
    }

    public async Task<AddTrackingCodeModel> PrepareAddTrackingCodeModelAsync(AddTrackingCodeModel model)
    {
        // A null model becomes a blank one, whose TypeTag and StoreId of 0 preselect the type tag
        // with value 0, if one exists, and All stores.
        model ??= new AddTrackingCodeModel();
        model.AvailableTypeTags = GetEnumItems<TypeTag>(new[] { model.TypeTag });
        model.AvailableStores = await GetStoresAsync(model.StoreId);
        return model;
    }

    public async Task<TrackingCodeModel> PrepareTrackingCodeModelAsync(TrackingCodeModel model, TrackingCode trackingCode)
    {
        // A null model means first display, so the fields come from the entity; a posted model
        // keeps what the user entered, its SelectedPageTypeIds included.
        if (model == null)
        {
            model = trackingCode.ToModel<TrackingCodeModel>();
            // IncludeInPages holds page type ids split by commas or spaces; non-numbers parse to 0
            // and are dropped with any id of 0 or less, so "3, x,0,5" gives [3, 5].
            model.SelectedPageTypeIds = (trackingCode.IncludeInPages ?? "")
                .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.TryParse(id, out var pageTypeId) ? pageTypeId : 0)
                .Where(id => id > 0)
                .ToList();
        }

        // Taken from the entity whether or not the model was posted.
        model.TypeTagName = trackingCode.TypeTag.ToString();
        // A posted model whose selected ids came back null still gets the page type list, with
        // nothing selected.
        model.AvailablePageTypes = GetEnumItems<PageType>(model.SelectedPageTypeIds ?? new List<int>());
        model.AvailableProductKeys = GetEnumItems<ProductKey>(new[] { model.ProductKeyId });
        model.AvailableTransactionKeys = GetEnumItems<TransactionKey>(new[] { model.TransactionKeyId });
        model.AvailableStores = await GetStoresAsync(model.StoreId);
        return model;
    }

    #endregion
}
