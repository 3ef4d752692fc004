/*
 * Ranks category profiles by out-of-place distance to one input profile. For each input token, the
 * gap between its index in the input and its index in the category is added, or a fixed penalty if
 * the category lacks the token. Lower totals mean closer matches, so Rank sorts ascending. Indexes
 * stand for frequency ranks, so both lists need the most-frequent-first order the count profiler
 * produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiles;

namespace ZALVAVIA.eValidator.Categorization.Rankers
{
    public class OutOfPlaceRanker : IRanker<TokenCountProfile>
    {
        private readonly double _notAvailablePenalty;

        public OutOfPlaceRanker(double notAvailablePenalty)
        {
            _notAvailablePenalty = notAvailablePenalty;
        }

        public List<Tuple<TokenCountProfile, double>> Rank(IEnumerable<TokenCountProfile> categories, TokenCountProfile profile)
        {
            // The input profile is passed as profileA, so only its tokens are scored; category
            // tokens missing from the input cost nothing.
            return categories.Select(category => 
                Tuple.Create(category, Similarity(profile, category)))
                .OrderBy(tuple => tuple.Item2)
                .ToList();
        }

        public double Similarity(TokenCountProfile profileA, TokenCountProfile profileB)
        {
            double similarity = 0;
            List<TokenCount> profileATokenCounts = profileA.Tokens;
            List<TokenCount> profileBTokenCounts = profileB.Tokens;
            for (int i = 0; i < profileATokenCounts.Count; i++)
            {
                TokenCount tokenCountA = profileATokenCounts[i];

                bool found = false;
                for (int j = 0; j < profileBTokenCounts.Count; j++)
                {
                    TokenCount tokenCountB = profileBTokenCounts[j];
                    if (!tokenCountA.Token.Equals(tokenCountB.Token)) 
                        continue;

                    found = true;
                    // Example: a token at index 2 in A and index 5 in B adds 3.
                    similarity += Math.Abs(i - j);
                    break;
                }
                if (!found) 
                    similarity += _notAvailablePenalty;
            }
            
            return similarity;
        }
    }
}
