/*
 * Compresses responses for bundle and image URLs with gzip or deflate, chosen from the request's
 * Accept-Encoding header, before each action runs. OnActionExecuting calls GZipEncodePage. That
 * method uses IsGZipSupported as a gate, wraps HttpResponse.Filter in the matching compression
 * stream and sets Content-Encoding to match. It reads the request and response from
 * HttpContext.Current rather than from the filter context.
 */
using Syncfusion.Server.Base.Logger;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace Syncfusion.Server.IdentityProvider.ActionFilters
{
    /// <summary>
    /// Represents the compression related action filter function
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class CompressionActionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// encode the current page for compress using gzip or deflate.
        /// </summary>
        public static void GZipEncodePage()
        {
            HttpResponse response = HttpContext.Current.Response;
            if (IsGZipSupported())
            {
                // Both checks are case-sensitive substring matches on the whole URL, so a query
                // string containing "images" also qualifies.
                if (HttpContext.Current.Request.Url.ToString().Contains("bundles") || HttpContext.Current.Request.Url.ToString().Contains("images"))
                {
                    // IsGZipSupported has already shown the header is non-empty and names gzip or
                    // deflate, so a header of only "deflate" takes the else branch.
                    if (HttpContext.Current.Request.Headers["Accept-Encoding"].Contains("gzip"))
                    {
                        response.Filter =
                    new GZipStream(response.Filter, CompressionMode.Compress);
                        // Removing any existing Content-Encoding value first leaves a single value
                        // that names the stream actually applied.
                        response.Headers.Remove("Content-Encoding");
                        response.AppendHeader("Content-Encoding", "gzip");
                    }
                    else
                    {
                        response.Filter =
                    new DeflateStream(response.Filter, CompressionMode.Compress);
                        response.Headers.Remove("Content-Encoding");
                        response.AppendHeader("Content-Encoding", "deflate");
                    }
                }
            }
            // Vary is appended on every request, compressed or not, so shared caches keep separate
            // copies per Accept-Encoding value.
            response.AppendHeader("Vary", "Accept-Encoding");
        }
        /// <summary>
        /// IsGZipSupported
        /// </summary>
        /// <returns>true if the request accepts gzip or deflate encoding</returns>

        public static bool IsGZipSupported()
        {
            string AcceptEncoding = HttpContext.Current.Request.Headers["Accept-Encoding"];
            if (!string.IsNullOrEmpty(AcceptEncoding))
            {
                // These are substring matches, so a token such as "x-gzip" also counts; a null or
                // empty header returns false.
                if (AcceptEncoding.Contains("gzip") || AcceptEncoding.Contains("deflate"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// OnActionExecuting 
        /// </summary>
        /// <param name="filterContext">filterContext</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            GZipEncodePage();
        }
    }
}
