using System;
using System.Collections.Generic;
using System.Linq;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiles;

namespace ZALVAVIA.eValidator.Categorization.Rankers
{
    /// <summary>
    /// Scores the share of a document's token occurrences that also appear in a category; higher
    /// ranks first.
    /// </summary>
    public class PercentageContainedRanker : IRanker<TokenCountProfile>
    {
        public List<Tuple<TokenCountProfile, double>> Rank(IEnumerable<TokenCountProfile> categories, TokenCountProfile profile)
        {
            // The category is passed as the expected profile, the document as the actual one.
            return categories.Select(category => Tuple.Create(category, Similarity(category, profile)))
                .OrderBy(tuple => tuple.Item2)
                .Reverse()
                .ToList();
        }

        /// <summary>
        /// Calculates the similarity of [profileB] compared to [profileA]
        /// </summary>
        /// <param name="profileA">Expected tokens</param>
        /// <param name="profileB">Actual Tokens</param>
        public double Similarity(TokenCountProfile profileA, TokenCountProfile profileB)
        {
            // Get all the tokens for the expected category
            IEnumerable<string> expectedTokens = profileA.Tokens.Select(expectedToken => expectedToken.Token);
            
            // Get all how many times the actual tokens are in the expected tokens and divide this by the sum of the actual token counts
            return ((double)profileB.Tokens.Aggregate(
                0, (i, actualToken) => expectedTokens.Contains(actualToken.Token) ? i + actualToken.Count : i))
                / profileB.Tokens.Aggregate(0, (i, tuple) => i + tuple.Count);
        }
    }
}
