/*
 * Resolves MVC view paths against the disk one segment at a time, so a view is found whatever the
 * case of its controller and view names. Each segment takes the on-disk name that matches exactly,
 * or else one that matches ignoring case. FileExists reports a path as present when it resolves.
 * CreateView and CreatePartialView hand the Razor base the resolved on-disk spelling, and keep the
 * requested path when it does not resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Mvc;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>
    /// Razor view engine that finds view files whatever the case of the controller and view names.
    /// </summary>
    public class CaseInsensitiveViewEngine : RazorViewEngine
    {
        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return Resolve(virtualPath) != null;
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            return base.CreateView(controllerContext, Resolve(viewPath) ?? viewPath, Resolve(masterPath) ?? masterPath);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return base.CreatePartialView(controllerContext, Resolve(partialPath) ?? partialPath);
        }

        private static string Resolve(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath))
            {
                return null;
            }
            var segments = new List<string>();
            // Normalises the path before touching the disk: "." is dropped and ".." removes the
            // previous segment, or is ignored at the root. For example,
            // "~/Views/Home/../Shared/_Layout.cshtml" becomes Views, Shared, _Layout.cshtml.
            foreach (var segment in virtualPath.TrimStart('~').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "..")
                {
                    if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                }
                else if (segment != ".")
                {
                    segments.Add(segment);
                }
            }
            string path = HostingEnvironment.ApplicationPhysicalPath;
            for (int i = 0; i < segments.Count; i++)
            {
                if (!Directory.Exists(path)) return null;
                var names = Directory.GetFileSystemEntries(path).Select(Path.GetFileName).ToList();
                // Checking for the exact name first means that, on a case-sensitive disk holding
                // two entries that differ only in case, the exact one wins.
                string match = names.FirstOrDefault(n => n == segments[i]) ?? names.FirstOrDefault(n => string.Equals(n, segments[i], StringComparison.OrdinalIgnoreCase));
                if (match == null) return null;
                segments[i] = match;
                path = Path.Combine(path, match);
            }
            // A path that ends at a directory gives null. The result uses the disk's spelling, so
            // "~/views/home/index.cshtml" becomes "~/Views/Home/Index.cshtml".
            return File.Exists(path) ? "~/" + string.Join("/", segments) : null;
        }
    }
}
