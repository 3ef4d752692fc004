/*
 * Builds a token frequency profile from text: the tokenizer's output is grouped by identical
 * token, sorted from most to least frequent, optionally cut to the first profile-size groups, and
 * turned into a named list of token/count pairs.
 */
using System.Linq;
using ZALVAVIA.eValidator.Categorization.Interfaces;
using ZALVAVIA.eValidator.Categorization.Profiles;

namespace ZALVAVIA.eValidator.Categorization.Profiler
{
    public class TokenCountProfiler : IProfiler<TokenCountProfile>
    {
        private readonly int _maxCount;

        public TokenCountProfiler(int profileSize = 0)
        {
            _maxCount = profileSize;
        }

        public TokenCountProfile CreateProfile(string name, ITokenizer tokenizer, string text)
        {
            // OrderBy is a stable sort, so after Reverse, tokens with equal counts come out in
            // reverse of their first appearance.
            var countedTokens = tokenizer.Tokenize(text)
                .GroupBy(token => token)
                .OrderBy(tokenCount => tokenCount.Count())
                .Reverse();
            // A profile size of zero or less keeps every token.
            if (_maxCount > 0)
                countedTokens = countedTokens.Take(_maxCount);

            return new TokenCountProfile(name, countedTokens
                .Select(tokenCount => new TokenCount(tokenCount.Key, tokenCount.Count())).ToList());
        }
    }
}
