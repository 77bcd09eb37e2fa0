/*
 * Compresses the HTTP response that comes back from the inner handler chain, choosing an encoding
 * from the request's Accept-Encoding header. After the inner handler returns, it skips requests
 * without Accept-Encoding and responses whose media type is on an exception list. It then ranks
 * the offered encodings and picks the first that matches an entry in Compressors by EncodingType.
 * The chosen compressor writes the body into a memory buffer that replaces the original content,
 * with the headers copied over, a new Content-Encoding and Content-Length, and the uncompressed
 * size in X-Decompressed-Content-Length.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace DraroTra.Logic
{
    public class CompressionHandler : DelegatingHandler
    {
        /// <summary>
        /// Entries are looked up by EncodingType, compared case-insensitively; the collection is
        /// mutable, so callers can add or remove compressors after construction.
        /// </summary>
        public Collection<ICompressor> Compressors { get; private set; }

        public CompressionHandler()
        {
            Compressors = new Collection<ICompressor>()
            {
                new ZstdCompressor(),
                new BrotliCompressor(),
                new GZipCompressor(),
                new DeflateCompressor()
            };
        }

        protected async override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            if ((request.Headers.AcceptEncoding != null) && (request.Headers.AcceptEncoding.Count > 0))
            {
                bool dynamicCompress = true;
                ICompressor compressor = null;
                // Responses without content or without a Content-Type skip this check and stay
                // eligible for compression.
                if (dynamicCompress && response.Content != null && response.Content.Headers.ContentType != null)
                {
                    // Matching is exact and case-sensitive against the media type alone, so
                    // parameters such as charset do not matter but a differently cased type is not
                    // excluded.
                    string[] compressExceptions = new string[] { "image/png", "image/jpeg", "application/zip", "application/octet-stream", "application/x-zip-compressed", "multipart/x-zip", "application/vnd.theorem.experience", "model/gltf-binary" };
                    if (compressExceptions.Contains(response.Content.Headers.ContentType.MediaType))
                    {
                        dynamicCompress = false;
                    }
                }

                if (!dynamicCompress)
                    return response;

                List<StringWithQualityHeaderValue> encodings = new List<StringWithQualityHeaderValue>();
                foreach (StringWithQualityHeaderValue encoding in request.Headers.AcceptEncoding)
                {
                    encodings.Add(encoding);
                }

                // Drops encodings refused with q=0 and sorts the rest by quality, treating a
                // missing q as 1.0. For example, 'br;q=0.5, gzip' becomes gzip, br, and the stable
                // sort keeps header order among equal qualities.
                encodings = encodings.Where(a => a.Quality != 0.0).OrderByDescending(a => a.Quality ?? 1.0).ToList();
                // When no offered encoding carries a q value, the client's order is replaced by
                // the server preference zstd, br, gzip, deflate, and tokens outside that list are
                // dropped. For 'gzip, br' this yields br, gzip. An empty list also passes this
                // test and stays empty, so 'gzip;q=0' alone leads to no compression.
                if (encodings.All((a) => (!a.Quality.HasValue)))
                {
                    List<StringWithQualityHeaderValue> approved = new List<StringWithQualityHeaderValue>();
                    string[] priorityOrder = new string[] { "zstd", "br", "gzip", "deflate" };
                    for (int priorityOrderIndex = 0; priorityOrderIndex < priorityOrder.Length; priorityOrderIndex++)
                    {
                        string candidate = priorityOrder[priorityOrderIndex];
                        // The comparison here is case-sensitive, so an uppercase token such as
                        // 'GZIP' is not carried forward at this step.
                        StringWithQualityHeaderValue header = encodings.Where(a => string.Compare(a.Value, candidate, false) == 0).FirstOrDefault();
                        if (header != null)
                        {
                            approved.Add(header);
                        }
                    }

                    encodings = approved;
                }

                // The first encoding in ranked order that has a registered compressor wins; tokens
                // such as '*' or 'identity' find none and are passed over.
                foreach (StringWithQualityHeaderValue encoding in encodings)
                {
                    compressor = Compressors.FirstOrDefault(
                        (c) => c.EncodingType.Equals(
                            encoding.Value,
                            System.StringComparison.InvariantCultureIgnoreCase));
                    if (compressor != null)
                    {
                        break;
                    }
                }

                // With no matching compressor the response is returned unchanged.
                if (compressor != null)
                {
                    if (response.Content != null)
                    {
                        // The whole compressed body is buffered in memory; the buffer is handed to
                        // StreamContent, which owns it from here on.
                        MemoryStream compressedContentStream = new MemoryStream();
                        StreamContent compressedContent = new StreamContent(compressedContentStream);
                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            long? originalLength = null;
                            // A seekable source reports its size before compression.
                            if (contentStream.CanSeek)
                            {
                                originalLength = contentStream.Length;
                            }

                            await compressor.Compress(
                                contentStream,
                                compressedContentStream);
                            // For a non-seekable source, the position reached after Compress has
                            // consumed it is used as the uncompressed length.
                            if (!originalLength.HasValue)
                            {
                                originalLength = contentStream.Position;
                            }

                            // Rewinds the buffer so StreamContent serves the compressed bytes from
                            // the start.
                            compressedContentStream.Position = 0;
                            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                            {
                                // Content-Length is left out because it describes the uncompressed
                                // body; the compressed length is set below.
                                if (header.Key != "Content-Length")
                                {
                                    compressedContent.Headers.TryAddWithoutValidation(
                                        header.Key,
                                        header.Value);
                                }
                            }

                            // Records the uncompressed size, for example '10000' for a 10,000-byte
                            // body, whatever size it compressed to.
                            compressedContent.Headers.TryAddWithoutValidation("X-Decompressed-Content-Length", originalLength.ToString());
                            compressedContent.Headers.ContentEncoding.Add(compressor.EncodingType);
                            compressedContent.Headers.ContentLength = compressedContentStream.Length;
                        }
                        // The original content has been fully read, so it is released before the
                        // response takes the compressed content.
                        response.Content.Dispose();
                        response.Content = compressedContent;
                    }
                }
            }

            return response;
        }
    }
}
