/*
 * Checks the Mintsoft settings form before it is saved, with error messages taken from localized
 * resources. The URL and upload-attempt rules run only when editing all stores (scope 0) or when
 * that field's store override is ticked.
 */
using System;
using MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Models;
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.Mintsoft.Areas.Admin.Validators;

/// <summary>
/// Validates the Mintsoft configuration model
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        RuleFor(model => model.ApiUrl)
            .Must(url => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) &&
                         (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.Mintsoft.Config.ApiUrl.Required"))
            .When(model => !string.IsNullOrWhiteSpace(model.ApiUrl) &&
                          (model.ActiveStoreScopeConfiguration == 0 || model.ApiUrl_OverrideForStore));

        // Bounds are inclusive: 0 fails, while 1 and 100 pass.
        RuleFor(model => model.MaxUploadAttempts)
            .InclusiveBetween(1, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.Mintsoft.Config.MaxUploadAttempts.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.MaxUploadAttempts_OverrideForStore);

        // This rule has no scope condition, so it runs for every store scope, and 0 days is
        // accepted.
        RuleFor(model => model.LogRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.Mintsoft.Config.LogRetentionDays.Nonnegative"));
    }
}
