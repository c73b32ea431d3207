/*
 * Reads the tenant's domains from the Graph v1.0 domains endpoint. It splits them into the single
 * domain marked as initial and all the others, and returns both in one DomainResponse. Each call
 * makes one Graph request, and both parsers read the same JSON object.
 */
using AzureAD.Library.Helpers;

using IdentityProviderLibrary.Messages;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AzureAD.Library.API.Graph
{
    internal class Domains
    {
        private readonly GraphApi GraphApi;

        internal Domains(Logger log)
        {
            GraphApi = new GraphApi(log);
        }

        internal async Task<DomainResponse> GetDomainNamesForTenant(string accessToken)
        {
            // The reply must contain a "value" array whose items each carry "isInitial" and "id".
            var response = await GraphApi.Get("v1.0/domains", accessToken).ConfigureAwait(false);

            return new DomainResponse
            {
                PrimaryDomainName = ParseInitialDomain(response),
                AdditionalDomains = ParseNotInitialDomain(response)
            };
        }

        private static string ParseInitialDomain(JObject graphResponse)
        {
            // First throws InvalidOperationException when no item has isInitial true; if several
            // do, only the earliest in response order is kept.
            return graphResponse["value"].Where(i => i["isInitial"].ToObject<bool>().Equals(true)).Select(i => i["id"]).Values<string>().First();
        }

        private static List<string> ParseNotInitialDomain(JObject graphResponse)
        {
            // An empty list, not null, comes back when no item has isInitial false.
            return graphResponse["value"].Where(i => i["isInitial"].ToObject<bool>().Equals(false)).Select(i => i["id"]).Values<string>().ToList();
        }
    }
}
