/*
 * Builds the gtag 'set', 'user_data' snippet for the order-completed page from the order's billing
 * address, escaping each value with FixIllegalJavaScriptChars. Once the script is built, it saves
 * a generic attribute on the order, named from the tracking code's id and script position, that
 * marks the order as processed for this code.
 */
using System.Text;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core;

public class GoogleAdsEnhancedConversionHelper : PixelAbstractHelper, IGoogleAdsEnhancedConversionHelper
{
    public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
    {
        var order = await GetOrderByIdAsync(trackingCode, orderId);
        // A missing order or billing address returns an empty script before the processed flag is
        // saved, so such an order is never marked.
        if (order == null)
            return "";

        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

        if (address == null)
            return "";

        var country = await _countryService.GetCountryByAddressAsync(address);
        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

        var script = new StringBuilder();
        script.AppendLine("gtag('set', 'user_data', {");
        script.AppendLine($"'email': '{FixIllegalJavaScriptChars(address.Email)}',");
        script.AppendLine($"'phone_number': '{FixIllegalJavaScriptChars(address.PhoneNumber)}',");
        script.AppendLine("'address': {");
        script.AppendLine($"'first_name': '{FixIllegalJavaScriptChars(address.FirstName)}',");
        script.AppendLine($"'last_name': '{FixIllegalJavaScriptChars(address.LastName)}',");
        // Address1 and Address2 are joined by a space and then trimmed, so an empty Address2
        // leaves no trailing space in 'street'.
        script.AppendLine($"'street': '{FixIllegalJavaScriptChars((address.Address1 + " " + address.Address2).Trim())}',");
        script.AppendLine($"'city': '{FixIllegalJavaScriptChars(address.City)}',");

        // Region and country are optional and each ends with a comma. postal_code is always
        // written last without one, which keeps the object literal valid.
        if (state != null)
            script.AppendLine($"'region': '{FixIllegalJavaScriptChars(state.Abbreviation)}',");

        if (country != null)
            script.AppendLine($"'country': '{FixIllegalJavaScriptChars(country.TwoLetterIsoCode)}',");

        script.AppendLine($"'postal_code': '{FixIllegalJavaScriptChars(address.ZipPostalCode)}'");
        script.AppendLine("}");
        script.AppendLine("});");

        var settingName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
        await _genericAttributeService.SaveAttributeAsync(order, settingName, true);

        return script.ToString();
    }
}
