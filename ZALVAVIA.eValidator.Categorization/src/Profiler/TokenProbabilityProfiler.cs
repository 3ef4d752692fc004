using System.Linq;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiles;

namespace ZALVAVIA.eValidator.Categorization.Profiler
{
    public class TokenProbabilityProfiler : IProfiler<TokenProbabilityProfile>
    {
        private readonly int _profileSize;

        public TokenProbabilityProfiler(int profileSize = 0)
        {
            _profileSize = profileSize;
        }

        public TokenProbabilityProfile CreateProfile(string name, ITokenizer tokenizer, string text)
        {
            // Materialised once, so the divisor below is the count of the same tokens that were
            // grouped.
            var tokens = tokenizer.Tokenize(text).ToList();
            // Most frequent first; the probability is the token's share of all tokens.
            var countedTokens = tokens.GroupBy(token => token).OrderByDescending(group => group.Count()).AsEnumerable();
            // OrderByDescending is stable, so equal counts keep their first-appearance order,
            // unlike TokenCountProfiler. The divisor counts all tokens, so after Take the shares
            // can sum below 1. For example, a, a, b, c with size 1 gives only a:0.5.
            if (_profileSize > 0)
                countedTokens = countedTokens.Take(_profileSize);

            return new TokenProbabilityProfile(name, countedTokens
                .Select(group => new TokenProbability(group.Key, (double)group.Count() / tokens.Count)).ToList());
        }
    }
}
