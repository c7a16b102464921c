/*
 * Validates TrackingCodeModel. It requires a non-empty Name with a localized message, and adds
 * rules taken from the TrackingCode entity's database mapping.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Validators
{
    /// <summary>
    /// Represents an <see cref="Domain.TrackingCode"/> validator.
    /// </summary>
    public class TrackingCodeValidator : BaseNopValidator<TrackingCodeModel>
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="localizationService">Localization service</param>
        public TrackingCodeValidator(ILocalizationService localizationService, INopDataProvider dataProvider)
        {
            RuleFor(x => x.Name)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.Fields.Name.Required"));

            // Adds rules derived from the TrackingCode table's column definitions, such as string
            // length limits, on top of the Name rule.
            SetDatabaseValidationRules<Domain.TrackingCode>(dataProvider);
        }
    }
}
