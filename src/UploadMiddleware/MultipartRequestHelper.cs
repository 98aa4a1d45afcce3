/*
 * Classifies and reads the parts of a multipart/form-data upload: a content-type test, boundary
 * extraction with a length cap, a split of sections into plain fields and file parts by their
 * Content-Disposition, and the charset for decoding a section.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace MelvoZa.Transport.UploadMiddleware
{
    /// <summary>
    /// Reads the parts of a multipart/form-data request.
    /// </summary>
    public static class MultipartRequestHelper
    {
        public static bool IsMultipartContentType(string contentType)
        {
            // Matches the text anywhere, ignoring case, so multipart/mixed also passes; null or
            // empty gives false.
            return !string.IsNullOrEmpty(contentType)
                   && contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Content-Type: multipart/form-data; boundary="----WebKitFormBoundarymx2fSWqWSd0OxQqq"
        /// </summary>
        public static string GetBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
        {
            // Surrounding quotes are stripped first, so the example's boundary comes back without
            // them; a missing or blank one throws.
            var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
            if (string.IsNullOrWhiteSpace(boundary))
            {
                throw new InvalidDataException("Missing content-type boundary.");
            }
            // With a limit of 70, the most RFC 2046 allows, the example's 38-character boundary
            // passes.
            if (boundary.Length > lengthLimit)
            {
                throw new InvalidDataException($"Multipart boundary length limit {lengthLimit} exceeded.");
            }
            return boundary;
        }

        /// <summary>
        /// Content-Disposition: form-data; name="key";
        /// </summary>
        public static bool HasFormDataContentDisposition(ContentDispositionHeaderValue contentDisposition)
        {
            // The disposition type comparison is case-sensitive, so a type spelt Form-Data passes
            // neither this test nor the file test.
            return contentDisposition != null
                   && contentDisposition.DispositionType.Equals("form-data")
                   && string.IsNullOrEmpty(contentDisposition.FileName.Value)
                   && string.IsNullOrEmpty(contentDisposition.FileNameStar.Value);
        }

        /// <summary>
        /// Content-Disposition: form-data; name="file"; filename="a.txt"
        /// </summary>
        public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition)
        {
            // Either filename form marks a file, so for a non-null form-data section exactly one
            // of the two tests holds.
            return contentDisposition != null
                   && contentDisposition.DispositionType.Equals("form-data")
                   && (!string.IsNullOrEmpty(contentDisposition.FileName.Value)
                       || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value));
        }

        /// <summary>
        /// The section's charset, UTF-8 when it names none.
        /// </summary>
        public static Encoding GetEncoding(MultipartSection section)
        {
            var hasMediaTypeHeader = MediaTypeHeaderValue.TryParse(section.ContentType, out var mediaType);
            // A missing or unparsable Content-Type also gives UTF-8, not only one that lacks a
            // charset.
            if (!hasMediaTypeHeader || mediaType.Encoding == null)
            {
                return Encoding.UTF8;
            }
            return mediaType.Encoding;
        }
    }
}
