/*
 * Validates and normalizes arguments for the library's operations. The Check methods log an error
 * through the given Logger and throw on invalid input. The Normalize methods rewrite a ref
 * argument to a usable value and log a warning when they fall back to a default. The class also
 * splits camel-case text into title-cased words and checks that a URL's query names a required
 * parameter.
 */
using AzureAD.Library.API.Graph;
using IdentityProviderLibrary.Messages;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AzureAD.Library.Helpers
{
    internal static class Parameter
    {
        /// <summary>
        /// An empty string is rejected the same way as null, with ArgumentNullException.
        /// </summary>
        internal static void CheckIsNullOrEmpty(string paramName, string paramValue, Logger logger)
        {
            if (string.IsNullOrEmpty(paramValue))
            {
                logger.LogError($"{paramName} parameter is null or empty");
                throw new ArgumentNullException(paramName);
            }
        }

        internal static void CheckIsOutOfRange(string paramName, int paramValue, int minValue, int maxValue, Logger logger)
        {
            // Both bounds are inclusive: with a range of 1 to 999, the values 1 and 999 pass,
            // while 0 and 1000 throw.
            if (paramValue < minValue || paramValue > maxValue)
            {
                logger.LogError($"{paramName} parameter value [{paramValue}] is out of range [{minValue}-{maxValue}]");
                throw new ArgumentOutOfRangeException(paramName);
            }
        }

        internal static void CheckSearchCriteria(SearchCriteriaRequest searchCriteria, Logger logger)
        {
            if (searchCriteria == null)
            {
                logger.LogError($"{nameof(searchCriteria)} parameter is null");
                throw new ArgumentNullException(nameof(searchCriteria));
            }
        }

        /// <summary>
        /// For a User and the input " DisplayName,foo,mail", where the available list holds
        /// displayName and mail, the result is those two in list order with spelling "displayName",
        /// followed by id and userPrincipalName.
        /// </summary>
        internal static void CheckAndNormalizeFields(ObjectType objectType, ref string fields)
        {
            // A null fields value yields null here; entries are trimmed and lowercased before
            // matching.
            var usableFieldsLower = fields?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(s => s.Trim().ToLower())
                                    .Intersect((objectType == ObjectType.User ? UserAndGroup.AvailableFieldsForUsers
                                    : UserAndGroup.AvailableFieldsForGroups).ConvertAll(d => d.ToLower())).ToList();

            // The output keeps the spelling and order of the available list, not the caller's.
            var normalizedFields = usableFieldsLower == null ? new List<string>() :
                                   (objectType == ObjectType.User ? UserAndGroup.AvailableFieldsForUsers
                                   : UserAndGroup.AvailableFieldsForGroups).Where(field => usableFieldsLower.Contains(field, StringComparer.OrdinalIgnoreCase)).ToList();

            // When no usable field remains, because the input was null, empty or all unknown,
            // every available field is selected.
            if (!normalizedFields.Any()) normalizedFields.AddRange(objectType == ObjectType.User ? UserAndGroup.AvailableFieldsForUsers : UserAndGroup.AvailableFieldsForGroups);

            var mandatoryFields = objectType == ObjectType.User ? new List<string> { "id", "userPrincipalName" } : new List<string> { "id", "displayName" };

            // The mandatory fields are appended unless already selected, so each appears once.
            normalizedFields.AddRange(mandatoryFields.Except(normalizedFields));

            // The fields are written back comma-separated, with no spaces.
            fields = string.Join(",", normalizedFields);
        }

        internal static void CheckAndNormalizeLanguage(ref string language, Logger logger)
        {
            logger.LogInformation($"Language parameter value: {language}");

            var requestedLanguage = language;

            // The match against culture names is exact and case-sensitive, so "en-us" falls back
            // to "en-US", as do null and empty values.
            if (CultureInfo.GetCultures(CultureTypes.AllCultures).All(c => c.Name != requestedLanguage) || string.IsNullOrEmpty(language))
            {
                logger.LogWarning("Language parameter value invalid, so will be used 'en-US'.");
                language = "en-US";
            }

            logger.LogInformation($"Language parameter value after normalize : {language}");
        }

        internal static void CheckAndNormalizePrompt(ref string prompt, Logger logger)
        {
            logger.LogInformation($"Prompt parameter value: {prompt}");

            var validValues = new List<string> { "select_account", "consent", "login", "none" };

            // A null prompt counts as unknown; the lowercased value is written back even when valid.
            var lowerPrompt = prompt = prompt?.ToLower();

            if (validValues.All(s => s != lowerPrompt))
            {
                logger.LogWarning("Prompt parameter value invalid, so will be used ''(empty): The last used user session - if available and still valid - is re-used without any prompts. Otherwise authentication is required.");
                prompt = "";
            }

            logger.LogInformation($"Prompt parameter value after normalize : {prompt}");
        }

        /// <summary>
        /// "userPrincipalName" becomes "User Principal Name": a space goes before each capital not
        /// already after a space, so consecutive capitals are split too ("ID" becomes "I D"). Null
        /// and whitespace-only input return "".
        /// </summary>
        internal static string ToTitleCaseWithSpace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            var newText = new StringBuilder(text.Length * 2);

            newText.Append(text[0]);

            for (var i = 1; i < text.Length; i++)
            {
                if (char.IsUpper(text[i]) && text[i - 1] != ' ')
                    newText.Append(' ');

                newText.Append(text[i]);
            }

            text = newText.ToString();

            return text.First().ToString().ToUpper() + text.Substring(1);
        }

        internal static void CheckUrl(string url, string requiredQueryParameter, Logger logger)
        {
            logger.LogInformation($"Check '{requiredQueryParameter}' is in this url: {url}");

            // UriBuilder throws on a string it cannot parse, before any logging of a missing
            // parameter.
            var uri = new UriBuilder(url);

            // The check is a plain substring test on the query text.
            if (uri.Query.Contains(requiredQueryParameter)) return;

            var text = $"{requiredQueryParameter} is missing.";

            logger.LogError(text);

            // A missing parameter is reported as a token validation failure.
            throw new SecurityTokenValidationException(text);
        }
    }
}
