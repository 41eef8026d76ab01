namespace Syncfusion.Server.IdentityProvider
{
    using System.Web.Mvc;
    using Syncfusion.Server.IdentityProvider.ActionFilters;

    /// <summary>
    /// Filter configurations.
    /// </summary>
    public sealed class FilterConfig
    {
        /// <summary>
        /// Prevents a default instance of the <see cref="FilterConfig" /> class from being created.
        /// </summary>
        private FilterConfig()
        {
        }

        /// <summary>
        /// Registers the global filters.
        /// </summary>
        /// <param name="filters">Collection of filters.</param>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Global filters apply to every controller action. The error handler goes first and
            // the anti-forgery filter second.
            filters.Add(new HandleErrorAttribute());
            filters.Add(new AntiForgeryTokenFilter());
        }
    }
}
