/*
 * Registers the plugin's tracking service, model factory, per-tag helpers and validators with the
 * dependency container, and upgrades existing installs at startup. Configure runs only once the
 * database is installed and reads the stored plugin settings. When the stored version lies between
 * 1 and 199, it loads the plugin and runs its update from 1.42 to 2.00 synchronously.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.TrackingCodeManager.Core;
using MelveVo.Plugin.Misc.TrackingCodeManager.Factories;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using MelveVo.Plugin.Misc.TrackingCodeManager.Validators;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            //services
            services.AddScoped<ITrackingCodeService, TrackingCodeService>();

            //Factory
            services.AddScoped<ITrackingCodeModelFactory, TrackingCodeModelFactory>();

            //core
            services.AddScoped<IFacebookPixelHelper, FacebookPixelHelper>();
            // Each tag type gets its own helper interface, all registered as scoped, so one
            // instance serves a whole request.
            services.AddScoped<ITwitterPixelHelper, TwitterPixelHelper>();
            services.AddScoped<ILinkwiseHelper, LinkwiseHelper>();
            services.AddScoped<IGoogleTagManagerHelper, GoogleTagManagerHelper>();
            services.AddScoped<IGoogleDynamicRemarketingOldHelper, GoogleDynamicRemarketingOldHelper>();
            services.AddScoped<IGoogleDynamicRemarketingHelper, GoogleDynamicRemarketingHelper>();
            services.AddScoped<IGoogleAdsTagHelper, GoogleAdsTagHelper>();
            services.AddScoped<IGoogleAdsConversionTrackingHelper, GoogleAdsConversionTrackingHelper>();
            services.AddScoped<IGoogleAdsEnhancedConversionHelper, GoogleAdsEnhancedConversionHelper>();
            services.AddScoped<IGoogleTagManagerConversionTrackingHelper, GoogleTagManagerConversionTrackingHelper>();
            services.AddScoped<ICriteoOneTagHelper, CriteoOneTagHelper>();
            services.AddScoped<IDefaultPixelHelper, DefaultPixelHelper>();

            services.AddScoped<ITrackingCodeHelper, TrackingCodeHelper>();

            //Validators
            services.AddTransient<IValidator<AddTrackingCodeModel>, AddTrackingCodeValidator>();
            // Validators are transient, so a new instance is created on every resolve.
            services.AddTransient<IValidator<TrackingCodeModel>, TrackingCodeValidator>();
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
            // Without an installed database there are no stored settings to read, so the upgrade
            // check is skipped.
            if (!DataSettingsManager.IsDatabaseInstalled())
                return;

            //Update Version 2.00
            var trackingCodeManagerSettings = EngineContext.Current.Resolve<TrackingCodeManagerSettings>();

            // A stored Version of 142, for example, is in range and triggers the update, while 0
            // or anything from 200 up skips it. Configure is synchronous, so the async plugin load
            // and update are blocked on. A lookup returning null skips the update through the
            // null-conditional call.
            if(trackingCodeManagerSettings.Version > 0 && trackingCodeManagerSettings.Version < 200)
            {
                // update
                EngineContext.Current.Resolve<IWidgetPluginManager>().LoadPluginBySystemNameAsync(PluginLog.SystemName).Result?.UpdateAsync("1.42","2.00").GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The order of this startup configuration implementation
        /// </summary>
        public int Order => 11;
    }
}
