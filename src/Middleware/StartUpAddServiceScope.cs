/*
 * Registers the account and lookup services and TokenData as scoped, so everything resolved within
 * one request shares a single TokenData.
 */
using Microsoft.Extensions.DependencyInjection;
using GartaTra.Repository.Abstractions;
using GartaTra.Repository.Implementations;
using VC_CommonMethod.Model;
using VC_CommonMethod.Repository.Abstractions;
using VC_CommonMethod.Repository.Implementations;

namespace GartaTra.Middleware
{
    public static class StartUpAddServiceScope
    {
        public static void AddServiceScope(IServiceCollection services)
        {
            services.AddScoped<IAccountService, AccountService>();
            services.AddScoped<ILookUpService, LookUpService>();
            services.AddScoped<TokenData>();
        }
    }
}
