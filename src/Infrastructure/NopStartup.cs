using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Nop.Core.Infrastructure;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Cdon.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.Cdon.Logger;
using MelveVo.Plugin.Marketplace.Cdon.Services;
using FluentValidation;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Marketplace.Cdon.Infrastructure;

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
        services.AddHttpClient<CdonHttpClient>().WithProxy();
        services.AddScoped<CdonManager>();
        services.AddScoped<CdonAccountService>();
        services.AddScoped<CdonArticleService>();
        services.AddScoped<CdonOrderService>();
        services.AddScoped<CdonLogService>();
        services.AddScoped<CdonArticleBuilder>();
        services.AddScoped<CdonModelFactory>();
        services.AddTransient<IValidator<AccountModel>, AccountValidator>();
        services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();
        services.AddScoped<TestDataPlugin>();

        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
