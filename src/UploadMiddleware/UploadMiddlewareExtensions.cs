/*
 * Extension methods that add the upload, multi-thread upload and diff-update middleware types to
 * an ASP.NET Core pipeline. Each one only registers its type, so the order of the calls sets where
 * it runs.
 */
using Microsoft.AspNetCore.Builder;

namespace MelvoZa.Transport.UploadMiddleware
{
    public static class UploadMiddlewareExtensions
    {
        public static IApplicationBuilder UseUpload(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<UploadMiddleware>();
        }
        public static IApplicationBuilder UseMultiTdUpload(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<MultiThreadMiddleware>();
        }
        public static IApplicationBuilder UseDiffUpdate(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DiffUpdateMiddleware>();
        }
    }
}
