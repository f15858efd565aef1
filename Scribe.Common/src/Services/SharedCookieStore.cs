/*
 * keeps, per document id, the cookie name-value pairs parsed from Set-Cookie headers and replays
 * them as one Cookie header on later requests for that document. ParseSetCookies keeps only the
 * leading name=value of each header, and a later duplicate name, compared ignoring case,
 * overwrites an earlier one. Save replaces a document's whole set instead of merging, and ignores
 * a null id or an empty set. Storage is a ConcurrentDictionary shared through Instance
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Scribe.Common.Services
{
    public class SharedCookieStore
    {
        readonly ConcurrentDictionary<string,IReadOnlyDictionary<string,string>> cookiesByDocument=new ConcurrentDictionary<string,IReadOnlyDictionary<string,string>>();

        SharedCookieStore()
        {
        }

        public void ApplyTo(HttpRequestMessage request,string documentId)
        {
            string cookieHeader=BuildCookieHeader(documentId);

            if(string.IsNullOrEmpty(cookieHeader))
                return;

            // format checks on the header value are skipped; nothing is added when there are no
            // cookies
            request.Headers.TryAddWithoutValidation("Cookie",cookieHeader);
        }

        public string BuildCookieHeader(string documentId)
        {
            if(!TryGet(documentId,out IReadOnlyDictionary<string,string> cookies))
                return null;

            // {a=1, b=2} becomes "a=1; b=2"
            string header=string.Join("; ",cookies.Select(cookie => $"{cookie.Key}={cookie.Value}"));

            return string.IsNullOrEmpty(header) ? null : header;
        }

        public void Clear(string documentId)
        {
            if(!string.IsNullOrEmpty(documentId))
                cookiesByDocument.TryRemove(documentId,out _);
        }

        public static IReadOnlyDictionary<string,string> ParseSetCookies(IEnumerable<string> setCookieHeaders)
        {
            Dictionary<string,string> cookies=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

            if(setCookieHeaders == null)
                return cookies;

            foreach(string setCookieHeader in setCookieHeaders)
            {
                if(string.IsNullOrWhiteSpace(setCookieHeader))
                    continue;

                //ignore attributes (Path, Secure, HttpOnly, SameSite)
                string nameValue=setCookieHeader.Split(';')[0];
                int separator=nameValue.IndexOf('=');

                // skips headers with no '=' or an empty name, such as "=x"
                if(separator <= 0)
                    continue;

                cookies[nameValue.Substring(0,separator).Trim()]=nameValue.Substring(separator+1).Trim();
            }

            return cookies;
        }

        public void Save(string documentId,IReadOnlyDictionary<string,string> cookies)
        {
            if(string.IsNullOrEmpty(documentId) || cookies == null || cookies.Count == 0)
                return;

            // replaces any earlier set for this document
            cookiesByDocument[documentId]=cookies;
        }

        public bool TryGet(string documentId,out IReadOnlyDictionary<string,string> cookies)
        {
            cookies=null;

            return !string.IsNullOrEmpty(documentId) && cookiesByDocument.TryGetValue(documentId,out cookies);
        }

        public static SharedCookieStore Instance { get; } = new SharedCookieStore();
    }
}
