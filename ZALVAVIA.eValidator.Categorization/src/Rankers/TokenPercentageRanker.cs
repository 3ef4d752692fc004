/*
 * Scores category probability profiles against one input profile. Each score starts at 1, and for
 * every category token it subtracts the absolute difference from the input's probability for that
 * token, or the category's full probability when the input lacks it. Higher scores mean closer
 * matches, so Rank sorts descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiles;

namespace ZALVAVIA.eValidator.Categorization.Rankers
{
    public class TokenPercentageRanker : IRanker<TokenProbabilityProfile>
    {
        public List<Tuple<TokenProbabilityProfile, double>> Rank(IEnumerable<TokenProbabilityProfile> categories, TokenProbabilityProfile profile)
        {
            // Equal scores end up in reverse of the order the categories were supplied.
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
        public double Similarity(TokenProbabilityProfile profileA, TokenProbabilityProfile profileB)
        {
            // Example: category {a:0.6, b:0.4} against input {a:0.5} gives 1 - 0.1 - 0.4 = 0.5.
            // The score can go below zero, and input tokens the category lacks are not charged.
            double score = 1;
            foreach (TokenProbability tokenProbabilityA in profileA.Tokens)
            {
                bool found = false;
                foreach (TokenProbability tokenProbabilityB in profileB.Tokens)
                {
                    if (tokenProbabilityA.Token.Equals(tokenProbabilityB.Token))
                    {
                        found = true;
                        score -= Math.Abs(tokenProbabilityA.Probability - tokenProbabilityB.Probability);
                        break;
                    }
                }

                if (!found)
                    score -= tokenProbabilityA.Probability;
            }
            
            return score;
        }
    }
}
