// Stand-in for SwiftClient's MimeTypeMap, which can't be had: hands on to ASP.NET Core's content type provider.
using Microsoft.AspNetCore.StaticFiles;

namespace SwiftClient
{
    public static class MimeTypeMap
    {
        private static readonly FileExtensionContentTypeProvider Provider = new FileExtensionContentTypeProvider();

        public static string GetMimeType(string extension)
        {
            return Provider.TryGetContentType("file" + extension, out string contentType) ? contentType : "application/octet-stream";
        }
    }
}
