/*
 * Rejects an AddTrackingCodeModel whose Name is null, empty or whitespace-only, and reports a
 * localized required-field message. Deriving from BaseNopValidator lets nopCommerce apply it
 * during model validation.
 */
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Validators
{
    /// <summary>
    /// Represents an <see cref="AddTrackingCodeModel"/> validator.
    /// </summary>
    public class AddTrackingCodeValidator : BaseNopValidator<AddTrackingCodeModel>
    {
        public AddTrackingCodeValidator(ILocalizationService localizationService)
        {
            RuleFor(x => x.Name)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.Fields.Name.Required"));
        }
    }
}
