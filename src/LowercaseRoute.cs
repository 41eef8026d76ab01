namespace Syncfusion.Server.IdentityProvider
{
    using System.Web.Routing;

    /// <summary>
    /// Route class to handle lower case url.
    /// </summary>
    internal class LowercaseRoute : Route
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LowercaseRoute"/> class.
        /// </summary>
        /// <param name="url">Url.</param>
        /// <param name="defaults">Default path values.</param>
        /// <param name="routeHandler">Mvc route handler.</param>
        public LowercaseRoute(string url, RouteValueDictionary defaults, IRouteHandler routeHandler)
            : base(url, defaults, routeHandler)
        {
        }

        /// <summary>
        /// Gets the virtual path.
        /// </summary>
        /// <param name="requestContext">Request context.</param>
        /// <param name="values">Route value dictionary.</param>
        /// <returns>Virtual path.</returns>
        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            // The base route returns null when the given values cannot produce a URL from this
            // pattern. That null must be passed on unchanged so the collection tries the next
            // route.
            var path = base.GetVirtualPath(requestContext, values);
            if (path != null)
            {
                // Only the path is lowercased. Outgoing links such as "Home/Index" become
                // "home/index".
                var query = path.VirtualPath.IndexOf('?');
                path.VirtualPath = query < 0 ? path.VirtualPath.ToLowerInvariant() : path.VirtualPath.Substring(0, query).ToLowerInvariant() + path.VirtualPath.Substring(query);
            }

            return path;
        }
    }
}
