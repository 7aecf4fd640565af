/*
 * Talks to the movie lookup web API over HTTP GET. Both public methods turn the configured
 * endpoint into one or two candidate URLs: the endpoint itself, and the same path with "/movie"
 * appended. They try these in order through SendGetWithRedirectsAsync, which follows redirects by
 * hand. ValidateEndpointAsync only checks that some candidate answers with something other than
 * 404 and returns a warning or null. LookupMovieAsync sends the key and UPC as query parameters,
 * deserializes the JSON body and maps failures to short status strings for the main window.
 */
using MovieDatabase.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MovieDatabase.Services
{
    public sealed class MovieApiClient
    {
        /// <summary>
        /// One client shared by all instances. Automatic redirects are off because
        /// SendGetWithRedirectsAsync handles them, and each request gives up after 15 seconds.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// JSON property names match model properties regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Returns null when the endpoint looks reachable, otherwise a message prefixed "API
        /// warning:". Any response other than 404, even a server error, counts as reachable and
        /// ends the loop. An exception outranks 404s: if one candidate throws and the other returns
        /// 404, the exception message is reported.
        /// </summary>
        public async Task<string?> ValidateEndpointAsync(string endpoint)
        {
            IReadOnlyList<Uri> endpointCandidates;

            try
            {
                endpointCandidates = BuildEndpointCandidates(endpoint);
            }
            catch (Exception exception)
            {
                return $"API warning: {exception.Message}";
            }

            Exception? lastException = null;
            // Set on any 404. Because every other response returns early, reaching the end with
            // this true means every candidate that answered said 404.
            bool sawOnlyNotFound = false;

            foreach (Uri requestUri in endpointCandidates)
            {
                try
                {
                    using var response = await SendGetWithRedirectsAsync(requestUri);

                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        return null;
                    }

                    sawOnlyNotFound = true;
                }
                catch (Exception exception)
                {
                    lastException = exception;
                }
            }

            if (lastException is not null)
            {
                return $"API warning: {lastException.Message}";
            }

            return sawOnlyNotFound
                ? "API warning: the configured endpoint did not resolve."
                : null;
        }

        /// <summary>
        /// Tries each candidate in turn and returns on the first 2xx response whose JSON has a
        /// non-blank Title. Failed statuses, blank titles and exceptions move on to the next
        /// candidate. Only after all candidates fail is a status chosen: a recorded exception takes
        /// precedence over a status code, and lastStatusCode holds whatever the last answering
        /// candidate returned.
        /// </summary>
        public async Task<MovieLookupResult> LookupMovieAsync(AppSettings settings, string upc)
        {
            IReadOnlyList<Uri> endpointCandidates;

            try
            {
                endpointCandidates = BuildEndpointCandidates(settings.ApiEndpoint);
            }
            catch
            {
                // An unparsable endpoint is reported without any request being made.
                return new MovieLookupResult
                {
                    Success = false,
                    StatusMessage = "Status: Bad endpoint."
                };
            }

            HttpStatusCode? lastStatusCode = null;
            Exception? lastException = null;

            foreach (Uri endpointCandidate in endpointCandidates)
            {
                try
                {
                    Uri requestUri = BuildLookupUri(endpointCandidate, settings.ApiKey, upc);
                    using var response = await SendGetWithRedirectsAsync(requestUri);
                    lastStatusCode = response.StatusCode;

                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    await using Stream stream = await response.Content.ReadAsStreamAsync();
                    var movie = await JsonSerializer.DeserializeAsync<MovieLookupResponse>(stream, SerializerOptions);

                    // A success response with no body or a blank title is treated as a miss on
                    // this candidate; if it was the last one, status 200 maps to the generic
                    // failure text.
                    if (movie is null || string.IsNullOrWhiteSpace(movie.Title))
                    {
                        continue;
                    }

                    return new MovieLookupResult
                    {
                        Success = true,
                        StatusMessage = BuildFoundStatus(movie),
                        Movie = movie
                    };
                }
                catch (Exception exception)
                {
                    lastException = exception;
                }
            }

            if (lastException is not null)
            {
                return new MovieLookupResult
                {
                    Success = false,
                    StatusMessage = BuildFailureStatus(lastException)
                };
            }

            return new MovieLookupResult
            {
                Success = false,
                StatusMessage = BuildFailureStatus(lastStatusCode)
            };
        }

        /// <summary>
        /// Sends up to five GETs. A 301, 302, 307 or 308 carrying a Location header is disposed and
        /// followed, with a relative location resolved against the current URL. Any other response,
        /// or a redirect without Location, is returned for the caller to dispose. If the fifth
        /// response is still a followable redirect, it is disposed and HttpRequestException is
        /// thrown, so at most four redirects are followed.
        /// </summary>
        private static async Task<HttpResponseMessage> SendGetWithRedirectsAsync(Uri requestUri)
        {
            Uri currentUri = requestUri;

            for (int redirectCount = 0; redirectCount < 5; redirectCount++)
            {
                HttpResponseMessage response = await HttpClient.GetAsync(currentUri);

                if (!IsRedirectStatusCode(response.StatusCode))
                {
                    return response;
                }

                Uri? redirectLocation = response.Headers.Location;
                if (redirectLocation is null)
                {
                    return response;
                }

                currentUri = redirectLocation.IsAbsoluteUri
                    ? redirectLocation
                    : new Uri(currentUri, redirectLocation);

                response.Dispose();
            }

            throw new HttpRequestException("Too many redirects.");
        }

        private static bool IsRedirectStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Moved ||
                statusCode == HttpStatusCode.Redirect ||
                statusCode == HttpStatusCode.TemporaryRedirect ||
                statusCode == HttpStatusCode.PermanentRedirect;
        }

        /// <summary>
        /// The query is replaced, not appended. Candidates already have their query stripped, so
        /// the result carries exactly key and upc, both percent-escaped.
        /// </summary>
        private static Uri BuildLookupUri(Uri endpoint, string apiKey, string upc)
        {
            string query =
                $"key={Uri.EscapeDataString(apiKey)}" +
                $"&upc={Uri.EscapeDataString(upc)}";

            var builder = new UriBuilder(endpoint)
            {
                Query = query
            };

            return builder.Uri;
        }

        /// <summary>
        /// A path of "/api/" gives "/api/" and "/api/movie"; an empty path or "/" gives the root
        /// and "/movie"; a path already ending in "/movie" or "/movie/" yields only the endpoint
        /// itself. A relative or malformed URL throws, and both callers turn that into a message.
        /// </summary>
        private static IReadOnlyList<Uri> BuildEndpointCandidates(string endpoint)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? baseUri))
            {
                throw new InvalidOperationException("The API endpoint must be a valid absolute URL.");
            }

            var candidates = new List<Uri>();
            AddCandidate(candidates, baseUri);

            var movieBuilder = new UriBuilder(baseUri)
            {
                Query = string.Empty,
                Fragment = string.Empty
            };

            string trimmedPath = movieBuilder.Path.TrimEnd('/');

            if (!trimmedPath.EndsWith("/movie", StringComparison.OrdinalIgnoreCase))
            {
                movieBuilder.Path = string.IsNullOrWhiteSpace(trimmedPath)
                    ? "/movie"
                    : $"{trimmedPath}/movie";

                AddCandidate(candidates, movieBuilder.Uri);
            }

            return candidates;
        }

        /// <summary>
        /// Strips query and fragment before comparing, so the first candidate never keeps the
        /// user's query string, and a Uri equal to one already listed is not added twice.
        /// </summary>
        private static void AddCandidate(ICollection<Uri> candidates, Uri candidate)
        {
            Uri normalizedCandidate = new UriBuilder(candidate)
            {
                Query = string.Empty,
                Fragment = string.Empty
            }.Uri;

            if (!candidates.Contains(normalizedCandidate))
            {
                candidates.Add(normalizedCandidate);
            }
        }

        /// <summary>
        /// Produces "Status: &lt;title&gt; [&lt;year&gt;] found!", dropping the bracketed year when
        /// Year is blank.
        /// </summary>
        private static string BuildFoundStatus(MovieLookupResponse movie)
        {
            if (!string.IsNullOrWhiteSpace(movie.Year))
            {
                return $"Status: {movie.Title} [{movie.Year}] found!";
            }

            return $"Status: {movie.Title} found!";
        }

        /// <summary>
        /// Null, meaning no candidate answered, and any status other than the three listed map to
        /// the generic failure.
        /// </summary>
        private static string BuildFailureStatus(HttpStatusCode? statusCode)
        {
            return statusCode switch
            {
                HttpStatusCode.NotFound => "Status: Movie not found.",
                HttpStatusCode.BadRequest => "Status: API rejected request.",
                HttpStatusCode.Forbidden => "Status: API rejected request.",
                _ => "Status: Lookup failed."
            };
        }

        /// <summary>
        /// Classifies HttpRequestException by words in its message, checking certificate and SSL
        /// before name and resolve, so a message containing both kinds reports HTTPS. Other
        /// exception types, such as a JSON parse error or a timeout cancellation, give the generic
        /// text.
        /// </summary>
        private static string BuildFailureStatus(Exception exception)
        {
            if (exception is HttpRequestException requestException)
            {
                if (requestException.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                {
                    return "Status: HTTPS failed.";
                }

                if (requestException.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase))
                {
                    return "Status: HTTPS failed.";
                }

                if (requestException.Message.Contains("name", StringComparison.OrdinalIgnoreCase))
                {
                    return "Status: DNS failed.";
                }

                if (requestException.Message.Contains("resolve", StringComparison.OrdinalIgnoreCase))
                {
                    return "Status: DNS failed.";
                }
            }

            return "Status: Lookup failed.";
        }
    }
}
