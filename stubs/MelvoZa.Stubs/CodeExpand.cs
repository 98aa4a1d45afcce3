// Stand-in for the maker's Code_Expand library, which can't be had: the current request's HttpContext.
using Microsoft.AspNetCore.Http;

namespace Code_Expand
{
    public static class HttpContext
    {
        /// <summary>
        /// Set by the start from the host's IHttpContextAccessor.
        /// </summary>
        public static IHttpContextAccessor Accessor { get; set; }

        /// <summary>
        /// The request's HttpContext; null outside a request.
        /// </summary>
        public static Microsoft.AspNetCore.Http.HttpContext Current
        {
            get { return Accessor?.HttpContext; }
        }
    }
}
